namespace StreamMixDisplay.Network;

/// <summary>Status carried by a LOAD_VIDEO acknowledgement.</summary>
internal enum LoadVideoAckStatus
{
    Ready,
    Failed,
    /// <summary>
    /// Replaced means a newer load superseded this one. It is not a failure.
    /// </summary>
    Replaced
}
