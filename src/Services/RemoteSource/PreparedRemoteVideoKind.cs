/*
 * Three kinds of prepared remote video, plus an extension that gives each kind its lowercase log
 * label.
 */
namespace StreamMixDisplay.Services.RemoteSource;

internal enum PreparedRemoteVideoKind
{
    Hls,
    Muxed,
    VideoOnly
}

/// <summary>
/// Any value other than Hls or Muxed, including an undefined cast, logs as video_only.
/// </summary>
internal static class PreparedRemoteVideoKindExtensions
{
    /// <summary>The kind as written in log lines.</summary>
    public static string ToLog(this PreparedRemoteVideoKind kind) => kind switch
    {
        PreparedRemoteVideoKind.Hls => "hls",
        PreparedRemoteVideoKind.Muxed => "muxed",
        _ => "video_only",
    };
}
