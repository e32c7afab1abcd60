namespace StreamMixDisplay.Network;

/// <summary>
/// One addressed ack: settles a specific pending playback command
/// for the same target and final URL.
/// </summary>
/// <param name="Reason">
/// Sanitized public token when Failed; <c>null</c> for Ready/Replaced.
/// Never a raw media message.
/// </param>
internal sealed record LoadVideoAck(string Target, string Url, LoadVideoAckStatus Status, string? Reason)
{
    /// <summary>
    /// These are the only raw causes passed through unchanged; any other string becomes the token
    /// other.
    /// </summary>
    private static readonly string[] KnownReasons =
        { "invalid_url", "load_failed", "playback_failed" };

    /// <summary>Map failure cause → public token; unknown → <c>other</c>.</summary>
    public static string PublicReason(string? raw) =>
        raw is null ? "-" : Array.IndexOf(KnownReasons, raw) >= 0 ? raw : "other";

    /// <summary>
    /// Matching is exact and case-sensitive. Null or an unknown token returns false.
    /// </summary>
    public static bool TryParseStatus(string? wire, out LoadVideoAckStatus status)
    {
        switch (wire)
        {
            case "ready":
                status = LoadVideoAckStatus.Ready;
                return true;
            case "failed":
                status = LoadVideoAckStatus.Failed;
                return true;
            case "replaced":
                status = LoadVideoAckStatus.Replaced;
                return true;
            default:
                // Ready here is only a placeholder for the out value; callers must check the
                // return value first.
                status = LoadVideoAckStatus.Ready;
                return false;
        }
    }

    /// <summary>
    /// Any status other than Ready or Failed is written as replaced.
    /// </summary>
    public static string ToWire(LoadVideoAckStatus status) => status switch
    {
        LoadVideoAckStatus.Ready => "ready",
        LoadVideoAckStatus.Failed => "failed",
        _ => "replaced",
    };
}
