namespace StreamMixDisplay.Interfaces;

/// <summary>
/// Shares the D3D11 texture by NT handle (D3D11_RESOURCE_MISC_SHARED_NTHANDLE) — never
/// by global shared handle: after a surface rebind the previous texture's handle can
/// still be alive when the new one is created, which would throw on CreateSharedHandle.
/// </summary>
/// <remarks>
/// Dispose must release the current send lease/cycle before releasing the SDK sender,
/// including lease-held cycles that IsAvailable would report false for. Leases are
/// interlocked, fail-fast, and have no synchronous wait/completion callback contract;
/// Dispose itself must not call GetSenderCount or other sender-info discovery.
/// </remarks>
public interface ISpoutSender : IDisposable
{
    /// <summary>
    /// The device generation tags this init, so that work tied to an older device can be told apart
    /// after a rebind.
    /// </summary>
    void Initialize(nint d3d11Device, string senderName, long deviceGeneration);

    /// <summary>
    /// epochLive is queried with a frame epoch. When it returns false the send is abandoned and
    /// reported as StaleEpoch instead of Failed.
    /// </summary>
    SpoutSendResult SendFrame(DecodedFrame frame, Func<ulong, bool> epochLive);

    /// <summary>
    /// This can read false while a lease holds a cycle, so Dispose must not rely on it.
    /// </summary>
    bool IsAvailable { get; }
}

public enum SpoutSendResult
{
    /// <summary>
    /// Skipped is distinct from Failed: the frame was not sent, and this is not counted as an
    /// error.
    /// </summary>
    Sent,
    Skipped,
    StaleEpoch,
    Failed
}
