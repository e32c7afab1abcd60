namespace StreamMixDisplay.ViewModels;

/// <summary>
/// Lifecycle of the link to the sender, as shown in the UI.
/// </summary>
public enum ConnectionState
{
    Idle,
    Searching,       // Scanning for SM5 endpoints
    Connecting,      // Attempting connection
    Connected,
    Disconnected,
    Reconnecting,    // Attempting to restore connection
    Timeout,         // Connection timed out without reconnection
    Error            // Error state requiring user action
}
