/*
 * Runs the media relay end to end. Each test registers a resolved track under a token, either on a
 * local HTTP server or on a relay object, reads it back, and compares the result with the bytes
 * the upstream server holds for that video and itag. The upstream fixture is shared by the whole
 * collection, so its media request counter keeps counting across tests. That is why tests take a
 * count first and compare against it afterwards. Media builds the RemoteMedia a token serves. By
 * default it takes the track's remote URL and allows only that URL's host.
 */
using System.Net;
using StreamMixDisplay.Services.RemoteSource;
using Xunit;

namespace StreamMixDisplay.Tests.Relay;

/// <summary>Relayed YouTube media served by token, with the stand-in Invidious server upstream.</summary>
[Collection("StandIn")]
public class RelayTests(StandInUpstream up)
{
    private const string Video = "SunsetDrive";
    private const int VideoItag = 137;

    private static RemoteMedia Media(ResolvedTrack track, IReadOnlyCollection<string>? hosts = null, Uri? url = null,
        Func<CancellationToken, Task<RemoteMediaRefresh>>? refresh = null)
    {
        // The cast expects the track to have resolved to remote media.
        var remote = url ?? ((ResolvedMedia.Remote)track.Media).Url;
        // The fixed Video id is passed even for tracks of other itags.
        return new RemoteMedia(remote, hosts ?? [remote.Host], track.MimeType, track.Identity.ContentLength, Video,
            track.Identity, refresh);
    }

