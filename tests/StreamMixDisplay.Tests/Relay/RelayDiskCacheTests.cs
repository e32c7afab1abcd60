/*
 * Tests the relay's disk cache by itself on a temporary folder. The first test writes chunks under
 * one versioned descriptor, reopens the folder with a second cache as a restart would, and checks
 * that opening a newer version of the same key hides the old chunks. The second test checks that
 * the exit purge keeps data while caching is on and deletes the folder once it is off. Both tests
 * build caches with NewCache, which shares the folder and reads the mutable _enabled flag through
 * a callback.
 */
using StreamMixDisplay.Services.RemoteSource;
using Xunit;

namespace StreamMixDisplay.Tests.Relay;

/// <summary>The relay's disk cache on its own: versions of one file, and the purge at exit.</summary>
public sealed class RelayDiskCacheTests : IDisposable
{
    /// <summary>
    /// With the 2500-byte file used here, 1024-byte chunks give chunks 0 and 1 of 1024 bytes and a
    /// last chunk 2 of 2500 - 2048 = 452 bytes.
    /// </summary>
    private const long Chunk = 1024;
    private readonly string _folder = Directory.CreateTempSubdirectory("smd-cache-").FullName;
    /// <summary>
    /// The cache reads this through the lambda on each call, so changing it mid-test changes what
    /// the purge sees.
    /// </summary>
    private bool _enabled = true;

    public void Dispose()
    {
        // Guarded because the purge test may already have removed the folder.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    // No free-disk floor, so the tests don't depend on this machine's free space.
    private RelayDiskCache NewCache() => new(_folder, Chunk, () => _enabled, minFreeBytes: 0);

    /// <summary>
    /// Versions share one key and the 2500-byte length and differ only in the last-modified string,
    /// which is what separates one version of the file from another.
    /// </summary>
    private static RelayDiskCache.Descriptor Version(string lastModified) =>
        new(RelayDiskCache.Key.TryCreate("abcDEF_-123", 140)!, 2500, lastModified);

    [Fact]
    public void NewVersionOfAFileNeverServesTheOldChunks()
    {
        var cache = NewCache();
        var old = Version("1");
        var registration = cache.Open(old);
        // The last chunk takes exactly its 452 bytes, while a 10-byte write to a full-size chunk
        // is refused.
        Assert.True(cache.Write(old, 2, new byte[452]));
        Assert.False(cache.Write(old, 0, new byte[10]));
        cache.Release(registration);
        // A write that ends after the release still lands in the version on disk.
        Assert.True(cache.Write(old, 0, new byte[Chunk]));

        // A fresh cache on the same folder must rebuild the current version and its chunks from
        // disk alone.
        var restarted = NewCache();
        Assert.Equal(old, restarted.CurrentDescriptor(old.Key));
        // Chunks 0 and 2 are on disk and chunk 1 is not, so a prefetch from chunk 1 must fetch
        // starting at chunk 1.
        Assert.Equal(new RelayDiskCache.PrefetchDecision(RelayDiskCache.PrefetchKind.Fetch, 1), restarted.PrefetchDecisionFor(old, 1));
        Assert.Equal(452, restarted.Read(old, 2)?.Length);

        var changed = Version("2");
        // Opening the descriptor with a new last-modified makes it the key's current version.
        var next = restarted.Open(changed);
        Assert.Equal(changed, restarted.CurrentDescriptor(old.Key));
        // The new version has no chunks yet, and the old version's chunk 2 is no longer served.
        Assert.Null(restarted.Read(changed, 2));
        Assert.Null(restarted.Read(old, 2));
        Assert.False(restarted.Write(old, 1, new byte[Chunk]));
        Assert.Equal(RelayDiskCache.PrefetchKind.Mismatch, restarted.PrefetchDecisionFor(old, 0).Kind);
        restarted.Release(next);
    }

    [Fact]
    public void PurgeOnExitRemovesEverythingWhenTheCacheIsOff()
    {
        var cache = NewCache();
        var version = Version("1");
        var registration = cache.Open(version);
        Assert.True(cache.Write(version, 0, new byte[Chunk]));
        // While _enabled is true the purge leaves written chunks in place.
        RelayDiskCache.PurgeOnExit(cache);
        Assert.NotNull(cache.Read(version, 0));

        _enabled = false;
        // Once disabled, the purge deletes the whole folder, and the cache then refuses writes and
        // reports Cleared for prefetch.
        RelayDiskCache.PurgeOnExit(cache);
        Assert.False(Directory.Exists(_folder));
        Assert.False(cache.Write(version, 1, new byte[Chunk]));
        Assert.Equal(RelayDiskCache.PrefetchKind.Cleared, cache.PrefetchDecisionFor(version, 0).Kind);
        cache.Release(registration);
    }
}
