/*
 * Checks that LocalBpmCache keeps a failed analysis as a settled answer: a 4096-byte file of zeros
 * named .mp4 yields Done(null), and later queries give the same result at once.
 */
using StreamMixDisplay.Services.RemoteSource;
using Xunit;

namespace StreamMixDisplay.Tests.LocalLibrary;

public sealed class LocalBpmCacheTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("smd-bpm-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task FailedAnalysisSettlesWithoutTempoAndIsRemembered()
    {
        // Not a media file, and no FFmpeg 7 here: the analysis fails, which is an answer, not a retry.
        var path = Path.Combine(_folder, "song.mp4");
        File.WriteAllBytes(path, new byte[4096]);
        var entry = new LocalVideoEntry("file-000000000000000000000001", path, LocalVideoLibrary.SnapshotWithAttributes(path)!);
        var cache = new LocalBpmCache();

        var first = await cache.QueueAsync(entry, 30);
        // Not awaited, so that IsCompleted shows the second request is answered from memory
        // without a new analysis.
        var again = cache.QueueAsync(entry, 30);

        Assert.Equal(BpmOutcome.Done(null), first);
        Assert.True(again.IsCompleted);
        Assert.Equal(BpmOutcome.Done(null), again.Result);
        Assert.Equal(BpmOutcome.Done(null), await cache.ExistingAsync(entry.Id, 30)!);
    }
}
