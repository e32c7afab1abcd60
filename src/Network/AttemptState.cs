namespace StreamMixDisplay.Network;

/// <summary>
/// Outcome states of a LOAD_VIDEO command attempt. <see cref="Pending"/> is the state
/// before a terminal outcome is known.
/// </summary>
public enum AttemptState
{
    /// <summary>
    /// Every attempt leaves Pending exactly once, into one of the terminal states.
    /// </summary>
    Pending,
    Acked,
    Rejected,
    TimedOut,
    Failed,
    Cancelled,
    Lost
}
