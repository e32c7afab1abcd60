using System.Globalization;
using System.Text;

using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// The relay's disk cache: chunks of one upstream file (video id + itag) stored as files of
/// ChunkSize bytes in one folder per file, with a meta file that names the file's length and
/// LastModified. A key holds one file version at a time, the "current" descriptor; another
/// version takes the key over once no registration of the current one is open. It keeps to
/// RelayCacheSettings (enabled, limit, evicting the least recently used files that are not open)
/// and to AppConfig.Relay's minimum free disk space. All disk changes happen under one lock, so a
/// Write after Release or during a purge either lands in the current version or is refused.
/// </summary>
internal sealed class RelayDiskCache
{
    private const string MetaFileName = "meta";
    private const string ChunkExtension = ".bin";
    private const string TempExtension = ".tmp";

    private static readonly Lazy<RelayDiskCache> SharedInstance = new(
        () => new RelayDiskCache(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamMixDisplay", AppConfig.Relay.CacheDirectoryName)),
        LazyThreadSafetyMode.ExecutionAndPublication);

    private readonly object _gate = new();
    private readonly string _root;
    private readonly Dictionary<Key, FileState> _files = new();
    private bool _scanned;
    private long _totalBytes;

    private readonly Func<bool> _enabled;
    private readonly long _minFreeBytes;

    public RelayDiskCache(string directory, long chunkSize = AppConfig.Relay.ChunkSize, Func<bool>? enabled = null,
        long minFreeBytes = AppConfig.Relay.CacheMinFreeBytes)
    {
        _root = directory;
        ChunkSize = chunkSize;
        _enabled = enabled ?? (() => RelayCacheSettings.Enabled);
        _minFreeBytes = minFreeBytes;
    }

    public static RelayDiskCache Shared => SharedInstance.Value;

    public long ChunkSize { get; }

    public enum PrefetchKind
    {
        Fetch,
        Complete,
        DiskLow,
        OverLimit,
        Mismatch,
        Cleared
    }

    public readonly record struct PrefetchDecision(PrefetchKind Kind, long Index = 0);

    /// <summary>A video id and itag that are safe to name a cache folder.</summary>
    public sealed record Key
    {
        private Key(string videoId, int itag)
        {
            VideoId = videoId;
            Itag = itag;
        }

        public string VideoId { get; }

        public int Itag { get; }

        public static Key? TryCreate(string? videoId, int itag) =>
            videoId is { Length: > 0 and <= 64 } && itag > 0 &&
            videoId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
                ? new Key(videoId, itag)
                : null;

        // Hex keeps ids that differ only in case apart on case-insensitive file systems.
        internal string FolderName =>
            Convert.ToHexString(Encoding.ASCII.GetBytes(VideoId)) + "-" + Itag.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>One version of an upstream file.</summary>
    public sealed record Descriptor(Key Key, long Length, string? LastModified);

    /// <summary>An open use of a descriptor, handed back to Release once.</summary>
    public sealed class Registration
    {
        internal Registration(Descriptor descriptor) => Descriptor = descriptor;

        public Descriptor Descriptor { get; }

        internal bool Released { get; set; }
    }

    private sealed class FileState
    {
        public Descriptor? Current;
        public readonly HashSet<long> Chunks = [];
        public readonly Dictionary<Descriptor, int> Open = [];
        public long Bytes;
        public DateTime LastUsed;
    }

    public Registration Open(Descriptor descriptor)
    {
        lock (_gate)
        {
            EnsureScannedLocked();
            var state = StateLocked(descriptor.Key);
            state.Open[descriptor] = state.Open.GetValueOrDefault(descriptor) + 1;
            if (state.Current != descriptor &&
                (state.Current is null || !state.Open.ContainsKey(state.Current)) &&
                _enabled())
                ReplaceLocked(state, descriptor);
            if (state.Current == descriptor)
            {
                state.LastUsed = DateTime.UtcNow;
                TryIo("touch", () => File.SetLastWriteTimeUtc(MetaPath(descriptor.Key), state.LastUsed));
            }
            return new Registration(descriptor);
        }
    }

    /// <summary>
    /// A second Release of one registration does nothing. When the current version is no longer
    /// open and another one is, that one takes the key over.
    /// </summary>
    public void Release(Registration registration)
    {
        lock (_gate)
        {
            if (registration.Released) return;
            registration.Released = true;
            var descriptor = registration.Descriptor;
            if (!_files.TryGetValue(descriptor.Key, out var state)) return;
            if (state.Open.TryGetValue(descriptor, out var count))
            {
                if (count > 1) state.Open[descriptor] = count - 1;
                else state.Open.Remove(descriptor);
            }
            if (state.Current is { } current && !state.Open.ContainsKey(current) && state.Open.Count > 0 &&
                _enabled())
                ReplaceLocked(state, state.Open.Keys.First());
        }
    }

    public Descriptor? CurrentDescriptor(Key key)
    {
        lock (_gate)
        {
            EnsureScannedLocked();
            return _files.TryGetValue(key, out var state) ? state.Current : null;
        }
    }

    /// <summary>The chunk, exactly as long as it should be, or null on a miss.</summary>
    public byte[]? Read(Descriptor descriptor, long index)
    {
        string path;
        long expected;
        lock (_gate)
        {
            if (!_enabled() || !_files.TryGetValue(descriptor.Key, out var state) ||
                state.Current != descriptor || !state.Chunks.Contains(index))
                return null;
            path = ChunkPath(descriptor.Key, index);
            expected = ExpectedLength(descriptor, index);
        }
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { data = []; }
        lock (_gate)
        {
            if (!_files.TryGetValue(descriptor.Key, out var state) || state.Current != descriptor ||
                !state.Chunks.Contains(index))
                return null;
            if (data.Length != expected)
            {
                // A damaged chunk is dropped so the next load fetches it again.
                state.Chunks.Remove(index);
                state.Bytes -= expected;
                _totalBytes -= expected;
                TryIo("drop", () => File.Delete(path));
                return null;
            }
            state.LastUsed = DateTime.UtcNow;
            return data;
        }
    }

    /// <summary>
    /// Stores one chunk of the current version. False when the cache is off, the descriptor is
    /// not (or no longer) current, the data is not the chunk's exact length, or there is no room.
    /// </summary>
    public bool Write(Descriptor descriptor, long index, byte[] data)
    {
        lock (_gate)
        {
            if (!_enabled() || !_files.TryGetValue(descriptor.Key, out var state) ||
                state.Current != descriptor || index < 0 || index >= ChunkCount(descriptor) ||
                data.Length != ExpectedLength(descriptor, index))
                return false;
            if (state.Chunks.Contains(index)) return true;
            if (FreeBytes() - data.Length < _minFreeBytes ||
                !MakeRoomLocked(data.Length, descriptor.Key))
                return false;
            var path = ChunkPath(descriptor.Key, index);
            var temp = path + TempExtension;
            if (!TryIo("write", () =>
                {
                    File.WriteAllBytes(temp, data);
                    File.Move(temp, path, overwrite: true);
                }))
            {
                TryIo("write_cleanup", () => File.Delete(temp));
                return false;
            }
            state.Chunks.Add(index);
            state.Bytes += data.Length;
            _totalBytes += data.Length;
            state.LastUsed = DateTime.UtcNow;
            return true;
        }
    }

    /// <summary>
    /// The next chunk to prefetch: the first missing one from the cursor on, then from the start,
    /// so Complete means the whole file is on disk.
    /// </summary>
    public PrefetchDecision PrefetchDecisionFor(Descriptor descriptor, long cursor)
    {
        lock (_gate)
        {
            if (!_enabled() || !_files.TryGetValue(descriptor.Key, out var state) ||
                state.Current is null)
                return new(PrefetchKind.Cleared);
            if (state.Current != descriptor) return new(PrefetchKind.Mismatch);
            var count = ChunkCount(descriptor);
            var from = Math.Clamp(cursor, 0, count);
            long? missing = null;
            for (var i = 0L; i < count && missing is null; i++)
            {
                var index = (from + i) % count;
                if (!state.Chunks.Contains(index)) missing = index;
            }
            if (missing is not { } next) return new(PrefetchKind.Complete);
            var size = ExpectedLength(descriptor, next);
            if (FreeBytes() - size < _minFreeBytes) return new(PrefetchKind.DiskLow);
            var evictable = _files.Where(kv => !kv.Key.Equals(descriptor.Key) && kv.Value.Open.Count == 0)
                .Sum(kv => kv.Value.Bytes);
            if (_totalBytes - evictable + size > RelayCacheSettings.LimitBytes) return new(PrefetchKind.OverLimit);
            return new(PrefetchKind.Fetch, next);
        }
    }

    /// <summary>
    /// At launch: reads what is on disk, drops leftovers and damaged files, and trims to the limit.
    /// With the cache off, everything is removed.
    /// </summary>
    public void Prepare()
    {
        lock (_gate)
        {
            if (!_enabled())
            {
                ClearLocked();
                return;
            }
            TryIo("prepare", () => Directory.CreateDirectory(_root));
            EnsureScannedLocked();
            TrimLocked();
        }
    }

    /// <summary>
    /// At exit, for the given cache or the shared one: with the cache off everything is removed,
    /// else it is trimmed to the limit. Writes still ending afterwards find their file gone and are
    /// refused.
    /// </summary>
    public static void PurgeOnExit(RelayDiskCache? cache)
    {
        cache ??= Shared;
        lock (cache._gate)
        {
            if (!cache._enabled())
            {
                cache.ClearLocked();
                return;
            }
            cache.EnsureScannedLocked();
            cache.TrimLocked();
        }
    }

    private void ClearLocked()
    {
        foreach (var state in _files.Values)
        {
            state.Current = null;
            state.Chunks.Clear();
            state.Bytes = 0;
        }
        _totalBytes = 0;
        _scanned = true;
        TryIo("clear", () =>
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
        });
    }

    private void TrimLocked()
    {
        var limit = RelayCacheSettings.LimitBytes;
        if (_totalBytes > limit) MakeRoomLocked(_totalBytes - limit, null);
    }

    /// <summary>
    /// Evicts the least recently used files that are not open, other than the one being written,
    /// until the bytes fit under the limit.
    /// </summary>
    private bool MakeRoomLocked(long bytes, Key? keep)
    {
        var limit = RelayCacheSettings.LimitBytes;
        while (_totalBytes + bytes > limit)
        {
            var victim = _files
                .Where(kv => kv.Value.Open.Count == 0 && kv.Value.Current is not null && !kv.Key.Equals(keep))
                .OrderBy(kv => kv.Value.LastUsed)
                .Select(kv => kv.Key)
                .FirstOrDefault();
            if (victim is null) return false;
            DeleteLocked(victim, _files[victim]);
            _files.Remove(victim);
            Log.LocalVideo.Notice($"relay_cache_evict video={victim.VideoId} itag={victim.Itag}");
        }
        return true;
    }

    /// <summary>
    /// Removes the key's old version from disk and starts the given one empty. While old chunks
    /// can't be removed (a file still open on Windows), the key stays without a version, so no
    /// old chunk is ever taken for the new one.
    /// </summary>
    private void ReplaceLocked(FileState state, Descriptor descriptor)
    {
        DeleteLocked(descriptor.Key, state);
        var folder = FolderPath(descriptor.Key);
        if (Directory.Exists(folder)) return;
        var meta = string.Join('\n',
            "chunk=" + ChunkSize.ToString(CultureInfo.InvariantCulture),
            "length=" + descriptor.Length.ToString(CultureInfo.InvariantCulture),
            "modified=" + (descriptor.LastModified ?? ""));
        if (TryIo("open", () =>
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(MetaPath(descriptor.Key), meta);
            }))
            state.Current = descriptor;
        state.LastUsed = DateTime.UtcNow;
    }

