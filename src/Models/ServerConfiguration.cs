namespace StreamMixDisplay.Models
{
    /// <summary>
    /// Configuration for the embedded OSC server.
    /// </summary>
    public record ServerConfiguration(
        ushort Port = 8000,
        string Host = "127.0.0.1")
    {
        /// <summary>
        /// Shared instance; records are immutable, so callers derive changes with 'with'.
        /// </summary>
        public static readonly ServerConfiguration Default = new();
    }
}
