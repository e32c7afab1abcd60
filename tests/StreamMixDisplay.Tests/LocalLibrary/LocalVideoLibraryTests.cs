/*
 * Tests LocalVideoLibrary search, its folder errors, and id lookup against files written into a
 * temp folder. The folder is set through the process-wide IpadSearchSettings, so the class is
 * placed in a collection with parallelization turned off, and Dispose sets the source back to
 * youtube with no folder.
 */
using StreamMixDisplay.Services.RemoteSource;
using Xunit;

namespace StreamMixDisplay.Tests.LocalLibrary;

/// <summary>IpadSearchSettings is process-wide, so these tests run alone.</summary>
[CollectionDefinition(nameof(LocalFolderSetting), DisableParallelization = true)]
public class LocalFolderSetting;

/// <summary>
/// Joins the LocalFolderSetting collection defined above, whose tests run one at a time.
/// </summary>
[Collection(nameof(LocalFolderSetting))]
public sealed class LocalVideoLibraryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("smd-local-").FullName;

    public void Dispose()
    {
        // Settings are reset before the folder goes away, so nothing is left pointing at a deleted
        // path.
        IpadSearchSettings.Apply("youtube", null);
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Writes size zero bytes at a path under the folder and creates any subfolders the path needs.
    /// </summary>
    private string Write(string relativePath, int size = 16)
    {
        var path = Path.Combine(_folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    [Fact]
    public async Task SearchKeepsVideosMatchingEveryTermInNaturalOrder()
    {
        // Three video files match both terms, one of them in a subfolder with an upper-case name
        // and extension; the .txt file is left out by its extension and the studio file lacks
        // "live".
        Write("clip10 live.mp4");
        Write("clip2 live.m4v");
        Write(Path.Combine("sub", "clip4 LIVE.MOV"));
        Write("clip3 live.txt");
        Write("clip1 studio.mp4");
        IpadSearchSettings.Apply("localFiles", _folder);

        // The terms are separated by two spaces, written in another case and given in another
        // order than in the file names.
        var found = await new LocalVideoLibrary().SearchAsync("Live  CLIP", CancellationToken.None);

        // Natural order puts clip2 before clip4 before clip10, whereas plain text order would put
        // clip10 first; titles drop the extension.
        Assert.Equal(["clip2 live", "clip4 LIVE", "clip10 live"], found.Select(e => e.Title));
        Assert.All(found, e => Assert.True(LocalFileId.IsLocalId(e.Id)));
    }

    [Fact]
    public async Task UnsetOrMissingFolderGivesItsReason()
    {
        var library = new LocalVideoLibrary();
        // A null folder gives FolderNotSet, while a path that does not exist gives
        // FolderUnreadable.
        IpadSearchSettings.Apply("localFiles", null);
        var unset = await Assert.ThrowsAsync<LocalSearchException>(() => library.SearchAsync("clip", CancellationToken.None));
        IpadSearchSettings.Apply("localFiles", Path.Combine(_folder, "missing"));
        var missing = await Assert.ThrowsAsync<LocalSearchException>(() => library.SearchAsync("clip", CancellationToken.None));

        Assert.Equal(LocalSearchException.Reason.FolderNotSet, unset.Kind);
        Assert.Equal(LocalSearchException.Reason.FolderUnreadable, missing.Kind);
    }

    [Fact]
    public async Task FoundIdResolvesUntilTheFileChanges()
    {
        var path = Write("clip.mp4", 4096);
        IpadSearchSettings.Apply("localFiles", _folder);
        var library = new LocalVideoLibrary();
        var id = Assert.Single(await library.SearchAsync("clip", CancellationToken.None)).Id;

        var entry = await library.LookupAsync(id, CancellationToken.None);
        Assert.NotNull(entry);
        Assert.Equal(path, entry.FilePath);
        // The guard holds the snapshot taken when the file was found, and StillServesAsync
        // compares the file against it.
        var guard = new ServingVersionGuard(entry.Content);
        Assert.True(await library.StillServesAsync(id, path, guard, CancellationToken.None));
        // An attribute change moves the change time, and the attribute digest accounts for it.
        File.SetAttributes(path, FileAttributes.ReadOnly);
        Assert.True(await library.StillServesAsync(id, path, guard, CancellationToken.None));
        // Clearing read-only again is needed because the append below could not write a read-only
        // file.
        File.SetAttributes(path, FileAttributes.Normal);

        // Appending changes the size and the write time, so the guard must refuse the file and the
        // id must stop resolving.
        File.AppendAllText(path, "more");

        Assert.False(await library.StillServesAsync(id, path, guard, CancellationToken.None));
        Assert.Null(await library.LookupAsync(id, CancellationToken.None));
    }
}
