using StreamMixDisplay.Network;

namespace StreamMixDisplay.Services;

/// <summary>A LOAD_VIDEO target deck selector (wire values "A" / "B").</summary>
internal enum LoadTarget
{
    /// <summary>
    /// The member names are the wire values, so renaming one changes the protocol.
    /// </summary>
    A,
    B
}

/// <summary>
/// State of a LOAD_VIDEO attempt as confirmed by the sender.
/// </summary>
internal enum PlaybackState
{
    None,
    Awaiting,
    /// <summary>
    /// NoResponse and Unconfirmed are separate from Failed: the sender did not say no.
    /// </summary>
    NoResponse,
    Unconfirmed,
    Ready,
    Failed,
    Replaced
}

/// <summary>Gate status of the per-request sender availability view model.</summary>
internal enum SenderAvailability
{
    Available,
    NotConnected,
    VersionBlocked,
    /// <summary>
    /// VersionBlocked and PeerUnsupported block the request even when a sender is connected.
    /// </summary>
    PeerUnsupported
}
