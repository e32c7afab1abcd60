namespace StreamMixDisplay.Network;

/// <summary>Result of comparing an mDNS discovery snapshot with the previous one.</summary>
public enum DiscoveryChange
{
    /// <summary>
    /// Identical snapshots can be ignored without touching existing state.
    /// </summary>
    Added,
    Changed,
    Identical
}
