namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// Runs one job per key for all concurrent callers, optionally keeping finished values.
/// A job that has not started yet is cancelled when its last cancelled waiter leaves.
/// </summary>
internal sealed class JobCoalescer<TValue>
{
    private readonly bool _cancelsWhenUnwaited;
    private readonly Func<TValue, bool> _keep;
    private readonly int _keptLimit;
    private readonly object _lock = new();
    private readonly Dictionary<string, Job> _running = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TValue> _kept = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _keptOrder = new();

    public JobCoalescer(bool cancelsWhenUnwaited, int keptLimit = 2000, Func<TValue, bool>? keep = null)
    {
        _cancelsWhenUnwaited = cancelsWhenUnwaited;
        _keptLimit = Math.Max(1, keptLimit);
        _keep = keep ?? (_ => false);
    }

    public async Task<TValue> ValueAsync(string key, Func<CancellationToken, Action, Task<TValue>> work, CancellationToken ct)
    {
        Job job;
        lock (_lock)
        {
            // A kept value is returned even when the token is already cancelled.
            if (_kept.TryGetValue(key, out var kept))
            {
                TouchKept(key);
                return kept;
            }

            ct.ThrowIfCancellationRequested();
            if (!_running.TryGetValue(key, out job))
            {
                var started = new Job();
                job = started;
                _running[key] = started;
                // The work runs outside the lock on the thread pool. It captures started, so it
                // reports to this job even if the key gets a newer one.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Once work calls this, leaving waiters can no longer cancel the job.
                        var value = await work(started.Cts.Token, () =>
                        {
                            lock (_lock)
                                started.Started = true;
                        }).ConfigureAwait(false);
                        Complete(key, started, value, null);
                    }
                    catch (Exception error)
                    {
                        Complete(key, started, default!, error);
                    }
                });
            }

            job.Waiters++;
        }

        var cancelled = false;
        try
        {
            // A cancelled caller stops waiting without stopping the shared job for others.
            return await job.Completion.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            cancelled = true;
            throw;
        }
        finally
        {
            Leave(key, job, cancelled);
        }
    }

    public void Forget(string key)
    {
        lock (_lock)
        {
            if (_kept.Remove(key))
                _keptOrder.Remove(key);
        }
    }

    private void Leave(string key, Job job, bool cancelIfIdle)
    {
        bool cancel;
        lock (_lock)
        {
            job.Waiters--;
            // Cancel only when the last waiter left by cancelling, the work has not started or
            // finished, and the key still maps to this job.
            cancel = cancelIfIdle && _cancelsWhenUnwaited && job.Waiters <= 0 && !job.Started && !job.Finished
                && _running.TryGetValue(key, out var running) && ReferenceEquals(running, job);
            if (cancel)
            {
                // Removed first so new callers start a fresh job instead of joining one being
                // cancelled.
                _running.Remove(key);
                // Keeps Complete from disposing the token source while Cancel runs. Whichever side
                // finishes last disposes it.
                job.Cancelling = true;
            }
        }

        if (!cancel)
            return;

        bool finished;
        try
        {
            // Runs outside the lock because Cancel may run callbacks synchronously, and those can
            // reach Complete.
            job.Cts.Cancel();
        }
        finally
        {
            lock (_lock)
            {
                job.Cancelling = false;
                finished = job.Finished;
            }
        }

        if (finished)
            job.Cts.Dispose();
    }

    private void Complete(string key, Job job, TValue value, Exception? error)
    {
        bool dispose;
        lock (_lock)
        {
            job.Finished = true;
            dispose = !job.Cancelling;
            if (_running.TryGetValue(key, out var running) && ReferenceEquals(running, job))
                _running.Remove(key);
            // Only successful, non-null values accepted by keep are stored. The default keeps
            // nothing.
            if (error == null && value != null && _keep(value))
            {
                _kept[key] = value;
                TouchKept(key);
            }
        }

        if (error == null)
            job.Completion.TrySetResult(value);
        else if (error is OperationCanceledException)
            job.Completion.TrySetCanceled();
        else
            job.Completion.TrySetException(error);

        // Marks a fault as observed when no waiter is left to read it.
        _ = job.Completion.Task.Exception;
        if (dispose)
            job.Cts.Dispose();
    }

    /// <summary>
    /// Caller holds the lock. With limit 2 and keys a and b kept, touching c evicts a.
    /// </summary>
    private void TouchKept(string key)
    {
        _keptOrder.Remove(key);
        _keptOrder.AddLast(key);
        while (_keptOrder.Count > _keptLimit)
        {
            _kept.Remove(_keptOrder.First!.Value);
            _keptOrder.RemoveFirst();
        }
    }

    private sealed class Job
    {
        public int Waiters;
        public bool Started;
        public bool Finished;
        public bool Cancelling;
        public readonly TaskCompletionSource<TValue> Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly CancellationTokenSource Cts = new();
    }
}
