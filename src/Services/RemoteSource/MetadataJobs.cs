namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// Coalescing + per-folder-limited metadata jobs. Concurrent requests for the same
/// id share one run. Queued work (folder limiter / global gate) can be cancelled
/// by the caller's token before it starts; once started, the work runs off-thread
/// with no cancellation token.
/// </summary>
internal sealed class MetadataJobs
{
    /// <summary>
    /// Separate per-folder limiters for thumbnails and durations, so one kind of job never takes
    /// slots from the other within a folder.
    /// </summary>
    private readonly FolderGates _thumbnailGates;
    private readonly FolderGates _durationGates;
    private readonly JobCoalescer<string> _thumbnails =
        new(true, 2000, v => v is not null);
    private readonly JobCoalescer<double?> _durations =
        new(true, 2000, v => v.HasValue);
    private readonly ConcurrencyGate _thumbnailGlobal = new(AppConfig.ReceiverApi.LocalMetadataGlobalConcurrency);
    private readonly ConcurrencyGate _durationGlobal = new(AppConfig.ReceiverApi.LocalMetadataGlobalConcurrency);

    public MetadataJobs(int limit)
    {
        _thumbnailGates = new FolderGates(limit);
        _durationGates = new FolderGates(limit);
    }

    public Task<string?> ThumbnailAsync(
        string id, string volume,
        Func<CancellationToken, Task<string?>> make, CancellationToken ct)
        => _thumbnails.ValueAsync(id, Gated(make, volume, _thumbnailGates, _thumbnailGlobal), ct);

    public Task<double?> DurationAsync(
        string id, string volume,
        Func<CancellationToken, Task<double?>> load, CancellationToken ct)
        => _durations.ValueAsync(id, Gated(load, volume, _durationGates, _durationGlobal), ct);

    /// <summary>Discards the coalesced thumbnail entry for the given id.</summary>
    public void ForgetThumbnail(string id) => _thumbnails.Forget(id);

    /// <summary>
    /// Wraps the work so it waits for its folder slot first, then a global slot; both are released
    /// in reverse order even when acquiring or the work throws.
    /// </summary>
    private static Func<CancellationToken, Action, Task<T>> Gated<T>(
        Func<CancellationToken, Task<T>> work, string volume,
        FolderGates gates, ConcurrencyGate global) => async (ct, markStarted) =>
    {
        var gate = gates.Gate(volume);
        await gate.AcquireAsync(ct).ConfigureAwait(false);
        try
        {
            await global.AcquireAsync(ct).ConfigureAwait(false);
            try
            {
                // Signals the coalescer that the run has begun; cancellation is honoured only up
                // to here.
                markStarted();
                // A token cancelled while waiting for the global gate still stops the work here,
                // after markStarted, before it is queued.
                ct.ThrowIfCancellationRequested();
                // Runs off-thread with no token, so a caller who cancels later does not abort a
                // run other callers share.
                return await Task.Run(() => work(CancellationToken.None))
                    .ConfigureAwait(false);
            }
            finally { global.Release(); }
        }
        finally { gate.Release(); }
    };
}
