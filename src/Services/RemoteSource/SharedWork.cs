namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// One run of work shared by several callers. The creator is the first participant and each
/// successful TryJoin adds one. A participant whose token fires leaves; when all have left the
/// work is cancelled and abandoned, and no one can join it any more. The work's own exceptions
/// come out unwrapped.
/// </summary>
internal sealed class SharedWork<T>
{
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Task<T> _task;
    private int _participants = 1;
    private bool _abandoned;

    public SharedWork(Func<CancellationToken, Task<T>> work)
    {
        // The work starts on the thread pool, so a creator holding a lock never runs it inline.
        var token = _cts.Token;
        _task = Task.Run(() => work(token), token);
        // A failure that nobody awaits any more is still observed.
        _task.ContinueWith(t => _ = t.Exception, CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    public bool IsAbandoned
    {
        get { lock (_gate) return _abandoned; }
    }

    public bool TryJoin()
    {
        lock (_gate)
        {
            if (_abandoned) return false;
            _participants++;
            return true;
        }
    }

    public async Task<T> ValueAsync(CancellationToken ct)
    {
        try
        {
            return await _task.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Leave();
            throw;
        }
    }

    /// <summary>Cancels the work for everyone.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            _abandoned = true;
            _participants = 0;
        }
        _cts.Cancel();
    }

    private void Leave()
    {
        lock (_gate)
        {
            if (_abandoned || --_participants > 0) return;
            _abandoned = true;
        }
        _cts.Cancel();
    }
}
