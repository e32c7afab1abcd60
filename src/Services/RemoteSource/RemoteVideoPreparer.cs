using System.Globalization;
using System.Net;
using System.Net.Http.Headers;

using StreamMixDisplay.Network;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Services.RemoteSource;

/// <summary>
/// What a deck gets for a YouTube video: the path to send (relative to this PC's HTTP server, the
/// host is added by the caller), every token registered for it, and the token whose bytes the BPM
/// analysis reads.
/// </summary>
internal sealed record PreparedRemoteVideo(
    IReadOnlyList<string> Tokens,
    string EntryPath,
    string Title,
    PreparedRemoteVideoKind Kind,
    string? AnalysisToken,
    bool AnalysisIsAudioOnly,
    long? AnalysisLength);

/// <summary>
/// Prepares a YouTube video for a deck through the relay. Separate MP4 video and audio tracks
/// become HLS: each track's sidx is read over loopback through this PC's own server, and media
/// playlists with byte ranges plus a master playlist are registered. Otherwise the progressive
/// (muxed) track, or else a video track alone, is served as one file.
/// </summary>
internal sealed class RemoteVideoPreparer
{
    private static readonly HttpClient Loopback = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
    })
    {
        Timeout = TimeSpan.FromSeconds(AppConfig.Relay.LoopbackRequestTimeoutSeconds),
    };

    private readonly LocalVideoHttpServer _server;
    private readonly InvidiousVideoSource? _source;

    public RemoteVideoPreparer(LocalVideoHttpServer server, InvidiousVideoSource? source)
    {
        _server = server;
        _source = source;
    }

    public async Task<PreparedRemoteVideo> PrepareAsync(string videoId, int port, string op, CancellationToken ct)
    {
        var source = _source ?? throw new VideoSourceException(VideoSourceErrorKind.AllInstancesFailed);
        var resolved = await source.ResolveAsync(videoId, op, ct).ConfigureAwait(false);
        // Redirects and refreshed URLs may move between the hosts of one resolution.
        var hosts = resolved.Adaptive.Append(resolved.Progressive).OfType<ResolvedTrack>()
            .Select(t => ((ResolvedMedia.Remote)t.Media).Url.IdnHost)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var video = Best(resolved.Adaptive, "video/mp4", codec => codec.StartsWith("avc1", StringComparison.Ordinal));
        var audio = Best(resolved.Adaptive, "audio/mp4", codec => codec.StartsWith("mp4a", StringComparison.Ordinal));
        var title = resolved.Item.Title.Length > 0 ? resolved.Item.Title : videoId;
        var tokens = new List<string>();
        try
        {
            if (video is not null && audio is not null &&
                await TryHlsAsync(videoId, op, port, hosts, video, audio, tokens, ct).ConfigureAwait(false) is { } entry)
            {
                Log.Source.Notice($"remote_video_prepared video={Log.Sanitize(videoId, 160)} kind=hls op={op}");
                return new PreparedRemoteVideo(tokens, entry, title, PreparedRemoteVideoKind.Hls,
                    tokens[1], AnalysisIsAudioOnly: true, audio.Identity.ContentLength);
            }
            var single = resolved.Progressive ?? video
                ?? throw new VideoSourceException(VideoSourceErrorKind.NoPlayableStream);
            var length = single.Identity.ContentLength;
            var token = Register(videoId, op, hosts, single, () => length);
            tokens.Add(token);
            if (resolved.Progressive is null)
            {
                return new PreparedRemoteVideo(tokens, token, title, PreparedRemoteVideoKind.VideoOnly,
                    null, AnalysisIsAudioOnly: false, null);
            }
            // The muxed file is analysed whole, so its length is learnt through the relay when
            // the resolution did not give it.
            length ??= await LengthAsync(port, token, ct).ConfigureAwait(false);
            return new PreparedRemoteVideo(tokens, token, title, PreparedRemoteVideoKind.Muxed,
                token, AnalysisIsAudioOnly: false, length);
        }
        catch
        {
            foreach (var token in tokens) _server.Unregister(token);
            throw;
        }
    }

    /// <summary>
    /// Registers both tracks and their playlists; tokens[0] is the video, tokens[1] the audio.
    /// Null, with the tracks released, when a track's index cannot be read from its first
    /// SidxFetchBytes, so the caller serves a single file instead.
    /// </summary>
    private async Task<string?> TryHlsAsync(
        string videoId, string op, int port, string[] hosts, ResolvedTrack video, ResolvedTrack audio,
        List<string> tokens, CancellationToken ct)
    {
        var playlists = new List<string>();
        foreach (var track in new[] { video, audio })
        {
            var token = Register(videoId, op, hosts, track);
            tokens.Add(token);
            var prefix = await FetchPrefixAsync(
                    new Uri($"http://127.0.0.1:{port}/{token}"), AppConfig.Relay.SidxFetchBytes, ct)
                .ConfigureAwait(false);
            (long InitSegmentEnd, IReadOnlyList<MP4Segment> Segments) index;
            try
            {
                index = MP4SidxIndex.Parse(prefix);
            }
            catch (MP4SidxException ex)
            {
                Log.Source.Notice($"remote_video_hls_skip video={Log.Sanitize(videoId, 160)} itag={track.Identity.Itag} reason={ex.Kind} op={op}");
                foreach (var registered in tokens) _server.Unregister(registered);
                tokens.Clear();
                return null;
            }
            // A playlist URI is resolved against the playlist's own URL, so the bare token names
            // the media on the same server.
            playlists.Add(_server.RegisterPlaylist(HlsPlaylistBuilder.Media(token, index.InitSegmentEnd, index.Segments)));
        }
        tokens.AddRange(playlists);
        var bandwidth = (long)(video.Bitrate ?? 0) + (audio.Bitrate ?? 0);
        var master = _server.RegisterPlaylist(HlsPlaylistBuilder.Master(
            playlists[0] + ".m3u8", playlists[1] + ".m3u8", bandwidth, $"{video.Codec},{audio.Codec}", null));
        tokens.Add(master);
        return master + ".m3u8";
    }

    /// <summary>
    /// The highest-bitrate track of the MIME type whose codec may be written into a playlist,
    /// preferring codecs that match.
    /// </summary>
    private static ResolvedTrack? Best(IReadOnlyList<ResolvedTrack> tracks, string mimeType, Func<string, bool> preferred) =>
        tracks
            .Where(t => t.MimeType == mimeType && t.Codec is { } codec && HlsPlaylistBuilder.IsSafeCodec(codec))
            .OrderByDescending(t => preferred(t.Codec!))
            .ThenByDescending(t => t.Bitrate ?? 0)
            .FirstOrDefault();

    /// <summary>
    /// A track enters the relay with a refresh that resolves the video again and takes the same
    /// itag's new URL, so an expired link is renewed once. A progressive track comes without its
    /// length, which the relay needs to accept the new URL as the same file: the length learnt
    /// through the relay stands in for it, and the relay still checks each fetched range's total.
    /// </summary>
    private string Register(string videoId, string op, string[] hosts, ResolvedTrack track, Func<long?>? learntLength = null)
    {
        var source = _source!;
        var itag = track.Identity.Itag;
        return _server.RegisterRemote(new RemoteMedia(
            ((ResolvedMedia.Remote)track.Media).Url,
            hosts,
            track.MimeType,
            track.Identity.ContentLength,
            videoId,
            track.Identity,
            async ct =>
            {
                var again = await source.ResolveAsync(videoId, op, ct).ConfigureAwait(false);
                var same = again.Adaptive.Append(again.Progressive).OfType<ResolvedTrack>()
                    .FirstOrDefault(t => t.Identity.Itag == itag)
                    ?? throw new RelayException(RelayErrorKind.RefreshUnavailable);
                var newHosts = again.Adaptive.Append(again.Progressive).OfType<ResolvedTrack>()
                    .Select(t => ((ResolvedMedia.Remote)t.Media).Url.IdnHost)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var identity = same.Identity.ContentLength is null && learntLength?.Invoke() is { } known
                    ? same.Identity with { ContentLength = known }
                    : same.Identity;
                return new RemoteMediaRefresh(((ResolvedMedia.Remote)same.Media).Url, identity, newHosts);
            }));
    }

    private static async Task<long?> LengthAsync(int port, string token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, $"http://127.0.0.1:{port}/{token}");
        using var response = await Loopback.SendAsync(request, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode ? response.Content.Headers.ContentLength : null;
    }

    private static async Task<byte[]> FetchPrefixAsync(Uri url, long bytes, CancellationToken ct)
    {
        using var memory = new MemoryStream();
        await FetchPrefixAsync(url, bytes, memory, ct).ConfigureAwait(false);
        return memory.ToArray();
    }

    /// <summary>
    /// A loopback ranged GET of the first bytes of a served token into a file (the whole file when
    /// it is shorter).
    /// </summary>
    public static async Task FetchPrefixToFileAsync(Uri url, long bytes, string path, CancellationToken ct)
    {
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await FetchPrefixAsync(url, bytes, file, ct).ConfigureAwait(false);
    }

    private static async Task FetchPrefixAsync(Uri url, long bytes, Stream target, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Range = new RangeHeaderValue(0, bytes - 1);
        using var response = await Loopback.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (response.StatusCode is not (HttpStatusCode.PartialContent or HttpStatusCode.OK))
            throw new HttpRequestException(
                string.Create(CultureInfo.InvariantCulture, $"loopback fetch status {(int)response.StatusCode}"),
                null, response.StatusCode);
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[81920];
        var remaining = Math.Min(bytes, response.Content.Headers.ContentLength ?? bytes);
        while (remaining > 0)
        {
            var read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), ct)
                .ConfigureAwait(false);
            if (read == 0) throw new IOException("loopback fetch ended short");
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            remaining -= read;
        }
    }
}
