namespace StreamMixDisplay.ViewModels;

public enum IndicatorState
{
    /// <summary>
    /// Inactive means nothing is expected, which is distinct from Degraded.
    /// </summary>
    Inactive,    // No signal expected
    Active,      // Signal active and healthy
    Degraded     // Signal active but degraded
}
