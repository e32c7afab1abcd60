namespace StreamMixDisplay.Services.RemoteSource;

internal enum PreparedRemoteVideoKind
{
    /// <summary>
    /// Hls is a playlist source. Muxed and VideoOnly are single-file containers.
    /// </summary>
    Hls,
    Muxed,
    VideoOnly
}
