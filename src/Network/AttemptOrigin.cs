namespace StreamMixDisplay.Network;

/// <summary>
/// Who initiated a LOAD_VIDEO attempt: the user or an automatic reconnect replay.
/// </summary>
public enum AttemptOrigin
{
    /// <summary>
    /// The origin is kept so that reconnect replays can be told apart from user actions.
    /// </summary>
    User,
    AutoReconnect
}
