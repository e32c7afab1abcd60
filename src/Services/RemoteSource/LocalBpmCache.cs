using StreamMixDisplay.Services.Bpm;
using StreamMixDisplay.Utilities;

#nullable enable

namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>Result of <see cref="LocalBpmCache.QueueAsync"/> (same-device path).</summary>
internal readonly record struct BpmOutcome(bool IsDone, int? Bpm)
{
    /// <summary>
    /// Not done: the caller's window closed, the analysis was abandoned, or it ended without an
    /// answer; asking again may still produce one.
    /// </summary>
    public static BpmOutcome Pending => new(false, null);
    /// <summary>
    /// A null bpm here is a settled answer (no tempo found, or the file changed), memoized or
    /// final, and is not retried.
    /// </summary>
    public static BpmOutcome Done(int? bpm) => new(true, bpm);
}

/// <summary>
/// Server-side memo for local (same-device) BPM analysis: keyed by reveal id, LRU-capped,
/// non-persistent (a restart re-analyzes).
///
/// Local analysis is decoder-seek CPU work, so the in-flight cap is 1: a new distinct file waits
/// instead of stacking seek scans. Pending work is latest-wins, and the result lands in memory
/// before waiters resume. The CPU work runs on the shared background lane
/// (<see cref="LocalBpmDetectionService.RunBelowNormal{T}"/>), not a dedicated background thread.
/// </summary>
internal sealed class LocalBpmCache
{
    private readonly object _lock = new();
    private readonly LocalBpmDetectionService _service = new();

    /// <summary>
    /// Memoized answers, null included, capped at 2000 by least-recent use through _resultsOrder.
    /// </summary>
    private readonly Dictionary<string, int?> _results = new(StringComparer.Ordinal);
    private readonly List<string> _resultsOrder = [];

    /// <summary>
    /// The back of the list runs next, so the newest request is served first.
    /// </summary>
    private readonly List<string> _queue = [];
    private readonly Dictionary<string, string> _paths = new(StringComparer.Ordinal);
    // Per-file continuations, keyed per call so only the caller whose timer fires is removed on
    // timeout/cancel.
    private readonly Dictionary<string, Dictionary<Guid, TaskCompletionSource<BpmOutcome>>> _waiters = new(StringComparer.Ordinal);

    // Serial attached at StartIfNeeded and verified at Finish, so a stale body's result is ignored.
    private readonly Dictionary<string, int> _attempts = new(StringComparer.Ordinal);
    /// <summary>
    /// Serials cancelled by the watchdog whose bodies have not yet reached Finish.
    /// </summary>
    private readonly HashSet<int> _abandonedSerials = [];
    // Remembered path and version guard per id, LRU-capped.
    private readonly Dictionary<string, (string Path, ServingVersionGuard Guardian)> _seen =
        new(StringComparer.Ordinal);
    private readonly List<string> _seenOrder = [];

    private string? _runningId;
    /// <summary>
    /// Bumped on every start and on every abandon, so a body whose serial no longer matches is
    /// known to be superseded.
    /// </summary>
    private int _runningSerial;
    private CancellationTokenSource? _runningCts;
    // Abandoned bodies still awaiting their decoder exit.
    private int _abandonedInFlight;
    // A timeout's abandon that found an abandoned body still in flight, taken over by that body's
    // Finish; the latest wins.
    private (string Id, int Serial)? _pendingAbandon;

