/*
 * Relay enums covering the proxy routing policy, the reasons a destination is refused, and the
 * relay error categories.
 */
namespace StreamMixDisplay.Services.RemoteSource;

internal enum ProxyPolicy
{
    Auto,
    DirectOnly,
    ProxyOnly
}

internal enum DestinationFailure
{
    Forbidden,
    PrivateNotAllowed,
    ResolveFailed
}

internal enum RelayErrorKind
{
    UnknownToken,
    UpstreamStatus,
    ShortRead,
    IdentityChanged,
    RefreshUnavailable,
    LengthUnknown,
    HostNotAllowed,
    RangeMismatch,
    Busy
}
