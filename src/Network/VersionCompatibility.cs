namespace StreamMixDisplay.Network;

/// <summary>
/// Local interpretation of a peer's advertised mDNS version. Legacy peers (no version
/// claim) are not blocked.
/// </summary>
public enum VersionCompatibility
{
    Match,
    Mismatch,
    /// <summary>
    /// Legacy peers send no version claim and are allowed through.
    /// </summary>
    Legacy
}
