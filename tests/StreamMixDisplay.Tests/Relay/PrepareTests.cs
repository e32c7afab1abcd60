/*
 * Tests RemoteVideoPreparer.PrepareAsync on two ids that the StandInUpstream fixture of the
 * StandIn collection serves. SunsetDrive, which has separate tracks, becomes an HLS master
 * playlist whose media playlists point at the two track files by byte range; NightCity01, which
 * has one progressive track, becomes a single muxed entry. Each test opens its own server with
 * StandInUpstream.Serve and fetches what was prepared over loopback, as the iPad and the BPM
 * analysis would.
 */
using System.Net;
using StreamMixDisplay.Services.RemoteSource;
using Xunit;

namespace StreamMixDisplay.Tests.Relay;

/// <summary>A YouTube video prepared for a deck, then fetched the way the iPad and the BPM analysis do.</summary>
[Collection("StandIn")]
public class PrepareTests(StandInUpstream up)
{
    [Fact]
    public async Task SeparateTracksBecomeHlsWhosePlaylistsServeTheTracks()
    {
        using var server = StandInUpstream.Serve();
        var port = server.Port!.Value;
        // The entry and tokens are registered on this test's server and announced with its port.
        var prepared = await new RemoteVideoPreparer(server, up.Source).PrepareAsync("SunsetDrive", port, "test", CancellationToken.None);

        Assert.Equal(PreparedRemoteVideoKind.Hls, prepared.Kind);
        Assert.EndsWith(".m3u8", prepared.EntryPath);
        var master = await up.Client.GetStringAsync($"http://127.0.0.1:{port}/{prepared.EntryPath}");
        // Tag lines give their quoted values ending in .m3u8, such as URI="a.m3u8", and other
        // lines are taken as they are; the filter then keeps only playlist paths.
        var mediaPlaylists = master.Split('\n')
            .SelectMany(line => line.StartsWith('#') ? line.Split('"').Where(p => p.EndsWith(".m3u8")) : [line])
            .Where(p => p.EndsWith(".m3u8")).ToList();
        Assert.Equal(2, mediaPlaylists.Count);
        var served = new List<int>();
        foreach (var playlistPath in mediaPlaylists)
        {
            // With no slash, each playlist path sits at the server root next to the master.
            Assert.DoesNotContain("/", playlistPath);
            var playlist = await up.Client.GetStringAsync($"http://127.0.0.1:{port}/{playlistPath}");
            // Every segment of a playlist is a range of one file, so the distinct URIs must come
            // down to a single token.
            var uris = playlist.Split('\n').Where(l => l.Length > 0 && !l.StartsWith('#')).Distinct().ToList();
            var mediaToken = Assert.Single(uris);
            Assert.Contains(mediaToken, prepared.Tokens);
            var bytes = await up.Client.GetByteArrayAsync($"http://127.0.0.1:{port}/{mediaToken}");
            // The track is told by comparing the bytes with each upstream track, and 0 marks a
            // match with neither.
            var itag = bytes.SequenceEqual(up.Upstream.MediaBytes("SunsetDrive", 137)) ? 137
                : bytes.SequenceEqual(up.Upstream.MediaBytes("SunsetDrive", 140)) ? 140 : 0;
            served.Add(itag);
            // The init range starts the file, the segments follow it in order and end with it.
            var next = 0L;
            foreach (var line in playlist.Split('\n'))
            {
                // A range is written length@offset; for example BYTERANGE="800@0" and then
                // 5000@800 move next to 800 and then to 5800.
                var range = line.StartsWith("#EXT-X-MAP:") ? line.Split("BYTERANGE=\"")[1].TrimEnd('"')
                    : line.StartsWith("#EXT-X-BYTERANGE:") ? line["#EXT-X-BYTERANGE:".Length..] : null;
                if (range is null) continue;
                var parts = range.Split('@');
                // The first range must start at offset 0, and no range may start before the end of
                // the previous one.
                if (long.Parse(parts[1]) < next || (next == 0 && parts[1] != "0")) Assert.Fail($"range {range} after byte {next}");
                next = long.Parse(parts[1]) + long.Parse(parts[0]);
            }
            // The last range must end exactly at the file's length.
            Assert.Equal(bytes.Length, next);
        }
        // Order sorts the found tracks, so the order of the playlists in the master does not
        // matter.
        Assert.Equal([137, 140], served.Order());

        // The BPM analysis reads the audio track's prefix over loopback.
        var temp = Path.Combine(up.NewFolder(), "audio.mp4");
        // Reads the first 100,000 bytes of the analysis token's file into a temp file.
        await RemoteVideoPreparer.FetchPrefixToFileAsync(
            new Uri($"http://127.0.0.1:{port}/{prepared.AnalysisToken}"), 100_000, temp, CancellationToken.None);
        Assert.True(prepared.AnalysisIsAudioOnly);
        // The prefix must equal the start of the 140 track, which the preparer flags as audio
        // only.
        Assert.Equal(up.Upstream.MediaBytes("SunsetDrive", 140)[..100_000], await File.ReadAllBytesAsync(temp));
    }

    [Fact]
    public async Task SingleProgressiveTrackBecomesMuxedEntry()
    {
        using var server = StandInUpstream.Serve();
        var port = server.Port!.Value;
        var prepared = await new RemoteVideoPreparer(server, up.Source).PrepareAsync("NightCity01", port, "test", CancellationToken.None);

        var expected = up.Upstream.MediaBytes("NightCity01", 18);
        Assert.Equal(PreparedRemoteVideoKind.Muxed, prepared.Kind);
        // The single entry is the only token, and the analysis reads the same file.
        Assert.Equal([prepared.EntryPath], prepared.Tokens);
        Assert.Equal(prepared.EntryPath, prepared.AnalysisToken);
        // AnalysisLength must be the full length of the progressive track.
        Assert.Equal(expected.Length, prepared.AnalysisLength);
        // The entry path is fetched whole and must answer 200 with the upstream bytes.
        using var response = await up.GetAsync(port, prepared.EntryPath);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(expected, await response.Content.ReadAsByteArrayAsync());
    }
}
