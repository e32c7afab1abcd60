namespace StreamMixDisplay.Services.RemoteSource;

internal sealed class ConcurrencyGate
{
    private readonly SemaphoreSlim _semaphore;

    public ConcurrencyGate(int limit)
    {
        // A zero or negative limit is raised to 1, so the gate always admits at least one caller.
        _semaphore = new SemaphoreSlim(Math.Max(1, limit), Math.Max(1, limit));
    }

    public async Task AcquireAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await _semaphore.WaitAsync(ct).ConfigureAwait(false);
        // The wait can succeed just as the token is cancelled. The slot is handed back so it is
        // not lost.
        if (ct.IsCancellationRequested)
        {
            _semaphore.Release();
            ct.ThrowIfCancellationRequested();
        }
    }

    public void Release()
    {
        _semaphore.Release();
    }
}

/// <summary>
/// Paths that differ only in case share one gate. Gates are never removed.
/// </summary>
internal sealed class FolderGates
{
    private readonly int _limit;
    private readonly object _lock = new();
    private readonly Dictionary<string, ConcurrencyGate> _gates = new(StringComparer.OrdinalIgnoreCase);

    public FolderGates(int limit)
    {
        _limit = limit;
    }

    public ConcurrencyGate Gate(string key)
    {
        lock (_lock)
        {
            if (!_gates.TryGetValue(key, out var gate))
                _gates[key] = gate = new ConcurrencyGate(_limit);
            return gate;
        }
    }
}
