namespace StreamMixDisplay.Models;

/// <summary>
/// State of the network server control loop.
/// </summary>
public enum ServerState
{
    /// <summary>
    /// Failed is terminal until the loop is restarted.
    /// </summary>
    Stopped,
    Starting,
    Running,
    Failed
}
