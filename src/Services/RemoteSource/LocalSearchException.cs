namespace StreamMixDisplay.Services.RemoteSource;

internal sealed class LocalSearchException : Exception
{
    public Reason Kind { get; }

    /// <summary>
    /// The message is the reason's name, for example "FolderNotSet".
    /// </summary>
    public LocalSearchException(Reason kind)
        : base(kind.ToString())
    {
        Kind = kind;
    }

    public enum Reason
    {
        FolderNotSet,
        FolderUnreadable,
    }
}
