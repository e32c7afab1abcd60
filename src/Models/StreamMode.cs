namespace StreamMixDisplay.Models;

/// <summary>
/// Mix is the single mixed output. Raw carries the separate streams A and B.
/// </summary>
public enum StreamMode
{
    Mix,
    Raw
}

/// <summary>
/// Stream selector byte as carried by every NAL batch. Numbering matches
/// SM5's StreamSelection.VideoStreamTypeMask bit positions so iPad header bytes
/// can be passed through without translation.
/// </summary>
public static class VideoStreamId
{
    /// <summary>
    /// These values must stay in step with the sender's bit positions, because header bytes are
    /// passed through untranslated.
    /// </summary>
    public const byte Mix = 0;
    public const byte RawA = 1;
    public const byte RawB = 2;
}
