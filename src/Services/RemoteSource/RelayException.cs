namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>A relay failure; the message names the upstream HTTP status for UpstreamStatus.</summary>
internal sealed class RelayException : Exception
{
    public RelayException(RelayErrorKind kind, int status = 0, Exception? inner = null)
        : base(status == 0 ? $"relay {kind}" : $"relay {kind} status={status}", inner)
    {
        Kind = kind;
    }

    public RelayErrorKind Kind { get; }
}

/// <summary>
/// Thrown by RelayNetwork while it connects, when the resolved address may not be reached. The
/// HTTP stack wraps it, so the relay looks for it along the inner-exception chain.
/// </summary>
internal sealed class DestinationNotAllowedException : Exception
{
    public DestinationNotAllowedException(DestinationFailure failure)
        : base($"destination not allowed: {failure}")
    {
    }
}
