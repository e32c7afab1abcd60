/*
 * Finds video files under the configured folder, gives each one an id bound to its path and
 * metadata, and turns an id back into a checked file with a thumbnail and a duration. SearchAsync
 * and LookupAsync both go through SharedScanAsync, whose coalesced scan walks the folder with
 * VideoEnumerator and replaces that folder's id map in _known. LookupNowAsync tries that map first
 * and rescans only on a miss. Before an entry is returned, CurrentContent recomputes its id from
 * fresh metadata, so a file edited or replaced since the scan yields null. Every probe and scan
 * takes a per-volume gate before a global gate and releases them in reverse.
 */
using System.IO;
using System.IO.Enumeration;
using Windows.Graphics.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using StreamMixDisplay.Network;
using StreamMixDisplay.Services.Bpm;
using StreamMixDisplay.Utilities;
using Windows.Storage.Streams;

namespace StreamMixDisplay.Services.RemoteSource;

// Searches the configured local video folder and resolves ids back to files. Scans, lookups and checks are
// coalesced per key and run behind per-volume and global concurrency gates.
internal sealed class LocalVideoLibrary
{
    /// <summary>
    /// The Windows shell's logical string comparison, which compares runs of digits by numeric
    /// value; only NaturalCompare calls it.
    /// </summary>
    [DllImport("shlwapi.dll", EntryPoint = "StrCmpLogicalW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string x, string y);

    /// <summary>
    /// Guards _known, _knownOrder and _thumbnailsMadeSincePurge.
    /// </summary>
    private readonly object _lock = new();
    // Folder -> id -> file, for ids returned by the last scan of that folder.
    private readonly Dictionary<string, Dictionary<string, KnownFile>> _known = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Oldest-scanned folder first. Scanning A, B, C, D and then E evicts A, and rescanning B moves
    /// it to the end.
    /// </summary>
    private readonly List<string> _knownOrder = [];
    // A handful of folders is kept so switching between them needs no rescan, with a hard ceiling on memory.
    private const int MaxKnownFolders = 4;

    // Serialises only the purge's deletion of old files and the touches that keep a thumbnail alive, never
    // the counter, which is bumped under _lock.
    private readonly object _thumbnailPurgeLock = new();

    /// <summary>
    /// Runs thumbnail and duration jobs, keyed by entry id and volume.
    /// </summary>
    private readonly MetadataJobs _jobs = new(AppConfig.ReceiverApi.LocalMetadataConcurrency);
    /// <summary>
    /// Keyed by normalized folder, so concurrent searches and lookup misses on one folder share one
    /// walk.
    /// </summary>
    private readonly JobCoalescer<List<LocalVideoEntry>> _scans = new(cancelsWhenUnwaited: true, keptLimit: 1);
    /// <summary>
    /// Keyed by folder, a NUL and the id, so the same id looked up under two folders is two jobs.
    /// </summary>
    private readonly JobCoalescer<LocalVideoEntry> _probes = new(cancelsWhenUnwaited: true, keptLimit: 1);
    /// <summary>
    /// Keyed by id alone.
    /// </summary>
    private readonly JobCoalescer<bool> _checks = new(cancelsWhenUnwaited: true, keptLimit: 1);
    /// <summary>
    /// Lookups and serving checks share these probe gates. A lookup miss runs its scan while still
    /// holding them, which is why scans have separate gates.
    /// </summary>
    private readonly FolderGates _probeGates = new(AppConfig.ReceiverApi.LocalProbeConcurrency);
    private readonly FolderGates _scanGates = new(AppConfig.ReceiverApi.LocalScanConcurrencyPerVolume);
    private readonly ConcurrencyGate _scanGlobal = new(AppConfig.ReceiverApi.LocalScanGlobalConcurrency);
    private readonly ConcurrencyGate _probeGlobal = new(AppConfig.ReceiverApi.LocalProbeGlobalConcurrency);

    // Thumbnails live in one directory, so the count has to be bounded or a long-running process
    // accumulates files without limit.
    private const int ThumbnailPurgeEvery = 200;
    /// <summary>
    /// Counts newly written thumbnails only; a thumbnail already on disk does not add to it.
    /// </summary>
    private int _thumbnailsMadeSincePurge;

    /// <summary>
    /// Past this many matches the walk stops quietly, with no truncation log.
    /// </summary>
    private const int MaxScanResults = 5000;
    /// <summary>
    /// Counts every entry offered to the enumerator, directories and non-video files included.
    /// </summary>
    private const int MaxScanVisits = 200000;
    /// <summary>
    /// Applied after filtering, so a search returns at most this many of the scan's matches.
    /// </summary>
    private const int MaxSearchResults = 50;

    // Thumbnails live under the per-user application data tree.
    private readonly string _thumbnailDirectory;

    /// <summary>
    /// Creating and purging at startup bounds what earlier runs left behind. A failure is only
    /// logged; later thumbnail writes then fail inside MakeThumbnail and answer null.
    /// </summary>
    public LocalVideoLibrary()
    {
        _thumbnailDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StreamMixDisplay", "LocalThumbnails");
        try
        {
            Directory.CreateDirectory(_thumbnailDirectory);
            PurgeThumbnails(_thumbnailDirectory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Source.Error("local_thumbnail_dir_fail " + LogErrorFields.Fields(ex));
        }
    }

    /// <summary>
    /// Re-read from settings on each access, so a changed setting applies to the next call. The
    /// normalized form is the key for _known and _scans.
    /// </summary>
    public static string? Folder
    {
        get
        {
            var folder = IpadSearchSettings.Folder;
            return folder is null ? null : NormalizeFolder(folder);
        }
    }

    public static bool IsEnabled => IpadSearchSettings.IsLocalEnabled;

    public static bool IsLocalId(string? value)
    {
        return LocalFileId.IsLocalId(value);
    }

    /// <summary>
    /// For example, "D:\Videos\" becomes "D:\Videos" and "D:\" stays "D:\". A path that cannot be
    /// resolved is returned unchanged.
    /// </summary>
    private static string NormalizeFolder(string folder)
    {
        try
        {
            var full = Path.GetFullPath(folder);
            // A drive root keeps its own separator, "C:\" not "C:"; everywhere else the trailing one goes.
            var root = Path.GetPathRoot(full);
            return full.Length > (root?.Length ?? 0) ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return folder;
        }
    }

    // Every term must appear in the file name; the first 50 matches in the scan's order are returned.
    public async Task<IReadOnlyList<LocalVideoEntry>> SearchAsync(string query, CancellationToken ct)
    {
        var folderOrNull = Folder;
        if (folderOrNull is null)
            throw new LocalSearchException(LocalSearchException.Reason.FolderNotSet);
        string folder = folderOrNull!;
        // A null separator array splits on whitespace. An empty or blank query gives no terms, All
        // is then true for every entry, and the first 50 scanned files are returned.
        List<string> terms = [.. query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(Normalize)];
        var scan = await SharedScanAsync(folder, ct).ConfigureAwait(false);
        // Both sides are normalized, so the ordinal Contains ignores case. For example, "Live
        // SET" gives the terms "live" and "set", which both match "Set_Live.mp4".
        return scan.Where(entry =>
        {
            var name = Normalize(Path.GetFileName(entry.FilePath));
            return terms.All(name.Contains);
        }).Take(MaxSearchResults).ToList();
    }

    // /local/store/{id}. Prefer the known map; a miss re-scans the configured folder and matches.
    public async Task<LocalVideoEntry?> LookupAsync(string id, CancellationToken ct)
    {
        var folderOrNull = Folder;
        if (folderOrNull is null)
            throw new LocalSearchException(LocalSearchException.Reason.FolderNotSet);
        string folder = folderOrNull!;
        // The gate is chosen by the volume of the configured folder.
        var gate = _probeGates.Gate(LocalVideoHttpServer.VolumeKey(folder));
        var entry = await _probes.ValueAsync($"{folder}\0{id}", (token, markStarted) =>
            StartedIo(gate, _probeGlobal, markStarted, () => LookupNowAsync(id, token).GetAwaiter().GetResult(), token), ct).ConfigureAwait(false);
        // Folder is read again after the await, so a folder setting changed mid-lookup drops an
        // entry that is not under the new folder.
        return entry is not null && Folder is { } current && IsInside(entry.FilePath, current) ? entry : null;
    }

    // Same gates as any probe, and the same per-id coalescing.
    public Task<bool> StillServesAsync(string id, string filePath, ServingVersionGuard guardian, CancellationToken ct)
    {
        // Unlike LookupAsync, the gate follows the volume of the file itself.
        var gate = _probeGates.Gate(LocalVideoHttpServer.VolumeKey(filePath));
        return _checks.ValueAsync(id, (token, markStarted) =>
            StartedIo(gate, _probeGlobal, markStarted, () => guardian.StillServes(filePath), token), ct);
    }

    // Takes the volume gate and then the global one, marks the job started, and runs the blocking work on the
    // thread pool. A failed global acquire gives the volume gate back.
    private static async Task<T> StartedIo<T>(ConcurrencyGate gate, ConcurrencyGate global, Action markStarted, Func<T> work, CancellationToken ct)
    {
        // Always the volume gate first and the global gate second, the same order as
        // SharedScanAsync.
        await gate.AcquireAsync(ct).ConfigureAwait(false);
        try
        {
            await global.AcquireAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // Without this, a cancelled or failed global acquire would keep a volume slot taken
            // for good.
            gate.Release();
            throw;
        }
        try
        {
            // Called only once both gates are held, before the cancellation check and the work.
            markStarted();
            ct.ThrowIfCancellationRequested();
            // Task.Run gets no token, so once queued the work runs to completion; cancellation is
            // honoured only up to the check above.
            return await Task.Run(work).ConfigureAwait(false);
        }
        finally
        {
            // Released in reverse acquisition order.
            global.Release();
            gate.Release();
        }
    }

    /// <summary>
    /// Runs on a pool thread under the probe gates, as StartedIo's work.
    /// </summary>
    private async Task<LocalVideoEntry?> LookupNowAsync(string id, CancellationToken ct)
    {
        var folderOrNull = Folder;
        if (folderOrNull is null)
            throw new LocalSearchException(LocalSearchException.Reason.FolderNotSet);
        string folder = folderOrNull!;
        KnownFile? file;
        // Each scan publishes a new inner map and never changes it afterwards, so one read under
        // the lock is enough.
        lock (_lock)
            file = _known.TryGetValue(folder, out var map) && map.TryGetValue(id, out var kf) ? kf : null;
        if (file is not null && IsInside(file.FilePath, folder))
        {
            // CurrentContent rebuilds the id from current metadata. A file moved, resized or
            // rewritten since the scan gives null here and falls through to a rescan.
            var current = CurrentContent(file.FilePath, id);
            if (current is not null)
                return new LocalVideoEntry(id, file.FilePath, current);
        }
        // The rescan is shared with any concurrent search of the same folder.
        var all = await SharedScanAsync(folder, ct).ConfigureAwait(false);
        var entry = all.FirstOrDefault(e => e.Id == id);
        if (entry is null)
            return null;
        // Checked again because the file can change between the scan and this point.
        var verified = CurrentContent(entry.FilePath, id);
        return verified is null ? null : new LocalVideoEntry(id, entry.FilePath, verified);
    }

    /// <summary>
    /// Follows the same volume-then-global order as StartedIo, but inline. The token also goes to
    /// Task.Run, and the coalescer's start callback is unused.
    /// </summary>
    private Task<List<LocalVideoEntry>> SharedScanAsync(string folder, CancellationToken ct)
    {
        var gate = _scanGates.Gate(LocalVideoHttpServer.VolumeKey(folder));
        return _scans.ValueAsync(folder, async (token, _) =>
        {
            await gate.AcquireAsync(token).ConfigureAwait(false);
            try
            {
                await _scanGlobal.AcquireAsync(token).ConfigureAwait(false);
                try
                {
                    token.ThrowIfCancellationRequested();
                    // The scan is blocking IO, so it runs off the caller's thread.
                    return await Task.Run(() => Scan(folder, token), token).ConfigureAwait(false);
                }
                finally
                {
                    _scanGlobal.Release();
                }
            }
            finally
            {
                gate.Release();
            }
        }, ct);
    }

    /// <summary>
    /// At most two attempts. A second vanished file, or a null from MakeThumbnail, gives null.
    /// </summary>
    public async Task<string?> ThumbnailAsync(LocalVideoEntry entry, CancellationToken ct)
    {
        // The cached destination can have been purged since it was made, so it is checked and, if gone,
        // forgotten and made once more.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var destination = await _jobs.ThumbnailAsync(entry.Id, LocalVideoHttpServer.VolumeKey(entry.FilePath), token => MakeThumbnail(entry, token), ct)
                .ConfigureAwait(false);
            if (destination is null)
                return null;
            if (TouchThumbnail(destination))
                return destination;
            // Drops the cached result for this id before the second attempt.
            _jobs.ForgetThumbnail(entry.Id);
        }
        return null;
    }

    /// <summary>
    /// Refreshing the last write time ranks the file newest for PurgeThumbnails, which orders by
    /// that time.
    /// </summary>
    private bool TouchThumbnail(string path)
    {
        // Under the purge lock, so a purge cannot delete the file between the check and the touch.
        lock (_thumbnailPurgeLock)
        {
            try
            {
                if (!File.Exists(path))
                    return false;
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The destination name comes from the id alone, so a thumbnail left by an earlier run is
    /// reused without decoding.
    /// </summary>
    private async Task<string?> MakeThumbnail(LocalVideoEntry entry, CancellationToken ct)
    {
        var destination = Path.Combine(_thumbnailDirectory, $"{entry.Id}.jpg");
        if (File.Exists(destination))
        {
            TouchThumbnail(destination);
            return destination;
        }
        try
        {
            // An FFmpeg that cannot be loaded answers null with nothing logged.
            if (!FfmpegMediaFile.TryLoad())
                return null;
            BgraImage? image;
            using (var media = FfmpegMediaFile.Open(entry.FilePath))
                image = media.DecodeThumbnail(1, 320, 180, ct);
            if (image is null)
                return null;
            byte[] bytes = await EncodeJpegAsync(image).ConfigureAwait(false);
            // Write to a unique temp and replace, so a reader can never observe an in-progress write at the
            // destination path.
            var temp = destination + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
                File.Move(temp, destination, overwrite: true);
            }
            catch
            {
                // Cleanup errors are swallowed so the original exception is the one rethrown.
                try { File.Delete(temp); }
                catch (Exception cleanupEx) when (cleanupEx is IOException or UnauthorizedAccessException) { }
                throw;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates without the failure log below.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Logs only when LogThrottle lets this occurrence through, and reports the count it
            // returns.
            if (LogThrottle.Gate("local_thumbnail_fail", every: 20) is { } occurrences)
                Log.Source.Notice($"local_thumbnail_fail {LogErrorFields.Fields(ex)} occurrences={occurrences}");
            return null;
        }
        int made;
        lock (_lock)
            made = ++_thumbnailsMadeSincePurge;
        // When the 200th new thumbnail is written, the counter resets and a full purge runs on
        // this caller's thread under the purge lock.
        if (made >= ThumbnailPurgeEvery)
        {
            lock (_lock)
                _thumbnailsMadeSincePurge = 0;
            lock (_thumbnailPurgeLock)
                PurgeThumbnails(_thumbnailDirectory);
        }
        return destination;
    }

    // JPEG at ImageQuality 0.8 through the WinRT bitmap encoder.
    private static async Task<byte[]> EncodeJpegAsync(BgraImage image)
    {
        using var stream = new InMemoryRandomAccessStream();
        var encoderProperties = new BitmapPropertySet
        {
            ["ImageQuality"] = new BitmapTypedValue(0.8f, Windows.Foundation.PropertyType.Single),
        };
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, encoderProperties);
        // The pixels are handed over as BGRA with alpha ignored, tagged at 96 DPI on both axes.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)image.Width, (uint)image.Height, 96, 96, image.Pixels);
        await encoder.FlushAsync();
        // Rewound after encoding so the whole encoded stream is read from the start.
        stream.Seek(0);
        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)bytes.Length);
        reader.ReadBytes(bytes);
        return bytes;
    }

    // A failed probe answers null, so the caller keeps its estimate.
    public Task<double?> DurationAsync(LocalVideoEntry entry, CancellationToken ct)
    {
        return _jobs.DurationAsync(entry.Id, LocalVideoHttpServer.VolumeKey(entry.FilePath), token => LoadDuration(entry, token), ct);
    }

    /// <summary>
    /// The work is synchronous and wrapped in a completed task. Errors of the listed kinds become
    /// null; any other exception propagates to the caller.
    /// </summary>
    private static Task<double?> LoadDuration(LocalVideoEntry entry, CancellationToken ct)
    {
        try
        {
            if (!FfmpegMediaFile.TryLoad())
                return Task.FromResult<double?>(null);
            using var media = FfmpegMediaFile.Open(entry.FilePath);
            return Task.FromResult(media.DurationSeconds);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FfmpegMediaException or InvalidOperationException)
        {
            return Task.FromResult<double?>(null);
        }
    }

    // Keeps the 2000 most recently used thumbnails that are younger than 30 days.
    private static void PurgeThumbnails(string directory)
    {
        try
        {
            // Sorted newest first, so an index is a recency rank. Every file in the directory
            // counts, stray .tmp files included.
            var files = new DirectoryInfo(directory).EnumerateFiles().OrderByDescending(f => f.LastWriteTimeUtc).ToList();
            var cutoff = DateTime.UtcNow.AddDays(-AppConfig.ReceiverApi.LocalThumbnailMaxAgeDays);
            var removed = 0;
            for (var i = 0; i < files.Count; i++)
            {
                // A file survives only if it ranks within the count limit and is not older than
                // the cutoff. With a limit of 3, the fourth newest goes whatever its age, and a
                // file past the cutoff goes even at rank 0.
                if (i < AppConfig.ReceiverApi.LocalThumbnailMaxCount && files[i].LastWriteTimeUtc >= cutoff)
                    continue;
                // A file that cannot be deleted is skipped and still counted as kept.
                try { files[i].Delete(); removed++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            if (removed > 0)
                Log.Source.Notice($"local_thumbnail_purge removed={removed} kept={files.Count - removed}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Source.Error("local_thumbnail_dir_fail " + LogErrorFields.Fields(ex));
        }
    }

    // Walks the folder recursively for video files, bounded by 5000 results, 200000 visited entries and a
    // 10 s deadline, records the ids found, and returns the entries in natural title order.
    private List<LocalVideoEntry> Scan(string folder, CancellationToken ct)
    {
        try
        {
            // Reading the first entry makes a missing or unreadable folder fail here as
            // FolderUnreadable, before the walk. An empty folder passes.
            if (!Directory.Exists(folder))
                throw new LocalSearchException(LocalSearchException.Reason.FolderUnreadable);
            using var probe = Directory.EnumerateFileSystemEntries(folder).GetEnumerator();
            probe.MoveNext();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new LocalSearchException(LocalSearchException.Reason.FolderUnreadable);
        }

        var entries = new List<LocalVideoEntry>();
        // Ids are compared ordinally, unlike folder keys.
        var newKnown = new Dictionary<string, KnownFile>(StringComparer.Ordinal);
        var deadline = DateTime.UtcNow.AddSeconds(AppConfig.ReceiverApi.LocalSearchScanSeconds);
        // Hidden and system entries are skipped, and inaccessible directories are ignored rather
        // than raised.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            ReturnSpecialDirectories = false,
            MatchType = MatchType.Win32,
        };
        using var enumerator = new VideoEnumerator(folder, options, ct, deadline);
        try
        {
            while (enumerator.MoveNext())
            {
                var path = enumerator.Current;
                // A file whose metadata cannot be read is left out of both the result and the map.
                if (NtfsFileInfo.TryRead(path) is not { } meta)
                    continue;
                // The id is built from path, size, write, creation and change times and file id,
                // so a change to any of them yields a different id.
                var id = LocalFileId.Make(path, meta.Size, meta.LastWriteTime, meta.CreationTime, meta.ChangeTime, meta.FileId);
                entries.Add(new LocalVideoEntry(id, path, null));
                newKnown[id] = new KnownFile(path, meta.Size, meta.LastWriteTime, meta.CreationTime, meta.FileId);
                if (entries.Count >= MaxScanResults)
                    break;
            }
        }
        catch (ScanLimitException)
        {
            Log.Source.Notice($"local_search_truncated visited={enumerator.Visited} found={entries.Count}");
        }
        catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && entries.Count == 0)
        {
            throw new LocalSearchException(LocalSearchException.Reason.FolderUnreadable);
        }

        // The map for this folder is replaced whole, the folder moves to the newest end, and the
        // oldest folders are dropped beyond MaxKnownFolders.
        lock (_lock)
        {
            _known[folder] = newKnown;
            _knownOrder.RemoveAll(k => string.Equals(k, folder, StringComparison.OrdinalIgnoreCase));
            _knownOrder.Add(folder);
            while (_knownOrder.Count > MaxKnownFolders)
            {
                _known.Remove(_knownOrder[0]);
                _knownOrder.RemoveAt(0);
            }
        }
        // Sorted after publishing; the known map does not depend on order.
        entries.Sort((a, b) =>
        {
            var byTitle = NaturalCompare(a.Title, b.Title);
            return byTitle != 0 ? byTitle : string.CompareOrdinal(a.FilePath, b.FilePath);
        });
        return entries;
    }

    // The version of the file when it is still the file the id was issued for, otherwise null.
    private static ContentVersion? CurrentContent(string path, string id)
    {
        if (NtfsFileInfo.TryRead(path) is not { } meta || LocalFileId.Make(path, meta.Size, meta.LastWriteTime, meta.CreationTime, meta.ChangeTime, meta.FileId) != id)
            return null;
        var resolved = SnapshotWithAttributes(path);
        return resolved is not null && resolved.FileId == meta.FileId && resolved.Size == meta.Size
            && resolved.Modified == meta.LastWriteTime && resolved.Changed == meta.ChangeTime
            ? resolved : null;
    }

    // One version snapshot: file identity, size, times and a digest of the extended attributes, taken
    // between two identical stats of the file; up to three tries before giving up.
    internal static ContentVersion? SnapshotWithAttributes(string path)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (NtfsFileInfo.TryRead(path) is not { } before)
                return null;
            int? eaDigest = ExtendedAttributesDigest.Compute(path, before.Attributes);
            if (NtfsFileInfo.TryRead(path) is not { } after)
                return null;
            if (before == after)
                return new ContentVersion(before.FileId, before.Size, before.LastWriteTime, before.ChangeTime, eaDigest);
        }
        return null;
    }

    /// <summary>
    /// Without attributes a single stat is used and the digest is null.
    /// </summary>
    internal static ContentVersion? ReadContent(string path, bool withAttributes)
    {
        if (withAttributes)
            return SnapshotWithAttributes(path);
        if (NtfsFileInfo.TryRead(path) is not { } meta)
            return null;
        return new ContentVersion(meta.FileId, meta.Size, meta.LastWriteTime, meta.ChangeTime, null);
    }

    /// <summary>
    /// For folder "D:\Videos" the prefix is "D:\Videos\". This rejects "D:\VideosOld\a.mp4", and
    /// GetFullPath turns "D:\Videos\..\x.mp4" into "D:\x.mp4", which is rejected too. Case is
    /// ignored.
    /// </summary>
    private static bool IsInside(string path, string folder)
    {
        var prefix = folder.EndsWith(Path.DirectorySeparatorChar) ? folder : folder + Path.DirectorySeparatorChar;
        try
        {
            return Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    // NFKC plus invariant lower case, used for every name comparison.
    internal static string Normalize(string text)
    {
        try
        {
            return text.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return text.ToLowerInvariant();
        }
    }

    // Explorer's ordering ("2" before "10"), with an ordinal tie-break.
    internal static int NaturalCompare(string x, string y)
    {
        var result = StrCmpLogicalW(x, y);
        return result == 0 ? string.Compare(x, y, StringComparison.Ordinal) : result;
    }

    /// <summary>
    /// LookupNowAsync uses only FilePath from this record.
    /// </summary>
    private sealed record KnownFile(string FilePath, long? Size, long? Modified, long? Created, UInt128? FileId);

    /// <summary>
    /// Signals the visit or time limit out of VideoEnumerator; only Scan catches it.
    /// </summary>
    private sealed class ScanLimitException : Exception
    {
    }

    private sealed class VideoEnumerator : FileSystemEnumerator<string>
    {
        // Cloud placeholders whose data is not on the disk.
        private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;
        /// <summary>
        /// A file with any of these attributes is skipped rather than opened.
        /// </summary>
        private const FileAttributes NotLocal = FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess;

        private readonly CancellationToken _ct;
        private readonly DateTime _deadline;
        /// <summary>
        /// A public field so Scan can log how far the walk got.
        /// </summary>
        public int Visited;

        public VideoEnumerator(string root, EnumerationOptions options, CancellationToken ct, DateTime deadline)
            : base(root, options)
        {
            _ct = ct;
            _deadline = deadline;
        }

        /// <summary>
        /// Order matters: the count goes up and cancellation and the limits are checked before any
        /// filtering, so directories and rejected files still use up the visit budget.
        /// </summary>
        protected override bool ShouldIncludeEntry(ref FileSystemEntry entry)
        {
            Visited++;
            _ct.ThrowIfCancellationRequested();
            if (Visited >= MaxScanVisits || DateTime.UtcNow >= _deadline)
                throw new ScanLimitException();
            // Directories are never returned but are still descended into, subject to
            // ShouldRecurseIntoEntry.
            if (entry.IsDirectory)
                return false;
            if ((entry.Attributes & NotLocal) != 0)
                return false;
            // Path.GetExtension includes the leading dot, so configured extensions are matched
            // with their dot, ignoring case.
            ReadOnlySpan<char> extension = Path.GetExtension(entry.FileName);
            foreach (var candidate in AppConfig.ReceiverApi.LocalVideoExtensions)
            {
                if (extension.Equals(candidate.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Junctions and symbolic links to directories are not followed, so the walk cannot loop
        /// through them or leave the tree that way.
        /// </summary>
        protected override bool ShouldRecurseIntoEntry(ref FileSystemEntry entry)
        {
            return (entry.Attributes & FileAttributes.ReparsePoint) == 0;
        }

        protected override string TransformEntry(ref FileSystemEntry entry)
        {
            return entry.ToFullPath();
        }

        /// <summary>
        /// Returning true makes an error on one directory skip it instead of ending the whole walk.
        /// </summary>
        protected override bool ContinueOnError(int error)
        {
            return true;
        }
    }
}
