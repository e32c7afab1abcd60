/*
 * Serves fixed-size byte chunks of registered remote media over HTTP range requests, keyed by a
 * caller-chosen token. A chunk read tries the in-memory recency store, then the disk cache, then
 * joins or starts one shared upstream fetch per chunk, limited by a small pool of upstream slots.
 * Total length is found by a one-byte range probe, and the disk cache descriptor can be installed
 * only after that. A 403 or 410 triggers one shared URL refresh, which must keep the same file
 * identity. A single background loop prefetches queued media ahead of the playback cursor, backs
 * off while foreground reads are active, and paces itself by bytes per second. All shared state
 * sits behind _gate, while network, disk and cache open/release calls run outside it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;

using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Services.RemoteSource;

internal sealed class RemoteMediaRelay : IDisposable
{
    /// <summary>
    /// Upper bound used by ValidLength: 1024^4 bytes, so any reported or discovered length above 1
    /// TiB is treated as unknown.
    /// </summary>
    public const long MaxMediaLength = 1024L * 1024 * 1024 * 1024;
    /// <summary>
    /// Cap on distinct chunk fetches in _inflight; once reached, a new miss throws Busy rather than
    /// queueing, while joining an existing fetch is still allowed.
    /// </summary>
    private const int MaxInflightWork = 24;
    /// <summary>
    /// Limit on background disk writes queued by foreground fetches; past it the write is skipped
    /// and logged, and the chunk is still served.
    /// </summary>
    private const int MaxPendingCacheWrites = 8;
    /// <summary>
    /// Number of upstream slots AcquireUpstreamSlotAsync hands out before callers queue in
    /// _upstreamWaiters; the length probe and redirects within one fetch do not take extra slots.
    /// </summary>
    private const int MaxUpstreamTransfers = 6;
    /// <summary>
    /// With the hop check in SendFollowingRedirectsAsync, 15 redirects are followed and the 16th
    /// redirect response throws IOException.
    /// </summary>
    private const int MaxUpstreamRedirects = 16;
    /// <summary>
    /// Memory budget for _memory; Store evicts least recently used chunks until the byte total is
    /// back under 32 MiB.
    /// </summary>
    private const long MaxMemoryBytes = 32L * 1024 * 1024;
    private const double StatsIntervalSeconds = 10;
    /// <summary>
    /// The global timeout covers one whole FetchRangeAsync transfer, including redirects and body.
    /// The header timeout applies to each send, and the idle timeout to each single body read.
    /// </summary>
    private static readonly TimeSpan GlobalTransferTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TransferIdleTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan TransferHeaderTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Chunk i covers bytes i*ChunkSize through (i+1)*ChunkSize-1; the last chunk is cut at the
    /// total length.
    /// </summary>
    public long ChunkSize { get; }
    /// <summary>
    /// Guards every dictionary, list, counter and Entry field below; code awaits network, disk or
    /// cache open/release only after leaving it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// One SharedWork per chunk, so concurrent readers of the same chunk share a single upstream
    /// transfer.
    /// </summary>
    private readonly Dictionary<ChunkKey, SharedWork<byte[]>> _inflight = new();
    /// <summary>
    /// FIFO queue of callers waiting for an upstream slot; ReleaseUpstreamSlot wakes them in order.
    /// </summary>
    private readonly LinkedList<UpstreamWaiter> _upstreamWaiters = new();
    /// <summary>
    /// _memory holds the chunk bytes and _memoryOrder their recency, least recent at index 0; both
    /// change together, and _memoryBytes is the sum of the stored array lengths.
    /// </summary>
    private readonly Dictionary<ChunkKey, byte[]> _memory = new();
    private readonly List<ChunkKey> _memoryOrder = [];
    /// <summary>
    /// Cancelled by Dispose to stop RunPrefetchAsync and its delays.
    /// </summary>
    private readonly CancellationTokenSource _prefetchCts = new();
    /// <summary>
    /// Slots currently held; a released slot goes straight to a waiter without being decremented,
    /// so this only falls when nobody is waiting.
    /// </summary>
    private int _activeUpstream;
    private long _memoryBytes;
    /// <summary>
    /// Statistics counters, summed between reports and zeroed by EmitStatsLocked.
    /// </summary>
    private long _statsUpstreamBytes;
    private long _statsServedBytes;
    private int _statsHits;
    private int _statsMisses;
    private int _statsDiskHits;
    private long _statsPrefetchBytes;
    /// <summary>
    /// Stopwatch timestamp of the last report; zero means the interval has not started yet.
    /// </summary>
    private long _lastStatsTicks;
    /// <summary>
    /// Round-robin order of descriptors that still have chunks to prefetch; the head is the one
    /// worked on next.
    /// </summary>
    private readonly List<RelayDiskCache.Descriptor> _prefetchQueue = [];
    /// <summary>
    /// Next chunk index after the last foreground read of each descriptor, used as the starting
    /// point of prefetch decisions.
    /// </summary>
    private readonly Dictionary<RelayDiskCache.Descriptor, long> _prefetchCursor = [];
    /// <summary>
    /// Descriptors whose prefetch ended, with the reason string; while an entry exists
    /// NotePlaybackLocked will not queue the descriptor again.
    /// </summary>
    private readonly Dictionary<RelayDiskCache.Descriptor, string> _prefetchFinished = [];
    /// <summary>
    /// Descriptors that have logged relay_prefetch_start, so start and stop are logged once per
    /// run.
    /// </summary>
    private readonly HashSet<RelayDiskCache.Descriptor> _prefetchStarted = [];
    /// <summary>
    /// Epoch given to a descriptor when it is first queued after being forgotten; the loop drops a
    /// result whose epoch changed while it was fetching.
    /// </summary>
    private readonly Dictionary<RelayDiskCache.Descriptor, ulong> _prefetchEpoch = [];
    /// <summary>
    /// In-flight chunks started by prefetch that may still give up their slot; a foreground reader
    /// that joins one removes it here so the shared fetch no longer yields.
    /// </summary>
    private readonly HashSet<ChunkKey> _prefetchOwnedChunks = [];
    /// <summary>
    /// Non-null while a prefetch loop runs; NotePlaybackLocked starts a new loop only when this is
    /// null.
    /// </summary>
    private Task? _prefetchTask;
    private ulong _prefetchEpochCounter;
    /// <summary>
    /// Count of foreground LoadChunkAsync calls in progress, changed with Interlocked and read with
    /// Volatile by ForegroundBusyLocked.
    /// </summary>
    private int _foregroundDemand;
    private int _pendingCacheWrites;
    private readonly RelayNetwork _network;
    /// <summary>
    /// True only when the constructor created the network, so Dispose leaves a caller-provided one
    /// alone.
    /// </summary>
    private readonly bool _ownsNetwork;
    /// <summary>
    /// Null when caching is off or the configured cache uses a different chunk size.
    /// </summary>
    private readonly RelayDiskCache? _cache;
    /// <summary>
    /// Checked once per Register; the result is kept in Entry.CacheEligible.
    /// </summary>
    private readonly Func<bool> _cacheEnabled;
    /// <summary>
    /// Target prefetch rate; RunPrefetchAsync divides chunk bytes by it to get a minimum time per
    /// chunk.
    /// </summary>
    private readonly double _prefetchBytesPerSecond;
    private bool _disposed;

    public RemoteMediaRelay(
        long chunkSize = AppConfig.Relay.ChunkSize,
        RelayNetwork? network = null,
        RelayDiskCache? cache = null,
        bool useCache = true,
        Func<bool>? cacheEnabled = null,
        double prefetchBytesPerSecond = AppConfig.Relay.PrefetchBytesPerSecond)
    {
        ChunkSize = chunkSize;
        _ownsNetwork = network is null;
        _network = network ?? new RelayNetwork();
        // The disk cache is used only when useCache is set and its chunk size equals this relay's,
        // so disk chunk indices line up with relay chunk indices.
        var configured = useCache ? cache ?? RelayDiskCache.Shared : null;
        _cache = configured?.ChunkSize == chunkSize ? configured : null;
        _cacheEnabled = cacheEnabled ?? (() => RelayCacheSettings.Enabled);
        _prefetchBytesPerSecond = prefetchBytesPerSecond;
    }

    /// <summary>
    /// Registering the same token again unregisters the old entry first, so none of its chunks,
    /// transfers, cache registration or refresh and length work carry over. The disk cache applies
    /// only when the reported length is valid and matches the identity length, so a descriptor is
    /// never built on a size that disagrees.
    /// </summary>
    public void Register(string token, RemoteMedia media)
    {
        if (Contains(token))
            Unregister(token);
        // A missing, zero, negative or over-1-TiB reported length leaves the length unknown, so it
        // is discovered later by a probe.
        var length = media.ContentLength is { } reported ? ValidLength(reported) : null;
        // The eligibility result is stored on the entry so a later length discovery can still
        // install the cache without calling _cacheEnabled again.
        var cacheEligible = _cache is not null && _cacheEnabled();
        RelayDiskCache.Descriptor? cache = null;
        // A descriptor is built here only when video id, identity, valid length and cache key are
        // all known; otherwise InstallCacheAfterLengthDiscovery may add it once the length is
        // probed.
        if (cacheEligible &&
            media.CacheVideoId is { } videoId &&
            media.Identity is { } identity &&
            length is { } size &&
            identity.ContentLength == size &&
            RelayDiskCache.Key.TryCreate(videoId, identity.Itag) is { } key)
        {
            cache = new RelayDiskCache.Descriptor(key, size, identity.LastModified);
        }
        lock (_gate)
        {
            _entries[token] = new Entry(media, length) { Cache = cache, CacheEligible = cacheEligible };
        }
        if (cache is { } descriptor && _cache is not null)
        {
            // Opening may touch the disk, so it runs outside _gate, and the entry is looked up
            // again afterwards.
            var registration = _cache.Open(descriptor);
            var installed = false;
            lock (_gate)
            {
                if (_entries.TryGetValue(token, out var entry))
                {
                    entry.CacheRegistration = registration;
                    installed = true;
                }
            }
            // The token was unregistered while the cache was opening, so the registration is given
            // back at once instead of being kept by no entry.
            if (!installed)
            {
                _cache.Release(registration);
            }
            else
            {
                // A descriptor whose prefetch stopped on mismatch or write_fail gets another
                // chance now that it is registered again.
                ResumePrefetchIfCurrent(descriptor.Key);
            }
        }
    }

    /// <summary>
    /// Runs on the thread pool, started by TotalLengthCoreAsync. It rechecks every condition under
    /// _gate, because the entry may have changed since the length was found. A known identity
    /// length must equal the probed length. The Open call happens outside the lock, and a second
    /// check of entry.Cache keeps an install that got there first.
    /// </summary>
    private void InstallCacheAfterLengthDiscovery(string token, long length)
    {
        RelayDiskCache.Descriptor descriptor;
        lock (_gate)
        {
            if (_cache is null ||
                !_entries.TryGetValue(token, out var entry) ||
                !entry.CacheEligible ||
                entry.Cache != null ||
                entry.Media.CacheVideoId is not { } videoId ||
                entry.Media.Identity is not { } identity ||
                (identity.ContentLength is { } known && known != length) ||
                RelayDiskCache.Key.TryCreate(videoId, identity.Itag) is not { } key)
                return;
            descriptor = new RelayDiskCache.Descriptor(key, length, identity.LastModified);
        }
        var registration = _cache.Open(descriptor);
        var installed = false;
        lock (_gate)
        {
            if (_entries.TryGetValue(token, out var entry) &&
                entry.Cache is null)
            {
                entry.Cache = descriptor;
                entry.CacheRegistration = registration;
                installed = true;
            }
        }
        if (!installed)
        {
            _cache.Release(registration);
            return;
        }
        ResumePrefetchIfCurrent(descriptor.Key);
    }

    /// <summary>
    /// Cancels the token's refresh, length probe and in-flight chunk fetches, drops its memory
    /// chunks and forgets prefetch state unless another token shares the descriptor. The cache
    /// registration is released on the thread pool, and any fault there is only logged.
    /// </summary>
    public void Unregister(string token)
    {
        RelayDiskCache.Descriptor? released = null;
        RelayDiskCache.Registration? registration = null;
        lock (_gate)
        {
            if (_entries.TryGetValue(token, out var entry))
            {
                entry.RefreshWork?.Cancel();
                entry.LengthWork?.Cancel();
                released = entry.Cache;
                registration = entry.CacheRegistration;
            }
            // ToList takes a copy because entries are removed from _inflight inside the loop.
            foreach (var key in _inflight.Keys.Where(k => k.Token == token).ToList())
            {
                _inflight[key].Cancel();
                _inflight.Remove(key);
            }
            // Prefetch ownership is dropped with the fetches so a later chunk fetch for a reused
            // token name does not inherit it.
            _prefetchOwnedChunks.RemoveWhere(k => k.Token == token);
            _entries.Remove(token);
            // Tokens for the same media share one descriptor, so prefetch state is cleared only
            // when the last of them goes.
            if (released is { } closed && !_entries.Values.Any(e => e.Cache == closed))
                ForgetPrefetchLocked(closed, "unregistered");
            foreach (var key in _memoryOrder.Where(k => k.Token == token).ToList())
            {
                // Bytes are subtracted per key so _memoryBytes stays equal to the sum of what
                // remains.
                _memoryBytes -= _memory.TryGetValue(key, out var data) ? data.Length : 0;
                _memory.Remove(key);
            }
            _memoryOrder.RemoveAll(k => k.Token == token);
        }
        if (registration is not null && released is { } descriptor && _cache is { } cache)
            _ = Task.Run(() =>
            {
                cache.Release(registration);
                ResumePrefetchIfCurrent(descriptor.Key);
            }).ContinueWith(
                task => LogBackgroundFailure("release", task),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
    }

    /// <summary>
    /// Unregisters each token, then reports statistics at once rather than waiting for the next
    /// interval.
    /// </summary>
    public void Remove(IEnumerable<string> tokens)
    {
        foreach (var token in tokens)
        {
            Unregister(token);
        }
        EmitStats();
    }

    public bool Contains(string token)
    {
        lock (_gate)
        {
            return _entries.ContainsKey(token);
        }
    }

    public string? ContentType(string token)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(token, out var entry) ? entry.Media.ContentType : null;
        }
    }

    /// <summary>
    /// A known length is returned directly, unless a cache install is still running; then the
    /// caller waits so the descriptor is in place before chunks are read. Without a length, callers
    /// share one probe: they join the pending LengthWork when TryJoin accepts, or else start a new
    /// one.
    /// </summary>
    public Task<long> TotalLengthAsync(string token, CancellationToken ct)
    {
        SharedWork<long> work;
        lock (_gate)
        {
            if (!_entries.TryGetValue(token, out var entry))
                throw new RelayException(RelayErrorKind.UnknownToken);
            if (entry.TotalLength is { } length)
                return entry.CacheInstall is { } install ? AwaitInstallAsync(install, length) : Task.FromResult(length);
            if (entry.LengthWork is { } pending && pending.TryJoin())
                work = pending;
            else
            {
                work = new SharedWork<long>(async wct =>
                {
                    // Requests bytes 0-0, a single byte, only to read the total from
                    // Content-Range; the probe does not take an upstream slot.
                    var discovered = await FetchRangeAsync(token, 0, 0, false, false, wct).ConfigureAwait(false);
                    return discovered.ContentLength is { } value && ValidLength(value) is { } valid
                        ? valid
                        : throw new RelayException(RelayErrorKind.LengthUnknown);
                });
                entry.LengthWork = work;
            }
        }
        return TotalLengthCoreAsync(token, work, ct);
    }

    /// <summary>
    /// Lets a caller with a known length still wait for the running cache install before the length
    /// is returned.
    /// </summary>
    private static async Task<long> AwaitInstallAsync(Task install, long length)
    {
        await install.ConfigureAwait(false);
        return length;
    }

    /// <summary>
    /// Awaits the shared probe, then records the result under _gate. On failure the shared work is
    /// cleared unless this caller only cancelled its own wait on a work that others still hold. On
    /// success the length is stored, copied into the identity when it was missing, and a cache
    /// install is started once.
    /// </summary>
    private async Task<long> TotalLengthCoreAsync(
        string token, SharedWork<long> work, CancellationToken ct)
    {
        long total;
        try { total = await work.ValueAsync(ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            lock (_gate)
            {
                // A plain caller cancellation leaves live shared work in place for other waiters;
                // an abandoned work or a real error is cleared so the next call probes again.
                if (_entries.TryGetValue(token, out var failed) && failed.LengthWork == work &&
                    (work.IsAbandoned || ex is not OperationCanceledException))
                    failed.LengthWork = null;
            }
            throw;
        }
        Task? install;
        lock (_gate)
        {
            if (!_entries.TryGetValue(token, out var entry))
                throw new RelayException(RelayErrorKind.UnknownToken);
            if (ReferenceEquals(entry.LengthWork, work))
                entry.LengthWork = null;
            // A different length recorded meanwhile, for example one reported at Register, makes
            // the probe result a mismatch instead of replacing it.
            if (entry.TotalLength is { } known && known != total)
                throw new RelayException(RelayErrorKind.RangeMismatch);
            entry.TotalLength = total;
            // Filling in the identity length lets IsSameFile compare it during a later refresh,
            // since IsSameFile rejects an identity without a length.
            if (entry.Media.Identity is { } identity && identity.ContentLength is null)
                entry.Media = entry.Media with { Identity = identity with { ContentLength = total } };
            // Eligibility and length are both known only here; registration stays outside _gate.
            install = entry.CacheEligible && entry.Cache is null && entry.CacheInstall is null
                ? Task.Run(() => InstallCacheAfterLengthDiscovery(token, total))
                : entry.CacheInstall;
            entry.CacheInstall = install;
        }
        // Every caller awaits the same install task; only the one that still finds it on the entry
        // clears it, so a newer install is not dropped.
        if (install is not null)
        {
            try { await install.ConfigureAwait(false); }
            finally
            {
                lock (_gate)
                {
                    if (_entries.TryGetValue(token, out var entry) && ReferenceEquals(entry.CacheInstall, install))
                        entry.CacheInstall = null;
                }
            }
        }
        return total;
    }

    /// <summary>
    /// A foreground reader that joined a prefetch fetch can get PrefetchYieldException when that
    /// fetch gave up its slot. The yielded work has by then been removed from _inflight, so the
    /// single retry starts a fresh foreground fetch.
    /// </summary>
    public async Task<byte[]> ChunkAsync(string token, long index, CancellationToken ct)
    {
        try
        {
            return await LoadChunkAsync(token, index, prefetch: false, ct).ConfigureAwait(false);
        }
        catch (PrefetchYieldException)
        {
            return await LoadChunkAsync(token, index, prefetch: false, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Foreground calls raise _foregroundDemand for their whole duration, which makes the prefetch
    /// loop and yielding prefetch fetches back off.
    /// </summary>
    private async Task<byte[]> LoadChunkAsync(
        string token, long index, bool prefetch, CancellationToken ct)
    {
        if (!prefetch) Interlocked.Increment(ref _foregroundDemand);
        try { return await LoadChunkCoreAsync(token, index, prefetch, ct).ConfigureAwait(false); }
        finally { if (!prefetch) Interlocked.Decrement(ref _foregroundDemand); }
    }

    /// <summary>
    /// Order of lookups: memory (foreground only), then disk when no live fetch exists, then
    /// joining or starting a shared upstream fetch. Foreground results go to memory and are queued
    /// for disk. Prefetch results are returned to the prefetch loop, which writes them itself.
    /// </summary>
    private async Task<byte[]> LoadChunkCoreAsync(
        string token, long index, bool prefetch, CancellationToken ct)
    {
        var key = new ChunkKey(token, index);
        RelayDiskCache.Descriptor? maybeDescriptor;
        var probeDisk = false;
        lock (_gate)
        {
            maybeDescriptor = _entries.TryGetValue(token, out var current) ? current.Cache : null;
            // Each foreground read moves the descriptor's prefetch cursor to index + 1 and queues
            // it for prefetch.
            if (!prefetch && maybeDescriptor is { } wanted)
                NotePlaybackLocked(wanted, index);
            if (!prefetch && _memory.TryGetValue(key, out var memory))
            {
                Touch(key);
                _statsHits++;
                _statsServedBytes += memory.Length;
                ReportStatsIfNeededLocked();
                return memory;
            }
            // When a live fetch for this chunk is already running, joining it is preferred to a
            // disk read.
            probeDisk = maybeDescriptor is not null && _cache is not null &&
                (!_inflight.TryGetValue(key, out var inflight) || inflight.IsAbandoned);
        }
        if (probeDisk && maybeDescriptor is { } wantedDisk && _cache is { } diskCache)
        {
            // The disk read runs on the thread pool with CancellationToken.None, so once started
            // it is not cut short by the caller's token.
            var diskHit = await Task.Run(() => diskCache.Read(wantedDisk, index), CancellationToken.None)
                .ConfigureAwait(false);
            if (diskHit is not null)
            {
                if (!prefetch)
                {
                    lock (_gate)
                    {
                        // Foreground disk hits are also put in memory, so repeated reads of the
                        // chunk skip the disk.
                        Store(key, diskHit);
                        _statsDiskHits++;
                        _statsServedBytes += diskHit.Length;
                        ReportStatsIfNeededLocked();
                    }
                }
                return diskHit;
            }
        }
        lock (_gate)
        {
            if (!_entries.TryGetValue(token, out var miss))
                throw new RelayException(RelayErrorKind.UnknownToken);
            // Reaching here on a descriptor marked complete means the disk no longer holds every
            // chunk. The finished mark is cleared first because NotePlaybackLocked skips finished
            // descriptors, and then prefetch is queued again from this index.
            if (!prefetch && miss.Cache is { } disk &&
                _prefetchFinished.TryGetValue(disk, out var diskFinish) && diskFinish == "complete")
            {
                _prefetchFinished.Remove(disk);
                _prefetchStarted.Remove(disk);
                NotePlaybackLocked(disk, index);
            }
        }
        SharedWork<byte[]>? work = null;
        lock (_gate)
        {
            // A foreground reader that joins counts as a hit and takes the chunk away from
            // prefetch ownership, so the fetch will not yield to it.
            if (_inflight.TryGetValue(key, out var existing) && existing.TryJoin())
            {
                if (!prefetch)
                {
                    _statsHits++;
                    _prefetchOwnedChunks.Remove(key);
                }
                work = existing;
            }
        }
        if (work is null)
        {
            // The range needs the total length. Because this await lets other callers start the
            // same chunk, _inflight is checked a second time below.
            var total = await TotalLengthAsync(token, ct).ConfigureAwait(false);
            lock (_gate)
            {
                if (_inflight.TryGetValue(key, out var existing) && existing.TryJoin())
                {
                    if (!prefetch)
                    {
                        _statsHits++;
                        _prefetchOwnedChunks.Remove(key);
                    }
                    work = existing;
                }
                else
                {
                if (_inflight.Count >= MaxInflightWork)
                {
                    LogUpstreamFail("busy", 0, token);
                    throw new RelayException(RelayErrorKind.Busy);
                }
                if (!prefetch) _statsMisses++;

                // Example with ChunkSize 1,048,576 and total 2,500,000: index 2 starts at
                // 2,097,152, and 402,848 bytes remain, so end is 2,499,999; index 3 starts at
                // 3,145,728, which is at or past the total, so ShortRead is thrown.
                if (index < 0) throw new RelayException(RelayErrorKind.ShortRead);
                var start = index * ChunkSize;
                if (start >= total) throw new RelayException(RelayErrorKind.ShortRead);
                var end = total - start <= ChunkSize ? total - 1 : start + ChunkSize - 1;
                // The descriptor is captured now, and only a foreground fetch queues a disk write;
                // the prefetch loop does its own counted write.
                var writeTo = _entries.TryGetValue(token, out var writable) ? writable.Cache : null;
                if (prefetch) _prefetchOwnedChunks.Add(key);
                // Only prefetch work passes its key, which lets AcquireUpstreamSlotAsync abandon
                // it in favour of foreground demand.
                var yieldKey = prefetch ? key : (ChunkKey?)null;
                work = new SharedWork<byte[]>(async wct =>
                {
                    await AcquireUpstreamSlotAsync(wct, yieldKey).ConfigureAwait(false);
                    try
                    {
                        var data = (await FetchRangeAsync(token, start, end, false, prefetch, wct).ConfigureAwait(false))
                            .Data;
                        if (!prefetch && writeTo is { } descriptor)
                            EnqueueCacheWrite(descriptor, index, data);
                        return data;
                    }
                    finally { ReleaseUpstreamSlot(); }
                });
                // Registered before _gate is released, so any later reader of this chunk joins
                // this work instead of starting a second transfer.
                _inflight[key] = work;
                }
            }
        }
        try
        {
            var data = await work.ValueAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                // Removed only if this exact work is still registered, since a failed or abandoned
                // work may already have been replaced.
                if (_inflight.TryGetValue(key, out var current) && ReferenceEquals(current, work))
                {
                    _inflight.Remove(key);
                    _prefetchOwnedChunks.Remove(key);
                }
                if (!prefetch)
                {
                    Store(key, data);
                    _statsServedBytes += data.Length;
                }
                ReportStatsIfNeededLocked();
            }
            return data;
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                // Same rule as for the length probe: a caller cancelling only its own wait leaves
                // shared work running for the others.
                if (_inflight.TryGetValue(key, out var current) && ReferenceEquals(current, work) &&
                    (work.IsAbandoned || ex is not OperationCanceledException))
                {
                    _inflight.Remove(key);
                    _prefetchOwnedChunks.Remove(key);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// The backlog count is checked and raised under _gate, then lowered in finally so failed
    /// writes also free capacity. Faults are logged by LogBackgroundFailure.
    /// </summary>
    private void EnqueueCacheWrite(RelayDiskCache.Descriptor descriptor, long index, byte[] data)
    {
        var cache = _cache;
        if (cache is null) return;
        int before;
        lock (_gate)
        {
            before = _pendingCacheWrites;
            if (before < MaxPendingCacheWrites) _pendingCacheWrites++;
        }
        if (before >= MaxPendingCacheWrites)
        {
            if (LogThrottle.Gate("relay_cache_skip_write_backlog", 50) is { } skipped)
                Log.LocalVideo.Notice($"relay_cache_skip reason=write_backlog pending={before} occurrences={skipped}");
            return;
        }
        _ = Task.Run(() =>
        {
            try
            {
                cache.Write(descriptor, index, data);
            }
            finally
            {
                lock (_gate) _pendingCacheWrites--;
            }
        }).ContinueWith(
            task => LogBackgroundFailure("write", task),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// GetBaseException unwraps the AggregateException of the faulted task; output is throttled per
    /// stage.
    /// </summary>
    private static void LogBackgroundFailure(string stage, Task task)
    {
        var error = task.Exception?.GetBaseException();
        if (LogThrottle.Gate($"relay_cache_fail_{stage}_unexpected", 20) is not { } count)
            return;
        Log.LocalVideo.Error(
            $"relay_cache_fail stage={stage} {LogErrorFields.Fields(error)} occurrences={count}");
    }

    /// <summary>
    /// The cursor is updated even for finished descriptors, so a later resume starts at the latest
    /// read. Queueing adds no duplicates, keeps an existing epoch, and starts the loop only when
    /// none runs and the relay is not disposed.
    /// </summary>
    private void NotePlaybackLocked(RelayDiskCache.Descriptor media, long index)
    {
        _prefetchCursor[media] = index + 1;
        if (_prefetchFinished.ContainsKey(media))
            return;
        if (!_prefetchEpoch.ContainsKey(media))
            _prefetchEpoch[media] = ++_prefetchEpochCounter;
        if (!_prefetchQueue.Contains(media)) _prefetchQueue.Add(media);
        if (_prefetchTask is null && !_disposed)
            _prefetchTask = Task.Run(RunPrefetchAsync);
    }

    /// <summary>
    /// Drops all prefetch state, epoch included, so a later read starts a new epoch; a stop is
    /// logged only if the run was queued and had started.
    /// </summary>
    private void ForgetPrefetchLocked(RelayDiskCache.Descriptor media, string reason)
    {
        var had = _prefetchQueue.Contains(media) && _prefetchStarted.Contains(media);
        _prefetchQueue.Remove(media);
        _prefetchCursor.Remove(media);
        _prefetchFinished.Remove(media);
        _prefetchStarted.Remove(media);
        _prefetchEpoch.Remove(media);
        if (had)
            Log.LocalVideo.Notice($"relay_prefetch_stop reason={reason} video={media.Key.VideoId} itag={media.Key.Itag}");
    }

    /// <summary>
    /// Called without _gate held, because the cache is asked for its current descriptor first.
    /// Prefetch restarts only if some entry uses that descriptor, it finished with mismatch or
    /// write_fail, and it has a cursor. Passing cursor - 1 keeps the cursor unchanged, for example
    /// cursor 7 gives index 6 and NotePlaybackLocked sets 7 again.
    /// </summary>
    private void ResumePrefetchIfCurrent(RelayDiskCache.Key key)
    {
        if (_cache?.CurrentDescriptor(key) is not { } current) return;
        lock (_gate)
        {
            if (!_entries.Values.Any(entry => entry.Cache == current) ||
                !_prefetchFinished.TryGetValue(current, out var reason) ||
                (reason != "mismatch" && reason != "write_fail") ||
                !_prefetchCursor.TryGetValue(current, out var cursor)) return;
            _prefetchFinished.Remove(current);
            _prefetchStarted.Remove(current);
            NotePlaybackLocked(current, cursor - 1);
        }
    }

    /// <summary>
    /// Leaves the cursor, epoch and finished state alone, so the next foreground read queues the
    /// descriptor again; a stop is logged only for a started run.
    /// </summary>
    private void PausePrefetchLocked(RelayDiskCache.Descriptor media, string reason)
    {
        _prefetchQueue.Remove(media);
        if (!_prefetchStarted.Remove(media)) return;
        Log.LocalVideo.Notice($"relay_prefetch_stop reason={reason} video={media.Key.VideoId} itag={media.Key.Itag}");
    }

    /// <summary>
    /// The reason blocks requeueing until something clears it; completing without ever starting is
    /// the one case not logged.
    /// </summary>
    private void FinishPrefetchLocked(RelayDiskCache.Descriptor media, string reason)
    {
        _prefetchQueue.Remove(media);
        _prefetchFinished[media] = reason;
        if (!_prefetchStarted.Contains(media) && reason == "complete") return;
        Log.LocalVideo.Notice($"relay_prefetch_stop reason={reason} video={media.Key.VideoId} itag={media.Key.Itag}");
    }

    /// <summary>
    /// Any held slot, any queued waiter, or any foreground read in progress counts as busy for
    /// prefetch.
    /// </summary>
    private bool ForegroundBusyLocked() =>
        _activeUpstream > 0 || _upstreamWaiters.Count > 0 || Volatile.Read(in _foregroundDemand) > 0;

    /// <summary>
    /// Works on the queue head: picks a token, skips while foreground is busy, asks the cache which
    /// chunk to fetch, loads and writes it, rotates the queue, then sleeps to hold the configured
    /// rate. Failure counts are local to each run of the loop.
    /// </summary>
    private async Task RunPrefetchAsync()
    {
        var cleared = false;
        // failures counts failed disk writes per descriptor within one epoch; tokenFailures counts
        // consecutive load errors per token and is reset by a success.
        Dictionary<RelayDiskCache.Descriptor, (ulong Epoch, int Count)> failures = [];
        Dictionary<string, int> tokenFailures = new(StringComparer.Ordinal);
        var ct = _prefetchCts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var cache = _cache; if (cache is null) return;
                RelayDiskCache.Descriptor media;
                long cursor;
                ulong epoch;
                string token;
                bool busy;
                lock (_gate)
                {
                    // The task field is cleared under the same lock as the empty check, so a
                    // NotePlaybackLocked call right after starts a new loop; cleared stops finally
                    // from nulling that newer task.
                    if (_prefetchQueue.Count == 0) { _prefetchTask = null; cleared = true; return; }
                    media = _prefetchQueue[0];
                    epoch = _prefetchEpoch.GetValueOrDefault(media);
                    // Ordinal sorting makes the first token with fewer than PrefetchMaxFailures
                    // errors the one used each round; when every token has reached that count the
                    // media finishes as errors.
                    var tokens = _entries
                        .Where(kv => kv.Value.Cache == media)
                        .Select(kv => kv.Key)
                        .OrderBy(k => k, StringComparer.Ordinal)
                        .ToList();
                    if (tokens.Count == 0) { ForgetPrefetchLocked(media, "unregistered"); continue; }
                    if (tokens.FirstOrDefault(t => tokenFailures.GetValueOrDefault(t) < AppConfig.Relay.PrefetchMaxFailures) is not { } next)
                    {
                        FinishPrefetchLocked(media, "errors");
                        continue;
                    }
                    token = next;
                    cursor = _prefetchCursor.GetValueOrDefault(media);
                    busy = ForegroundBusyLocked();
                }
                if (busy)
                {
                    await Task.Delay(TimeSpan.FromSeconds(AppConfig.Relay.PrefetchIdleWaitSeconds), ct).ConfigureAwait(false);
                    continue;
                }
                // The decision may read the disk, so it runs outside _gate, and the queue head,
                // epoch and busy state are checked again afterwards.
                var decision = await Task.Run(() => cache.PrefetchDecisionFor(media, cursor), CancellationToken.None)
                    .ConfigureAwait(false);
                long index;
                lock (_gate)
                {
                    // If anything changed during the decision, the round is dropped at once and
                    // the loop starts over.
                    if (_prefetchQueue.Count == 0 || _prefetchQueue[0] != media ||
                        _prefetchEpoch.GetValueOrDefault(media) != epoch || ForegroundBusyLocked())
                        continue;
                    switch (decision.Kind)
                    {
                        case RelayDiskCache.PrefetchKind.Fetch:
                            index = decision.Index;
                            break;
                        case RelayDiskCache.PrefetchKind.Complete:
                            FinishPrefetchLocked(media, "complete"); continue;
                        case RelayDiskCache.PrefetchKind.DiskLow:
                            PausePrefetchLocked(media, "disk_low"); continue;
                        case RelayDiskCache.PrefetchKind.OverLimit:
                            PausePrefetchLocked(media, "over_limit"); continue;
                        case RelayDiskCache.PrefetchKind.Mismatch:
                            FinishPrefetchLocked(media, "mismatch"); continue;
                        case RelayDiskCache.PrefetchKind.Cleared:
                            FinishPrefetchLocked(media, "cleared"); continue;
                        // An unknown decision kind just leaves the queue, with no finished mark,
                        // so a later foreground read can queue it again.
                        default: _prefetchQueue.Remove(media); continue;
                    }
                    if (_prefetchStarted.Add(media))
                        Log.LocalVideo.Notice($"relay_prefetch_start video={media.Key.VideoId} itag={media.Key.Itag} start_chunk={index}");
                }
                var began = Stopwatch.GetTimestamp();
                var fetched = 0;
                try
                {
                    // Prefetch loads skip the memory store and can throw PrefetchYieldException;
                    // that case restarts the loop at once, with no rotation or pacing delay.
                    var data = await LoadChunkAsync(token, index, prefetch: true, ct).ConfigureAwait(false);
                    fetched = data.Length;
                    var written = await Task.Run(() => cache.Write(media, index, data), CancellationToken.None)
                        .ConfigureAwait(false);
                    lock (_gate)
                    {
                        // A changed epoch means the descriptor was forgotten while fetching, so
                        // the outcome is not counted.
                        if (_prefetchEpoch.GetValueOrDefault(media) != epoch) continue;
                        tokenFailures[token] = 0;
                        if (written) failures[media] = (epoch, 0);
                        else
                        {
                            // Example: three unsuccessful writes in a row within one epoch give
                            // counts 1, 2, 3, and the third ends prefetch with write_fail, which
                            // ResumePrefetchIfCurrent may reopen later.
                            var failed = failures.TryGetValue(media, out var prior) && prior.Epoch == epoch ? prior.Count + 1 : 1;
                            failures[media] = (epoch, failed);
                            if (failed >= 3) { if (_prefetchQueue.Contains(media)) FinishPrefetchLocked(media, "write_fail"); continue; }
                        }
                    }
                }
                catch (PrefetchYieldException) { continue; }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    lock (_gate)
                    {
                        // Errors count against the token only while it is still registered and the
                        // epoch is unchanged; cancellations not caused by the loop's own token are
                        // not counted.
                        if (_entries.ContainsKey(token) && ex is not OperationCanceledException &&
                            _prefetchEpoch.GetValueOrDefault(media) == epoch)
                            tokenFailures[token] = tokenFailures.GetValueOrDefault(token) + 1;
                    }
                }
                lock (_gate)
                {
                    // Moving the head to the back lets several queued media take turns one chunk
                    // at a time.
                    if (_prefetchQueue.Count > 1 && _prefetchQueue[0] == media)
                    {
                        _prefetchQueue.RemoveAt(0);
                        _prefetchQueue.Add(media);
                    }
                }
                // Example: 1,048,576 bytes at 524,288 bytes per second gives a 2-second budget, so
                // a 0.5-second fetch is followed by 1.5 seconds of delay. A failed attempt is
                // paced as a full chunk.
                var waitDuration = TimeSpan.FromSeconds((fetched > 0 ? fetched : ChunkSize) / _prefetchBytesPerSecond) -
                    Stopwatch.GetElapsedTime(began);
                if (waitDuration > TimeSpan.Zero) await Task.Delay(waitDuration, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (LogThrottle.Gate("relay_prefetch_fail_unexpected", 20) is { } count)
                Log.LocalVideo.Error($"relay_cache_fail stage=prefetch {LogErrorFields.Fields(ex)} occurrences={count}");
        }
        finally
        {
            // Skipped when the empty-queue exit already cleared the field, because a newer loop
            // may own it by now.
            if (!cleared) { lock (_gate) _prefetchTask = null; }
        }
    }

    /// <summary>
    /// A prefetch fetch yields only if its chunk is still prefetch-owned and foreground is busy,
    /// and the ownership check removes the chunk from the set. Otherwise a free slot is taken at
    /// once, or the caller queues. Cancellation removes a still-queued node and cancels its task.
    /// The continuation disposes the registration, and Unwrap returns the wait's own outcome.
    /// </summary>
    private Task AcquireUpstreamSlotAsync(CancellationToken ct, ChunkKey? yieldingFor = null)
    {
        LinkedListNode<UpstreamWaiter> node;
        UpstreamWaiter waiter;
        lock (_gate)
        {
            if (yieldingFor is { } chunk && _prefetchOwnedChunks.Remove(chunk) && ForegroundBusyLocked())
                throw new PrefetchYieldException();
            if (_activeUpstream < MaxUpstreamTransfers)
            {
                _activeUpstream++;
                return Task.CompletedTask;
            }

            waiter = new UpstreamWaiter();
            node = _upstreamWaiters.AddLast(waiter);
        }

        var registration = ct.Register(() =>
        {
            lock (_gate)
            {
                if (node.List is not null)
                {
                    _upstreamWaiters.Remove(node);
                }
            }

            waiter.Tcs.TrySetCanceled(ct);
        });
        return waiter.Tcs.Task.ContinueWith(
            t =>
            {
                registration.Dispose();
                return t;
            },
            TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Hands the slot directly to the first waiter whose task accepts a result; a waiter already
    /// cancelled refuses it and the next is tried. Only when nobody takes it is the count lowered.
    /// </summary>
    private void ReleaseUpstreamSlot()
    {
        lock (_gate)
        {
            while (_upstreamWaiters.First is { } node)
            {
                _upstreamWaiters.RemoveFirst();
                if (node.Value.Tcs.TrySetResult())
                {
                    return;
                }
            }

            _activeUpstream--;
        }
    }

    /// <summary>
    /// Waits for any running refresh, then snapshots the URL and its generation. It sends the range
    /// request through the redirect checks. A 403 or 410 refreshes the URL once and retries; a
    /// second one fails. Success needs status 206, an exact Content-Range with a total equal to any
    /// recorded length, and a body of exactly end - start + 1 bytes.
    /// </summary>
    private async Task<(byte[] Data, long? ContentLength)> FetchRangeAsync(
        string token, long start, long end, bool afterRefresh, bool forPrefetch, CancellationToken ct)
    {
        SharedWork<bool>? pendingRefresh;
        lock (_gate)
        {
            if (!_entries.TryGetValue(token, out var refreshing))
                throw new RelayException(RelayErrorKind.UnknownToken);
            pendingRefresh = refreshing.RefreshWork is { } running && running.TryJoin() ? running : null;
        }
        if (pendingRefresh is not null)
            await pendingRefresh.ValueAsync(ct).ConfigureAwait(false);
        RemoteMedia media;
        int generation;
        lock (_gate)
        {
            if (!_entries.TryGetValue(token, out var entry))
                throw new RelayException(RelayErrorKind.UnknownToken);
            media = entry.Media;
            generation = entry.UrlGeneration;
        }
        // The host is checked before any network call, including after a refresh has replaced the
        // URL.
        if (!RemoteMediaRules.IsAllowed(media.Url, media.AllowedHosts))
        {
            LogUpstreamFail("host_not_allowed", 0, token);
            throw new RelayException(RelayErrorKind.HostNotAllowed);
        }
        ct.ThrowIfCancellationRequested();

        using var transfer = CancellationTokenSource.CreateLinkedTokenSource(ct);
        transfer.CancelAfter(GlobalTransferTimeout);
        HttpResponseMessage response;
        try
        {
            response = await SendFollowingRedirectsAsync(media, start, end, token, transfer.Token)
                .ConfigureAwait(false);
        }
        catch (RelayException)
        {
            throw;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            var timeout = new TimeoutException("upstream transfer timeout");
            LogNetworkFail(token, timeout, ct);
            throw timeout;
        }
        catch (Exception ex)
        {
            LogNetworkFail(token, ex, ct);
            throw;
        }
        var status = (int)response.StatusCode;
        // The generation captured above is passed on, so if another caller already refreshed the
        // URL, RefreshUrlAsync returns without a second refresh and the retry uses the new URL.
        if (status is 403 or 410)
        {
            response.Dispose();
            if (afterRefresh)
            {
                LogUpstreamFail($"http_{status}", status, token);
                throw new RelayException(RelayErrorKind.UpstreamStatus, status);
            }
            await RefreshUrlAsync(token, status, generation, ct).ConfigureAwait(false);
            return await FetchRangeAsync(token, start, end, afterRefresh: true, forPrefetch, ct).ConfigureAwait(false);
        }
        using (response)
        {
            // A 200 means the server ignored the Range header, so the body is not read; this
            // includes a disallowed redirect, which arrives as its 3xx status.
            if (status != 206)
            {
                LogUpstreamFail(status == 200 ? "range_ignored" : $"http_{status}", status, token);
                throw new RelayException(RelayErrorKind.UpstreamStatus, status);
            }
            var range = ParseContentRange(response.Content.Headers.TryGetValues("Content-Range", out var values)
                ? values.FirstOrDefault() : null);
            // The server must return exactly the requested bytes; a narrower or shifted range is
            // rejected rather than copied.
            if (range is not { } contentRange || contentRange.Start != start || contentRange.End != end)
            {
                LogUpstreamFail("range_mismatch", status, token);
                throw new RelayException(RelayErrorKind.RangeMismatch);
            }
            long? known;
            lock (_gate) known = _entries.TryGetValue(token, out var entry) ? entry.TotalLength : null;
            // An unknown total ("*") or one that differs from the recorded length is treated as
            // the file having changed.
            if (contentRange.Total is not { } total || (known is { } recorded && recorded != total))
            {
                LogUpstreamFail("total_changed", status, token);
                throw new RelayException(RelayErrorKind.RangeMismatch);
            }

            // The checked cast throws OverflowException if the requested range does not fit an
            // int-sized array; the probe asks for exactly 1 byte.
            var expected = checked((int)(end - start + 1));
            var data = new byte[expected];
            var read = 0;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(transfer.Token).ConfigureAwait(false);
                while (read < expected)
                {
                    var count = await ReadWithIdleTimeoutAsync(stream, data.AsMemory(read), transfer.Token)
                        .ConfigureAwait(false);
                    if (count == 0) break;
                    read += count;
                }
                // A conforming server should end here. One-byte probe avoids copying an oversized body.
                if (read == expected &&
                    await ReadWithIdleTimeoutAsync(stream, new byte[1], transfer.Token).ConfigureAwait(false) > 0)
                    read = expected + 1;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                AddUpstreamBytes(read, forPrefetch);
                var timeout = new TimeoutException("upstream transfer timeout");
                LogNetworkFail(token, timeout, ct);
                throw timeout;
            }
            catch (Exception ex) when (ex is not RelayException)
            {
                AddUpstreamBytes(read, forPrefetch);
                LogNetworkFail(token, ex, ct);
                throw;
            }
            AddUpstreamBytes(read, forPrefetch);
            if (read != expected)
            {
                LogUpstreamFail("short_read", status, token);
                throw new RelayException(RelayErrorKind.ShortRead);
            }
            return (data, total);
        }
    }

    /// <summary>
    /// Each read gets a fresh idle timer, linked to the caller's token. Only the idle timer firing
    /// becomes TimeoutException here; cancellation of the caller's token, including the transfer
    /// timeout, passes through as OperationCanceledException.
    /// </summary>
    private static async Task<int> ReadWithIdleTimeoutAsync(
        Stream body, Memory<byte> buffer, CancellationToken ct)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(TransferIdleTimeout);
        try { return await body.ReadAsync(buffer, idle.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("upstream read idle timeout");
        }
    }

    /// <summary>
    /// Follows redirects by hand so every hop is checked against the allowed hosts and
    /// private-address rules, and picks the client for that hop. Each request repeats the Range and
    /// no-cache headers and returns once headers arrive, leaving the body to be streamed by the
    /// caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendFollowingRedirectsAsync(
        RemoteMedia media, long start, long end, string token, CancellationToken ct)
    {
        var current = media.Url;
        for (var hop = 0; ; hop++)
        {
            // A null result means the URL is not allowed at all; otherwise the value selects which
            // client sends the request.
            if (RemoteMediaRules.AllowsPrivate(current, media.AllowedHosts) is not { } currentPrivate)
            {
                LogUpstreamFail("host_not_allowed", 0, token);
                throw new RelayException(RelayErrorKind.HostNotAllowed);
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            request.Headers.TryAddWithoutValidation("Range", $"bytes={start}-{end}");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            HttpResponseMessage response;
            using (var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                headerTimeout.CancelAfter(TransferHeaderTimeout);
                try
                {
                    response = await _network.Client(currentPrivate).SendAsync(
                            request, HttpCompletionOption.ResponseHeadersRead, headerTimeout.Token)
                        .ConfigureAwait(false);
                }
                catch (HttpRequestException ex) when (FindDestinationFailure(ex) is not null)
                {
                    LogUpstreamFail("host_not_allowed", 0, token);
                    throw new RelayException(RelayErrorKind.HostNotAllowed, 0, ex);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException("upstream header timeout");
                }
            }
            var status = (int)response.StatusCode;
            // A redirect status without a Location header is returned as it is, and
            // FetchRangeAsync then rejects it by status.
            if (status is not (301 or 302 or 303 or 307 or 308) || response.Headers.Location is not { } location)
                return response;
            // A relative Location is resolved against the URL that produced it.
            var next = location.IsAbsoluteUri ? location : new Uri(current, location);
            if (!RemoteMediaRules.IsAllowed(next, media.AllowedHosts))
            {
                if (LogThrottle.Gate("relay_upstream_fail", 20) is { } redirectBlocked)
                    Log.LocalVideo.Error($"relay_upstream_fail reason=redirect_blocked status={status} token=- occurrences={redirectBlocked}");
                // A disallowed target is not followed; the 3xx response is returned and later
                // rejected as a non-206 status.
                return response;
            }
            response.Dispose();
            if (hop + 1 >= MaxUpstreamRedirects) throw new IOException("too many redirects");
            current = next;
        }
    }

    /// <summary>
    /// Walks InnerException links and returns the first DestinationNotAllowedException, or null if
    /// there is none.
    /// </summary>
    internal static DestinationNotAllowedException? FindDestinationFailure(Exception? ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is DestinationNotAllowedException destination) return destination;
        }
        return null;
    }

    /// <summary>
    /// Returns without work if the URL generation moved on since the failing request. Otherwise it
    /// joins a running refresh or creates one, which needs a refresh callback and a known identity.
    /// The shared work calls the callback and applies the result. Only the caller that created the
    /// work logs it, and cancellations are rethrown unlogged.
    /// </summary>
    private async Task RefreshUrlAsync(string token, int status, int usedGeneration, CancellationToken ct)
    {
        Func<CancellationToken, Task<RemoteMediaRefresh>>? refresh;
        MediaIdentity oldIdentity;
        var created = false;
        SharedWork<bool> work;
        lock (_gate)
        {
            if (!_entries.TryGetValue(token, out var entry))
                throw new RelayException(RelayErrorKind.UnknownToken);
            if (entry.UrlGeneration != usedGeneration)
                return;
            if (entry.RefreshWork is { } existing && existing.TryJoin())
            {
                work = existing;
            }
            else
            {
                refresh = entry.Media.Refresh;
                if (refresh is null || entry.Media.Identity is not { } previous)
                {
                    LogUpstreamFail("refresh_unavailable", status, token);
                    throw new RelayException(RelayErrorKind.RefreshUnavailable);
                }
                oldIdentity = previous;
                work = new SharedWork<bool>(async wct =>
                {
                    var refreshed = await refresh(wct).ConfigureAwait(false);
                    // The result is not applied if the shared work was cancelled while the
                    // callback ran.
                    wct.ThrowIfCancellationRequested();
                    ApplyRefresh(token, refreshed, oldIdentity, usedGeneration);
                    return true;
                });
                entry.RefreshWork = work;
                created = true;
            }
        }
        try
        {
            await work.ValueAsync(ct).ConfigureAwait(false);
            lock (_gate)
            {
                if (_entries.TryGetValue(token, out var completed) &&
                    ReferenceEquals(completed.RefreshWork, work)) completed.RefreshWork = null;
            }
            if (created)
                Log.LocalVideo.Notice($"relay_refresh result=ok status={status} token={Log.Hash(token)}");
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                // The same clearing rule as the other shared work: keep it while only this
                // caller's wait was cancelled.
                if (_entries.TryGetValue(token, out var completed) &&
                    ReferenceEquals(completed.RefreshWork, work) &&
                    (work.IsAbandoned || ex is not OperationCanceledException)) completed.RefreshWork = null;
            }
            if (ex is OperationCanceledException) throw;
            if (created)
            {
                var result = ex is RelayException { Kind: RelayErrorKind.IdentityChanged } ? "identity_changed" : "fail";
                Log.LocalVideo.Error($"relay_refresh result={result} status={status} token={Log.Hash(token)} {LogErrorFields.Fields(ex)}");
            }
            throw;
        }
    }

    /// <summary>
    /// Runs under _gate and ignores results for an entry that was replaced or already refreshed.
    /// The new identity must describe the same file, including any known length. Allowed hosts
    /// default to the old list, and the new URL must pass them. Bumping UrlGeneration makes
    /// requests that used the old URL skip a second refresh.
    /// </summary>
    private void ApplyRefresh(
        string token, RemoteMediaRefresh refreshed, MediaIdentity oldIdentity, int expectedGeneration)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(token, out var entry) || entry.UrlGeneration != expectedGeneration)
                return;
            if (refreshed.Identity is not { } newIdentity ||
                !IsSameFile(oldIdentity, newIdentity, entry.TotalLength))
                throw new RelayException(RelayErrorKind.IdentityChanged);
            var hosts = refreshed.AllowedHosts ?? entry.Media.AllowedHosts;
            if (!RemoteMediaRules.IsAllowed(refreshed.Url, hosts))
                throw new RelayException(RelayErrorKind.HostNotAllowed);
            entry.Media = entry.Media with { Url = refreshed.Url, AllowedHosts = hosts };
            entry.UrlGeneration++;
        }
    }

    /// <summary>
    /// An existing key is only moved to most recent, and its stored bytes stay as they are.
    /// Example: at 31.5 MiB, adding a 1 MiB chunk gives 32.5 MiB, so the oldest chunks are evicted
    /// until the total is at most 32 MiB.
    /// </summary>
    private void Store(ChunkKey key, byte[] data)
    {
        if (_memory.ContainsKey(key))
        {
            Touch(key);
            return;
        }
        _memory[key] = data;
        _memoryOrder.Add(key);
        _memoryBytes += data.Length;
        while (_memoryBytes > MaxMemoryBytes && _memoryOrder.Count > 0)
        {
            var evict = _memoryOrder[0];
            _memoryOrder.RemoveAt(0);
            if (_memory.Remove(evict, out var removed))
            {
                _memoryBytes -= removed.Length;
            }
        }
    }

    /// <summary>
    /// A linear search of _memoryOrder; a key that is not present is ignored.
    /// </summary>
    private void Touch(ChunkKey key)
    {
        var idx = _memoryOrder.IndexOf(key);
        if (idx < 0) return;
        _memoryOrder.RemoveAt(idx);
        _memoryOrder.Add(key);
    }

    /// <summary>
    /// Tokens are logged only as Log.Hash values, under a throttle key shared with network failures
    /// and blocked redirects.
    /// </summary>
    private static void LogUpstreamFail(string reason, int status, string token)
    {
        if (LogThrottle.Gate("relay_upstream_fail", 20) is { } count)
        {
            Log.LocalVideo.Error($"relay_upstream_fail reason={reason} status={status} token={Log.Hash(token)} occurrences={count}");
        }
    }

    private static void LogNetworkFail(string token, Exception error, CancellationToken ct)
    {
        // Cancellations, and any error while the caller's token is cancelled, are not logged as
        // failures.
        if (ct.IsCancellationRequested || error is OperationCanceledException) return;
        if (LogThrottle.Gate("relay_upstream_fail", 20) is { } count)
        {
            Log.LocalVideo.Error($"relay_upstream_fail reason=network status=0 token={Log.Hash(token)} {LogErrorFields.Fields(error)} occurrences={count}");
        }
    }

    private void AddUpstreamBytes(int count, bool forPrefetch)
    {
        lock (_gate)
        {
            _statsUpstreamBytes += count;
            if (forPrefetch) _statsPrefetchBytes += count;
        }
    }

    /// <summary>
    /// The first call only starts the interval; after that, statistics are reported at most once
    /// every 10 seconds from paths that already hold _gate.
    /// </summary>
    private void ReportStatsIfNeededLocked()
    {
        var now = Stopwatch.GetTimestamp();
        if (_lastStatsTicks == 0)
        {
            _lastStatsTicks = now;
            return;
        }

        var elapsedSinceLast = Stopwatch.GetElapsedTime(_lastStatsTicks, now);
        if (elapsedSinceLast.TotalSeconds < StatsIntervalSeconds)
        {
            return;
        }

        _lastStatsTicks = now;
        EmitStatsLocked();
    }

    private void EmitStats()
    {
        lock (_gate)
        {
            EmitStatsLocked();
        }
    }

    private void EmitStatsLocked()
    {
        // Nothing is logged when no bytes moved; otherwise every counter is reset after the
        // report.
        if (_statsUpstreamBytes == 0 && _statsServedBytes == 0)
        {
            return;
        }

        Log.LocalVideo.Notice($"relay_stats upstream_b={_statsUpstreamBytes} served_b={_statsServedBytes} prefetch_b={_statsPrefetchBytes} hits={_statsHits} disk_hits={_statsDiskHits} misses={_statsMisses}");
        _statsUpstreamBytes = 0;
        _statsServedBytes = 0;
        _statsPrefetchBytes = 0;
        _statsHits = 0;
        _statsDiskHits = 0;
        _statsMisses = 0;
    }

    /// <summary>
    /// Examples: 0 and negative values give null, 1 gives 1, and anything above 1 TiB gives null.
    /// </summary>
    public static long? ValidLength(long length) =>
        length is >= 1 and <= MaxMediaLength ? length : null;

    /// <summary>
    /// Same itag, both identity lengths present and equal, equal to the known length if there is
    /// one, and Last-Modified values equal or both absent. An identity without a length never
    /// matches.
    /// </summary>
    public static bool IsSameFile(MediaIdentity old, MediaIdentity @new, long? knownLength) =>
        old.Itag == @new.Itag && old.ContentLength is { } a &&
        @new.ContentLength is { } b && a == b && (knownLength is not { } length || length == b) &&
        (old.LastModified is null && @new.LastModified is null ||
         string.Equals(old.LastModified, @new.LastModified, StringComparison.Ordinal));

    public static (long Start, long End, long? Total)? ParseContentRange(string? value)
    {
        if (value is null) return null;
        var trimmed = value.Trim();
        var slash = trimmed.LastIndexOf('/');
        if (!trimmed.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase) || slash < 0) return null;
        var range = trimmed[6..slash].Split('-', 2);
        if (range.Length != 2 || !long.TryParse(range[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var start) ||
            !long.TryParse(range[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var end) || start > end)
            return null;
        var totalText = trimmed[(slash + 1)..];
        if (totalText == "*") return (start, end, null);
        return long.TryParse(totalText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var total)
            ? (start, end, total)
            : (start, end, (long?)null);
    }

    /// <summary>
    /// Marks disposal under _gate, so a second call does nothing. Cancelling prefetch first stops
    /// the loop from working while entries go away. Each token is then unregistered, statistics are
    /// flushed, and the network is disposed only if this instance created it.
    /// </summary>
    public void Dispose()
    {
        List<string> tokens;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            tokens = _entries.Keys.ToList();
        }
        _prefetchCts.Cancel();
        foreach (var token in tokens)
        {
            Unregister(token);
        }
        EmitStats();
        if (_ownsNetwork)
        {
            _network.Dispose();
        }
    }

    private sealed class UpstreamWaiter
    {
        /// <summary>
        /// ReleaseUpstreamSlot completes this inside _gate; running continuations asynchronously
        /// keeps the woken fetch from running inline while the lock is held.
        /// </summary>
        public readonly TaskCompletionSource Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Thrown when a prefetch fetch gives up its slot to foreground demand; RunPrefetchAsync and
    /// ChunkAsync catch it and move on.
    /// </summary>
    private sealed class PrefetchYieldException : Exception { }

    /// <summary>
    /// Value equality on token and index, used as the key for _inflight, _memory and prefetch
    /// ownership.
    /// </summary>
    private readonly record struct ChunkKey(string Token, long Index);

    private sealed class Entry
    {
        // Mutable fields are guarded by the relay gate.
        public RemoteMedia Media;
        /// <summary>
        /// Null until a valid length is reported at Register or found by the probe; once set, a
        /// different value is treated as a mismatch.
        /// </summary>
        public long? TotalLength;
        /// <summary>
        /// Shared URL refresh and shared length probe; each is cleared when finished, unless only
        /// one caller's wait was cancelled.
        /// </summary>
        public SharedWork<bool>? RefreshWork;
        public SharedWork<long>? LengthWork;
        /// <summary>
        /// Raised by each applied refresh, so requests that used an older URL can tell it was
        /// already replaced.
        /// </summary>
        public int UrlGeneration;
        public RelayDiskCache.Descriptor? Cache;
        public RelayDiskCache.Registration? CacheRegistration;
        /// <summary>
        /// Snapshot of the cache-enabled check taken at Register.
        /// </summary>
        public bool CacheEligible;
        /// <summary>
        /// Running install task that TotalLengthAsync callers wait on; cleared by whoever finishes
        /// awaiting it while it is still current.
        /// </summary>
        public Task? CacheInstall;

        public Entry(RemoteMedia media, long? totalLength)
        {
            Media = media;
            TotalLength = totalLength;
        }
    }
}
