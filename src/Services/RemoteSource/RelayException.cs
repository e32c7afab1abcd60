namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>A relay failure; Status is the upstream HTTP status for UpstreamStatus, else 0.</summary>
internal sealed class RelayException : Exception
{
    public RelayException(RelayErrorKind kind, int status = 0, Exception? inner = null)
        : base(status == 0 ? $"relay {kind}" : $"relay {kind} status={status}", inner)
    {
        Kind = kind;
        Status = status;
    }

    public RelayErrorKind Kind { get; }

    public int Status { get; }
}

/// <summary>
/// Thrown by RelayNetwork while it connects, when the resolved address may not be reached. The
/// HTTP stack wraps it, so the relay looks for it along the inner-exception chain.
/// </summary>
internal sealed class DestinationNotAllowedException : Exception
{
    public DestinationNotAllowedException(DestinationFailure failure, string host)
        : base($"destination not allowed: {failure}")
    {
        Failure = failure;
        Host = host;
    }

    public DestinationFailure Failure { get; }

    public string Host { get; }
}
