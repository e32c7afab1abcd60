namespace StreamMixDisplay.Network;

/// <summary>
/// How an administrative scope was determined.
/// </summary>
public enum ScopeSource
{
    None,
    Mdns,
    /// <summary>
    /// Manual means the user provided the scope. Fallback means neither mDNS nor the user did.
    /// </summary>
    Manual,
    Fallback
}