    private void DeleteLocked(Key key, FileState state)
    {
        var folder = FolderPath(key);
        TryIo("delete", () =>
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        });
        _totalBytes -= state.Bytes;
        state.Bytes = 0;
        state.Chunks.Clear();
        state.Current = null;
    }

    private FileState StateLocked(Key key)
    {
        if (!_files.TryGetValue(key, out var state))
            _files[key] = state = new FileState { LastUsed = DateTime.UtcNow };
        return state;
    }

    /// <summary>
    /// Reads the folders once: a folder whose meta does not parse, names another key or another
    /// chunk size is removed, and so is any chunk file that is unfinished or of the wrong size.
    /// </summary>
    private void EnsureScannedLocked()
    {
        if (_scanned) return;
        _scanned = true;
        if (!Directory.Exists(_root)) return;
        IEnumerable<string> folders = [];
        TryIo("scan", () => folders = Directory.GetDirectories(_root));
        foreach (var folder in folders)
        {
            var descriptor = ReadMeta(folder);
            if (descriptor is null || _files.ContainsKey(descriptor.Key))
            {
                TryIo("scan_drop", () => Directory.Delete(folder, recursive: true));
                continue;
            }
            var state = new FileState { Current = descriptor };
            TryIo("scan", () =>
            {
                state.LastUsed = File.GetLastWriteTimeUtc(MetaPath(descriptor.Key));
                foreach (var file in Directory.GetFiles(folder))
                {
                    var name = Path.GetFileName(file);
                    if (name == MetaFileName) continue;
                    if (name.EndsWith(ChunkExtension, StringComparison.Ordinal) &&
                        long.TryParse(name[..^ChunkExtension.Length], NumberStyles.None, CultureInfo.InvariantCulture, out var index) &&
                        index < ChunkCount(descriptor) &&
                        new FileInfo(file).Length == ExpectedLength(descriptor, index))
                    {
                        state.Chunks.Add(index);
                        state.Bytes += ExpectedLength(descriptor, index);
                    }
                    else
                        File.Delete(file);
                }
            });
            _files[descriptor.Key] = state;
            _totalBytes += state.Bytes;
        }
    }

    private Descriptor? ReadMeta(string folder)
    {
        string[] lines;
        try { lines = File.ReadAllLines(Path.Combine(folder, MetaFileName)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        var values = lines.Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        var name = Path.GetFileName(folder);
        var dash = name.LastIndexOf('-');
        if (dash <= 0 ||
            !values.TryGetValue("chunk", out var chunk) || chunk != ChunkSize.ToString(CultureInfo.InvariantCulture) ||
            !values.TryGetValue("length", out var lengthText) ||
            !long.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out var length) || length < 1 ||
            !values.TryGetValue("modified", out var modified) ||
            !int.TryParse(name[(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var itag))
            return null;
        string videoId;
        try { videoId = Encoding.ASCII.GetString(Convert.FromHexString(name[..dash])); }
        catch (FormatException) { return null; }
        return Key.TryCreate(videoId, itag) is { } key && key.FolderName == name
            ? new Descriptor(key, length, modified.Length == 0 ? null : modified)
            : null;
    }

    private long ChunkCount(Descriptor descriptor) => (descriptor.Length + ChunkSize - 1) / ChunkSize;

    private long ExpectedLength(Descriptor descriptor, long index) =>
        Math.Min(ChunkSize, descriptor.Length - index * ChunkSize);

    private string FolderPath(Key key) => Path.Combine(_root, key.FolderName);

    private string MetaPath(Key key) => Path.Combine(FolderPath(key), MetaFileName);

    private string ChunkPath(Key key, long index) =>
        Path.Combine(FolderPath(key), index.ToString(CultureInfo.InvariantCulture) + ChunkExtension);

    private long FreeBytes()
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_root))!).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return long.MaxValue;
        }
    }

    private static bool TryIo(string stage, Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (LogThrottle.Gate($"relay_cache_fail_{stage}", 20) is { } count)
                Log.LocalVideo.Error($"relay_cache_fail stage={stage} {LogErrorFields.Fields(ex)} occurrences={count}");
            return false;
        }
    }
}
