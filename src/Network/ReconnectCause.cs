namespace StreamMixDisplay.Network;

/// <summary>Why a reconnect attempt finished — drives reconnect cadence and UI wording.</summary>
public enum ReconnectCause
{
    Lost,
    Timeout,
    Failed,
    /// <summary>
    /// Occupied is the case with its own longer backoff cap, MaxOccupiedReconnectIntervalSeconds.
    /// </summary>
    Occupied,
    NotFound
}
