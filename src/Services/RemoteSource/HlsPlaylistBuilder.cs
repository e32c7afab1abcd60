using System.Globalization;
using System.Linq;
using System.Text;

namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// Generation of the HLS playlists served to the system media player:
///
/// * <b>Media playlist</b> — an <c>#EXT-X-VERSION:7</c> VOD playlist with an
///   <c>#EXT-X-MAP</c> (the fmp4 init segment) and one
///   <c>#EXT-X-BYTERANGE</c>d part per GOP segment, all pointing at the same
///   media URI (the atom server URL).
/// * <b>Master playlist</b> — a multivariant playlist with an
///   <c>#EXT-X-STREAM-INF</c> for the video variant and an audio
///   rendition group.
/// </summary>
internal static class HlsPlaylistBuilder
{
    /// <summary>
    /// Build the (single variant) media playlist for an mp4 segment index.
    /// </summary>
    /// <param name="mediaUri">The URI the byteranges point at — normally the
    /// atom URL with any HLS query parameters.</param>
    /// <param name="initSegmentSize">Byte size of the init segment (ftyp + moov).</param>
    /// <param name="segments">The grouped GOP segments.</param>
    public static string Media(string mediaUri, long initSegmentSize, IReadOnlyList<MP4Segment> segments)
    {
        // An empty segment list still yields a valid target duration, here 11.
        var maxDuration = segments.Count == 0 ? 10 : segments.Max(s => s.DurationSeconds);

        var sb = new StringBuilder(256 + segments.Count * 80);
        sb.Append("#EXTM3U\n");
        sb.Append("#EXT-X-VERSION:7\n");
        // One second above the rounded-up longest segment, e.g. a max of 4.2 s gives 5 + 1 = 6.
        sb.Append(CultureInfo.InvariantCulture, $"#EXT-X-TARGETDURATION:{(long)Math.Ceiling(maxDuration) + 1}\n");
        sb.Append("#EXT-X-PLAYLIST-TYPE:VOD\n");
        sb.Append("#EXT-X-INDEPENDENT-SEGMENTS\n");
        // The init segment always starts at byte 0 of the same URI the media parts use.
        sb.Append(CultureInfo.InvariantCulture, $"#EXT-X-MAP:URI=\"{mediaUri}\",BYTERANGE=\"{initSegmentSize}@0\"\n");
        foreach (var segment in segments)
        {
            // InvariantCulture keeps the decimal point a '.', whatever the system locale.
            sb.Append(CultureInfo.InvariantCulture, $"#EXTINF:{segment.DurationSeconds:F3},\n");
            // Written as length@offset, e.g. 120000 bytes starting at byte 4096 gives 120000@4096.
            sb.Append(CultureInfo.InvariantCulture, $"#EXT-X-BYTERANGE:{segment.ByteSize}@{segment.ByteOffset}\n");
            sb.Append(mediaUri).Append('\n');
        }
        sb.Append("#EXT-X-ENDLIST\n");
        return sb.ToString();
    }

    /// <summary>
    /// Build the master playlist pointing at the video variant and an AUDIO
    /// rendition group.
    /// </summary>
    /// <param name="videoPlaylistUri">URI of the video media playlist.</param>
    /// <param name="audioPlaylistUri">URI of the audio media playlist.</param>
    /// <param name="bandwidth">Nominal bandwidth in bits per second.</param>
    /// <param name="codecs">RFC6381 codecs string (e.g. "avc1.640028,mp4a.40.2"), or null.</param>
    /// <param name="resolution">Resolution as "WxH", or null.</param>
    public static string Master(
        string videoPlaylistUri,
        string audioPlaylistUri,
        long bandwidth,
        string? codecs,
        string? resolution)
    {
        var lines = new List<string>
        {
            "#EXTM3U",
            "#EXT-X-VERSION:7",
            "#EXT-X-INDEPENDENT-SEGMENTS",
        };
        // This GROUP-ID must match the AUDIO attribute added to the stream entry below, or the
        // variant has no audio rendition.
        lines.Add($"#EXT-X-MEDIA:TYPE=AUDIO,GROUP-ID=\"aac\",NAME=\"Audio\",DEFAULT=YES,AUTOSELECT=YES,URI=\"{audioPlaylistUri}\"");

        var streamInf = new List<string>
        {
            string.Create(CultureInfo.InvariantCulture, $"BANDWIDTH={Math.Max(bandwidth, 1)}"),
        };
        if (!string.IsNullOrEmpty(codecs))
        {
            // Codecs are written as given; this method does not call IsSafeCodec on them.
            streamInf.Add($"CODECS=\"{codecs}\"");
        }
        // Only a "WxH" made of two integers is written; any other value leaves RESOLUTION out
        // rather than making the entry malformed.
        if (resolution != null && IsResolution(resolution))
        {
            streamInf.Add($"RESOLUTION={resolution}");
        }
        streamInf.Add("AUDIO=\"aac\"");

        lines.Add("#EXT-X-STREAM-INF:" + string.Join(',', streamInf));
        lines.Add(videoPlaylistUri);
        // Every line, including the last one, ends with a single LF.
        return string.Join('\n', lines) + "\n";
    }

    /// <summary>
    /// Conservative allowlist for RFC6381 codec strings we put into
    /// attacker-reachable playlist bytes — only ever codec magic we generated, but we
    /// don't need to trust it. Dots/dashes are allowlisted because every legitimate
    /// codec (avc1.*, mp4a.*, hev1.*) needs them; no HTTP header value can carry
    /// CR/LF/control bytes through here.
    /// </summary>
    public static bool IsSafeCodec(string codec)
    {
        if (codec.Length == 0)
        {
            return false;
        }
        foreach (var c in codec)
        {
            // Letters, digits, '.' and '-' only; a comma, quote or line break makes the whole
            // string fail.
            if (!(char.IsLetterOrDigit(c) || c == '.' || c == '-'))
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsResolution(string value)
    {
        var parts = value.Split('x');
        // Checks the shape only, so signed or zero values such as "-1x0" still pass.
        return parts.Length == 2
            && parts.All(p => int.TryParse(p, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _));
    }
}