    /// <summary>Memoized local result now, or queue the file and wait up to <paramref name="seconds"/>.</summary>
    public Task<BpmOutcome> QueueAsync(LocalVideoEntry entry, double seconds,
        CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Record prefetchable before the memo answers: a distinct-reveal hit must not
            // leave the earlier file unremembered.
            Remember(entry);
            // A memo hit returns before the attempt and queue checks, so a stored answer never
            // starts new work.
            if (_results.TryGetValue(entry.Id, out int? memo))
                return Task.FromResult(BpmOutcome.Done(memo));
            // An id that is already running is not queued again; the caller simply joins its
            // waiters.
            if (!_attempts.ContainsKey(entry.Id))
                Enqueue(entry.Id, entry.FilePath);
        }
        return WaitAsync(entry.Id, seconds, ct);
    }

    /// <summary>Memo now; null when neither memoized, running nor queued. Attachment - waiter
    /// plus queue re-touch - stays atomic under the lock.</summary>
    public Task<BpmOutcome>? ExistingAsync(string id, double seconds, CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (_results.TryGetValue(id, out int? memo))
                return Task.FromResult(BpmOutcome.Done(memo));
            if (!_attempts.ContainsKey(id))
            {
                // Not memoized, not running, not queued: there is nothing to join, so the caller
                // gets null and decides whether to requeue.
                if (!_queue.Contains(id))
                    return null;
                // Moving to the back makes the re-asked id the next to run.
                _queue.Remove(id);
                _queue.Add(id);
                StartIfNeeded();
            }
        }
        return WaitAsync(id, seconds, ct);
    }

    /// <summary>Remembered path and version guard for an id, or null when none is remembered.</summary>
    public (string Path, ServingVersionGuard Guardian)? Remembered(string id)
    {
        lock (_lock)
            return _seen.TryGetValue(id, out var remembered) ? remembered : null;
    }

    /// <summary>Re-queue a file by id and path unless it is memoized or already running, then wait.</summary>
    public Task<BpmOutcome> RequeueAsync(string id, string path, double seconds,
        CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (_results.TryGetValue(id, out int? memo))
                return Task.FromResult(BpmOutcome.Done(memo));
            if (!_attempts.ContainsKey(id))
                Enqueue(id, path);
        }
        return WaitAsync(id, seconds, ct);
    }

    /// <summary>Latest wins: a queued id re-touches to the back, which runs next.</summary>
    private void Enqueue(string id, string path)
    {
        _paths[id] = path;
        _queue.Remove(id);
        _queue.Add(id);
        StartIfNeeded();
    }

    /// <summary>Remembers the entry's path and version guard; called with the lock held.</summary>
    private void Remember(LocalVideoEntry entry)
    {
        ContentVersion? v = entry.Content;
        if (v == null) return;
        _seen[entry.Id] = (entry.FilePath, new ServingVersionGuard(v));
        _seenOrder.Remove(entry.Id);
        _seenOrder.Add(entry.Id);
        // Never drop an id that is running or queued.
        while (_seenOrder.Count > AppConfig.ReceiverApi.LocalBpmRememberedIds)
        {
            // The first id that is neither running nor queued is evicted, which may not be the
            // oldest; if every id is busy the list stays over the cap.
            int evictIndex = _seenOrder.FindIndex(id =>
                !_attempts.ContainsKey(id) && !_queue.Contains(id));
            if (evictIndex < 0)
                break;
            _seen.Remove(_seenOrder[evictIndex]);
            _seenOrder.RemoveAt(evictIndex);
        }
    }

    private void StoreResult(int? bpm, string id)
    {
        _results[id] = bpm;
        _resultsOrder.Remove(id);
        _resultsOrder.Add(id);
        // With 2001 entries, the single least recently stored id is dropped.
        while (_resultsOrder.Count > AppConfig.ReceiverApi.LocalBpmResultLimit)
        {
            _results.Remove(_resultsOrder[0]);
            _resultsOrder.RemoveAt(0);
        }
    }

    private async Task<BpmOutcome> WaitAsync(string id, double seconds, CancellationToken ct)
    {
        // Asynchronous continuations keep awaiters from resuming inline while ResumeWaiters still
        // holds the lock.
        var tcs = new TaskCompletionSource<BpmOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        Guid waiterId = Guid.NewGuid();
        lock (_lock)
        {
            // Recheck close to registration so a waiter never lands on a continuation
            // list nothing will complete (analysis settles, worker goes idle).
            if (_results.TryGetValue(id, out int? memo))
                return BpmOutcome.Done(memo);
            // A caller already cancelled is not registered, so it cannot leave an entry behind.
            if (ct.IsCancellationRequested)
                return BpmOutcome.Pending;
            if (!_waiters.TryGetValue(id, out var callers))
                _waiters[id] = callers = new Dictionary<Guid, TaskCompletionSource<BpmOutcome>>();
            callers[waiterId] = tcs;
        }
        // A caller past its window leaves via ct, which detaches and completes itself.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The window is counted from registration; when it closes the result is not lost, only
        // this caller stops waiting.
        timeout.CancelAfter(TimeSpan.FromSeconds(seconds));
        try
        {
            return await tcs.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            CancelWait(id, waiterId);
            return BpmOutcome.Pending;
        }
    }

    private void CancelWait(string id, Guid waiterId)
    {
        lock (_lock)
        {
            if (!_waiters.TryGetValue(id, out var callers))
                return;
            callers.Remove(waiterId);
            if (callers.Count > 0)
                return;
            _waiters.Remove(id);
            // The last caller left a file that only waited: its queue entry never analyzes,
            // so one abandoned cue cannot hold the CPU against later arrivals, while a running
            // analysis still caches for a re-ask.
            if (_attempts.ContainsKey(id) || !_queue.Contains(id))
                return;
            // Dropping the path as well ensures StartIfNeeded never picks up an id left in the
            // queue without one.
            _queue.Remove(id);
            _paths.Remove(id);
        }
    }

    private void ResumeWaiters(string id, BpmOutcome outcome)
    {
        if (!_waiters.Remove(id, out var callers))
            return;
        foreach (TaskCompletionSource<BpmOutcome> tcs in callers.Values)
            tcs.TrySetResult(outcome);
    }

    private void StartIfNeeded()
    {
        if (_runningId != null)
            return;
        (string Id, string Path)? next = null;
        while (next == null && _queue.Count > 0)
        {
            // Pops from the back (newest); ids whose path was dropped are skipped and discarded.
            string id = _queue[^1];
            _queue.RemoveAt(_queue.Count - 1);
            if (_paths.TryGetValue(id, out string? path))
                next = (id, path);
        }
        if (next == null)
            return;
        // Committed: this analysis runs; Finish clears the running slot on its exit.
        (string nextId, string nextPath) = next.Value;
        _runningId = nextId;
        int serial = ++_runningSerial;
        // The serial recorded per id lets Finish tell this attempt apart from a later one for the
        // same file.
        _attempts[nextId] = serial;
        ServingVersionGuard? guardian = _seen.TryGetValue(nextId, out var remembered)
            ? remembered.Guardian
            : null;

        var cts = new CancellationTokenSource();
        _runningCts = cts;
        _ = LocalBpmDetectionService.RunBelowNormal<(int? Bpm, AnalysisEnd AnalysisEnd)>(() =>
        {
            // Already-changed file, same outcome as a mid-run change.
            if (guardian != null && !guardian.StillServes(nextPath))
                return (Bpm: (int?)null, AnalysisEnd.FileChanged);
            BpmDetectionResult result;
            bool transientFailure;
            (result, transientFailure) = _service.DetectClassifyingFailure(nextPath, cts.Token);
            // File changed during the read: not an answer.
            if (guardian != null && !guardian.StillServes(nextPath))
                return (Bpm: (int?)null, AnalysisEnd.FileChanged);
            // A null bpm after cancellation is a cancel, after a transient read failure a retryable
            // failure; anything else is an answer.
            return (Bpm: result.Bpm,
                    AnalysisEnd: result.Bpm == null && cts.IsCancellationRequested
                    ? AnalysisEnd.Cancelled
                    : result.Bpm == null && transientFailure ? AnalysisEnd.TransientFailure
                    : AnalysisEnd.Finished);
        }).ContinueWith(task =>
        {
            // A fault still goes through Finish so the running slot is freed and waiters are
            // released with Pending.
            if (task.IsFaulted)
            {
                Log.Bpm.Error($"local_bpm_unexpected {LogErrorFields.Fields(task.Exception?.GetBaseException())}");
                Finish(nextId, null, serial, AnalysisEnd.TransientFailure);
                return;
            }
            Finish(nextId, task.Result.Bpm, serial, task.Result.AnalysisEnd);
        }, TaskScheduler.Default);
        // Watchdog for a run the decoder never escapes: after 120 s the attempt is abandoned so
        // the stuck file stops pinning the lane.
        _ = Task.Delay(TimeSpan.FromSeconds(AppConfig.ReceiverApi.LocalBpmAnalysisTimeoutSeconds))
            .ContinueWith(_ => AbandonIfStalled(nextId, serial), TaskScheduler.Default);
    }

    private void Finish(string id, int? bpm, int serial, AnalysisEnd outcome)
    {
        lock (_lock)
        {
            // Owner check: only the attempt that still owns the id settles it.
            if (_attempts.TryGetValue(id, out int owner) && owner == serial)
            {
                _attempts.Remove(id);
                _paths.Remove(id);
                if (outcome is AnalysisEnd.Cancelled or AnalysisEnd.TransientFailure)
                {
                    // Not an answer and not remembered: the next ask retries fresh.
                    Log.Source.Notice(
                        "local_bpm_cancelled reason=" + (outcome == AnalysisEnd.Cancelled ? "cancel" : "read_fail"));
                    ResumeWaiters(id, BpmOutcome.Pending);
                }
                else if (outcome == AnalysisEnd.FileChanged)
                {
                    // The remembered file is gone or changed: forget it and answer empty.
                    Log.Source.Notice(
                        "local_bpm_cancelled reason=file_changed");
                    if (_seen.Remove(id))
                        _seenOrder.Remove(id);
                    ResumeWaiters(id, BpmOutcome.Done(null));
                }
                else
                {
                    StoreResult(bpm, id);
                    ResumeWaiters(id, BpmOutcome.Done(bpm));
                }
            }
            // Checked even when the owner check failed, because an abandoned body no longer owns
            // its id but still counts as in flight.
            if (_abandonedSerials.Remove(serial))
            {
                _abandonedInFlight--;
                // A held abandon waited for this body's exit; take it over now.
                if (_pendingAbandon is { } pending)
                {
                    _pendingAbandon = null;
                    AbandonIfStalledCore(pending.Id, pending.Serial);
                }
                // The abandoned body has exited, so a slot may have freed; start the next file.
                StartIfNeeded();
                return;
            }
            // Driver check: a superseded run's Finish changes nothing else.
            if (serial != _runningSerial)
                return;
            if (serial == _pendingAbandon?.Serial)
                _pendingAbandon = null;
            _runningId = null;
            _runningCts?.Dispose();
            _runningCts = null;
            StartIfNeeded();
        }
    }

    private void AbandonIfStalled(string id, int serial)
    {
        lock (_lock)
            AbandonIfStalledCore(id, serial);
    }

    private void AbandonIfStalledCore(string id, int serial)
    {
        // The watchdog for a run that already finished, or was already abandoned, does nothing.
        if (serial != _runningSerial || _runningId != id)
            return;
        // An earlier abandoned body is still running: hold this abandon until that body's Finish
        // takes it over, so no more than one stranded decoder runs beside the live one.
        if (_abandonedInFlight >= AppConfig.ReceiverApi.LocalBpmMaxAbandoned)
        {
            Log.Source.Notice(
                $"local_bpm_hold reason=abandoned_in_flight count={_abandonedInFlight}");
            _pendingAbandon = (id, serial);
            return;
        }
        Log.Source.Notice("local_bpm_abandon reason=timeout");
        // Released waiters get Pending, not Done. The id is given up too, so a later ask queues it
        // again.
        _attempts.Remove(id);
        _paths.Remove(id);
        ResumeWaiters(id, BpmOutcome.Pending);
        // Cancellation is only requested; the body keeps running until the decoder notices, which
        // is why it is counted in _abandonedInFlight.
        _runningCts?.Cancel();
        _runningCts = null;
        _abandonedSerials.Add(serial);
        _abandonedInFlight++;
        _runningId = null;
        // Bumping the serial marks the abandoned body as stale, so its later Finish leaves the
        // running slot alone.
        _runningSerial++;
        // The lane is freed for the next file while the abandoned decoder may still be using CPU.
        StartIfNeeded();
    }

    private enum AnalysisEnd
    {
        Finished = 0,
        Cancelled = 1,
        TransientFailure = 2,
        FileChanged = 3,
    }
}
