namespace StreamMixDisplay.Models;

public static class StreamModeExtensions
{
    /// <summary>
    /// Ids 0 and 1–2 are disjoint, which keeps the two modes from overlapping.
    /// </summary>
    private static readonly byte[] MixStreamIds = [VideoStreamId.Mix];
    private static readonly byte[] RawStreamIds = [VideoStreamId.RawA, VideoStreamId.RawB];

    /// <summary>
    /// Any mode other than Raw, including undefined values, is sent as "mix".
    /// </summary>
    public static string ToWireString(this StreamMode mode) => mode switch
    {
        StreamMode.Raw => "raw",
        _ => "mix",
    };

    /// <summary>
    /// Which video stream ids are expected while this mode is active.
    /// The two modes never overlap.
    /// </summary>
    public static byte[] VideoStreamIds(this StreamMode mode) => mode switch
    {
        StreamMode.Raw => RawStreamIds,
        _ => MixStreamIds,
    };

    /// <summary>
    /// Must stay in step with the arrays above.
    /// </summary>
    public static bool ContainsStreamId(this StreamMode mode, byte streamId) => mode switch
    {
        StreamMode.Raw => streamId is VideoStreamId.RawA or VideoStreamId.RawB,
        _ => streamId == VideoStreamId.Mix,
    };

    /// <summary>
    /// Exact, case-sensitive parse of the mode argument — anything else (including
    /// empty/invalid input) normalises to Mix and returns false.
    /// </summary>
    public static bool TryParseWire(string? value, out StreamMode mode)
    {
        switch (value)
        {
            case "mix":
                mode = StreamMode.Mix;
                return true;
            case "raw":
                mode = StreamMode.Raw;
                return true;
            default:
                // Mix is the fallback so mode is always a defined value, even on failure.
                mode = StreamMode.Mix;
                return false;
        }
    }
}
