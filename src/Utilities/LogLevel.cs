namespace StreamMixDisplay.Utilities;

/// <summary>
/// Closed level vocabulary for the diagnostic logger.
/// </summary>
public static class LogLevel
{
    /// <summary>
    /// These strings are written into logs, so keep them stable across versions.
    /// </summary>
    public const string Debug = "debug";
    public const string Notice = "notice";
    public const string Error = "error";
    public const string Fault = "fault";
}
