namespace StreamMixDisplay.Network;

/// <summary>
/// 재연결 시도 하나를 알리는 알림.
/// </summary>
public readonly record struct ReconnectNotice(
    int Attempt,
    ReconnectCause Cause,
    long? NextAttemptAtMs,
    string? OccupiedBy);
