namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>A typed failure of <see cref="InvidiousVideoSource"/>; the message is the kind's name.</summary>
internal sealed class VideoSourceException : Exception
{
    public VideoSourceErrorKind Kind { get; }

    public VideoSourceException(VideoSourceErrorKind kind, Exception? inner = null)
        : base(kind.ToString(), inner)
    {
        Kind = kind;
    }
}