    [Fact]
    public async Task RangesAcrossChunkBoundariesEqualUpstreamBytes()
    {
        var expected = up.Upstream.MediaBytes(Video, VideoItag);
        using var server = StandInUpstream.Serve(chunkSize: 64 * 1024);
        var port = server.Port!.Value;
        var token = server.RegisterRemote(Media(await up.TrackAsync(Video, VideoItag)));

        using (var whole = await up.GetAsync(port, token))
        {
            Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
            Assert.Equal("video/mp4", whole.Content.Headers.ContentType?.MediaType);
            Assert.Equal(expected, await whole.Content.ReadAsByteArrayAsync());
        }
        // With 64 KiB chunks, 65,000–200,000 spans chunks 0 through 3, 131,071–131,072 is two
        // bytes on either side of the chunk 1/2 boundary, and the last 70,000 bytes end in the
        // final chunk.
        foreach (var (start, end) in new[] { (65_000L, 200_000L), (131_071L, 131_072L), (expected.Length - 70_000L, expected.Length - 1L) })
        {
            using var part = await up.GetAsync(port, token, $"bytes={start}-{end}");
            Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
            Assert.Equal($"bytes {start}-{end}/{expected.Length}", part.Content.Headers.ContentRange?.ToString());
            // The slice end is end + 1 because an HTTP byte range includes its end byte and a C#
            // range excludes it.
            Assert.Equal(expected[(int)start..(int)(end + 1)], await part.Content.ReadAsByteArrayAsync());
        }
        // A range that starts at the length begins after the last byte, so nothing can be served.
        using (var beyond = await up.GetAsync(port, token, $"bytes={expected.Length}-"))
            Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, beyond.StatusCode);
    }

    [Fact]
    public async Task TokenRegisteredAgainServesTheNewMedia()
    {
        using var relay = new RemoteMediaRelay(64 * 1024, useCache: false);
        relay.Register("T", Media(await up.TrackAsync(Video, VideoItag)));
        Assert.Equal(up.Upstream.MediaBytes(Video, VideoItag)[..(64 * 1024)], await relay.ChunkAsync("T", 0, CancellationToken.None));
        // Registering the same token again with itag 140 must replace the media, so chunk 0 now
        // has to match the itag-140 bytes.
        relay.Register("T", Media(await up.TrackAsync(Video, 140)));
        Assert.Equal(up.Upstream.MediaBytes(Video, 140)[..(64 * 1024)], await relay.ChunkAsync("T", 0, CancellationToken.None));
    }

    [Fact]
    public async Task NewRelayServesSecondReadFromDiskCache()
    {
        var expected = up.Upstream.MediaBytes(Video, VideoItag);
        var track = await up.TrackAsync(Video, VideoItag);
        // The cache and both servers use the same 256 KiB chunk size, so the second server can use
        // what the first one stored.
        const long chunk = 256 * 1024;
        var folder = up.NewFolder();
        // No free-disk floor, so the test doesn't depend on this machine's free space.
        var cache = new RelayDiskCache(folder, chunk, () => true, minFreeBytes: 0);
        var first = StandInUpstream.Serve(chunk, cache);
        var firstPort = first.Port!.Value;
        using (var read = await up.GetAsync(firstPort, first.RegisterRemote(Media(track))))
            Assert.Equal(expected, await read.Content.ReadAsByteArrayAsync());
        // The chunks reach the disk in the background.
        var descriptor = new RelayDiskCache.Descriptor(
            RelayDiskCache.Key.TryCreate(Video, VideoItag)!, expected.Length, track.Identity.LastModified);
        // The response can finish before the background writes do, so the test polls every 50 ms,
        // for at most 20 seconds, until the cache reports the whole file.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (cache.PrefetchDecisionFor(descriptor, 0).Kind != RelayDiskCache.PrefetchKind.Complete)
        {
            Assert.True(DateTime.UtcNow < deadline, "the cache never held the whole file");
            await Task.Delay(50);
        }
        first.Dispose();

        // A new cache on the same folder must serve the range from byte 200,000 on with no new
        // upstream media request.
        var requests = up.Upstream.MediaRequestCount;
        using var second = StandInUpstream.Serve(chunk, new RelayDiskCache(folder, chunk, () => true, minFreeBytes: 0));
        var secondPort = second.Port!.Value;
        var token = second.RegisterRemote(Media(track));
        using (var read = await up.GetAsync(secondPort, token, "bytes=200000-"))
            Assert.Equal(expected[200000..], await read.Content.ReadAsByteArrayAsync());
        Assert.Equal(requests, up.Upstream.MediaRequestCount);
    }

    [Fact]
    public async Task ExpiredUrlIsRefreshedOnlyOnce()
    {
        using var server = StandInUpstream.Serve();
        var port = server.Port!.Value;

        // The preparer's refresh resolves the video again and continues on the new URL.
        var prepared = await new RemoteVideoPreparer(server, up.Source).PrepareAsync("NightCity01", port, "test", CancellationToken.None);
        // Expiring the URLs makes the entry path's first upstream fetch fail, so the bytes can
        // only arrive through the preparer's refresh.
        up.Upstream.ExpireMediaUrls();
        using (var refreshed = await up.GetAsync(port, prepared.EntryPath))
        {
            Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
            Assert.Equal(up.Upstream.MediaBytes("NightCity01", 18), await refreshed.Content.ReadAsByteArrayAsync());
        }

        // A refresh that hands back a URL that still fails is not tried a second time.
        var track = await up.TrackAsync(Video, VideoItag);
        var refreshes = 0;
        // The refresh hands back the same URL that has just expired, and counts how often it is
        // called.
        var token = server.RegisterRemote(Media(track, refresh: _ =>
        {
            Interlocked.Increment(ref refreshes);
            return Task.FromResult(new RemoteMediaRefresh(((ResolvedMedia.Remote)track.Media).Url, track.Identity, null));
        }));
        up.Upstream.ExpireMediaUrls();
        using var failed = await up.GetAsync(port, token, "bytes=0-99");
        // The relay gives up with 502 after a single refresh instead of refreshing again.
        Assert.Equal(HttpStatusCode.BadGateway, failed.StatusCode);
        Assert.Equal(1, refreshes);
    }

    [Fact]
    public async Task HostOutsideAllowedHostsIsForbidden()
    {
        using var server = StandInUpstream.Serve();
        var port = server.Port!.Value;
        var track = await up.TrackAsync(Video, VideoItag);
        var requests = up.Upstream.MediaRequestCount;

        // The allowed list leaves out the URL's real host, so the relay refuses the token with
        // 403.
        var elsewhere = server.RegisterRemote(Media(track, hosts: ["media.example"]));
        using (var response = await up.GetAsync(port, elsewhere))
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);

        // An allowed name that resolves to this machine is refused when the relay connects.
        var byName = new UriBuilder(((ResolvedMedia.Remote)track.Media).Url) { Host = "localhost" }.Uri;
        var local = server.RegisterRemote(Media(track, hosts: ["localhost"], url: byName));
        using (var response = await up.GetAsync(port, local))
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // The unchanged count shows that neither refused request reached upstream.
        Assert.Equal(requests, up.Upstream.MediaRequestCount);
    }
}
