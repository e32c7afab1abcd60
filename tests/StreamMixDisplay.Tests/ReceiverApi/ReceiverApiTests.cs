/*
 * Drives the receiver API end to end through ReceiverRig: a LocalVideoBroadcaster linked to a fake
 * iPad over UDP, its HTTP server, the session tokens, a local folder and the StandInServer as the
 * Invidious instance. Each test starts its own rig and disposes it, and the IpadSearchSettings
 * collection keeps these tests apart from others that change the process-wide search settings. The
 * tests cover loading a file to a deck, the endpoint announcement, token checks on search,
 * resolving local and YouTube ids, how many resolved URLs each deck keeps, BPM answers for local
 * ids, and token revocation when the peer changes.
 */
using StreamMixDisplay.Services;
using StreamMixDisplay.Services.RemoteSource;
using Xunit;

namespace StreamMixDisplay.Tests.ReceiverApi;

/// <summary>
/// The collection runs with parallelization disabled, because IpadSearchSettings is shared by the
/// whole process.
/// </summary>
[Collection(nameof(IpadSearchSettings))]
public class ReceiverApiTests
{
    [Fact]
    public async Task LoadFileToDeckASendsServedUrlAndReadyAckMovesStatus()
    {
        await using var rig = await ReceiverRig.StartAsync();
        // AddFile fills the file with random bytes seeded from the name's hash.
        var path = rig.AddFile("clip.mp4", 100_000);
        await rig.ConnectAsync();

        // Sends load_video over UDP to the fake iPad; the title there is the file name without its
        // extension.
        await rig.Broadcaster.LoadFileAsync(path, LoadTarget.A);
        var load = await rig.Ipad.ReceiveAsync("load_video");
        Assert.Equal("A", (string?)load["target"]);
        Assert.Equal("clip", (string?)load["title"]);
        string url = (string)load["url"]!;
        // The URL in the message is absolute, since rig.Http has no base address; fetching it must
        // give the file's bytes.
        Assert.Equal(File.ReadAllBytes(path), await rig.Http.GetByteArrayAsync(url));
        // Until the iPad acknowledges it, the deck stays Awaiting.
        Assert.Equal(PlaybackState.Awaiting, rig.Broadcaster.Snapshot(LoadTarget.A).Playback);

        // The ack echoes the deck and the URL with status ready, and Until then polls for up to 10
        // s for the change to Ready.
        rig.Ipad.Send(new { type = "load_video_ack", target = "A", url, status = "ready" });
        await ReceiverRig.Until(() => rig.Broadcaster.Snapshot(LoadTarget.A).Playback == PlaybackState.Ready);
    }

    [Fact]
    public async Task AnnouncesServerPortAndSessionToken()
    {
        await using var rig = await ReceiverRig.StartAsync();
        await rig.ConnectAsync();

        var endpoint = await rig.EndpointAsync();
        // The announced port and token must be those of the broadcaster's server and of the token
        // store.
        Assert.Equal(rig.Broadcaster.Server.Port, (int)endpoint["port"]!);
        Assert.Equal(rig.Tokens.Current, (string?)endpoint["session_token"]);
    }

    [Fact]
    public async Task SearchRefusesWrongTokenAndAnswersFromTheChosenSource()
    {
        await using var rig = await ReceiverRig.StartAsync();
        rig.AddFile("clip10 live.mp4");
        rig.AddFile("clip2 live.mov");
        rig.AddFile("clip3 studio.m4v");
        rig.AddFile("clip4 live.txt");
        await rig.ConnectAsync();
        // The source is set after ConnectAsync, before the first search.
        IpadSearchSettings.Apply(AppConfig.ReceiverApi.IPadSearchSourceLocalFiles, rig.Folder);

        // A wrong token is refused with 403.
        var (refused, _) = await rig.ApiAsync("search", "q=clip", token: "wrong");
        Assert.Equal(403, refused);

        // The '+' decodes to a space, so the query holds the two terms LIVE and clip; the .mov
        // file matches, the studio and .txt files do not, and clip2 comes before clip10 in natural
        // order.
        var (status, local) = await rig.ApiAsync("search", "q=LIVE+clip");
        Assert.Equal(200, status);
        Assert.Equal("localFiles", (string?)local["source"]);
        Assert.Equal(["clip2 live", "clip10 live"], local["items"]!.AsArray().Select(i => (string)i!["title"]!));
        Assert.All(local["items"]!.AsArray(), i => Assert.True(LocalVideoLibrary.IsLocalId((string?)i!["id"])));

        // The folder stays set, yet with the youtube source the search goes to the Invidious
        // instance.
        IpadSearchSettings.Apply(AppConfig.ReceiverApi.IPadSearchSourceYoutube, rig.Folder);
        var (youtubeStatus, youtube) = await rig.ApiAsync("search", "q=drum");
        Assert.Equal(200, youtubeStatus);
        var item = Assert.Single(youtube["items"]!.AsArray());
        Assert.Equal("DrumLoop120", (string?)item!["id"]);
        // The duration is read as a JSON number.
        Assert.Equal(64, (double)item["duration"]!);
    }

    [Fact]
    public async Task ResolveServesLocalFileAndYouTubeVideo()
    {
        await using var rig = await ReceiverRig.StartAsync();
        var path = rig.AddFile("set.mp4", 50_000);
        await rig.ConnectAsync();
        IpadSearchSettings.Apply(AppConfig.ReceiverApi.IPadSearchSourceLocalFiles, rig.Folder);
        var (_, found) = await rig.ApiAsync("search", "q=set");
        string id = (string)found["items"]![0]!["id"]!;

        // Unlike load_video, the resolve answer carries a path and query, which rig.GetAsync
        // prefixes with the server's host and port.
        var (status, local) = await rig.ApiAsync("resolve", $"id={id}&deck=A");
        Assert.Equal(200, status);
        using (var served = await rig.GetAsync((string)local["url"]!))
            Assert.Equal(File.ReadAllBytes(path), await served.Content.ReadAsByteArrayAsync());

        // The stand-in's NightCity01 has only a progressive track, so its entry is that one file.
        var (remoteStatus, remote) = await rig.ApiAsync("resolve", "id=NightCity01&deck=B");
        Assert.Equal(200, remoteStatus);
        using var video = await rig.GetAsync((string)remote["url"]!);
        Assert.Equal(rig.Invidious.MediaBytes("NightCity01", 18), await video.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task ResolveKeepsTheLastThreeAnswersPerDeck()
    {
        await using var rig = await ReceiverRig.StartAsync();
        rig.AddFile("loop.mp4");
        await rig.ConnectAsync();
        IpadSearchSettings.Apply(AppConfig.ReceiverApi.IPadSearchSourceLocalFiles, rig.Folder);
        var (_, found) = await rig.ApiAsync("search", "q=loop");
        string id = (string)found["items"]![0]!["id"]!;

        var urls = new List<string>();
        // Four resolves of the same id on deck A, then one on deck B.
        for (int i = 0; i < 4; i++) urls.Add((string)(await rig.ApiAsync("resolve", $"id={id}&deck=A")).Body["url"]!);
        string onB = (string)(await rig.ApiAsync("resolve", $"id={id}&deck=B")).Body["url"]!;

        // Only the last three answers per deck stay served, so the first of the four on A is gone
        // while A's other three and B's one still give 200.
        using (var oldest = await rig.GetAsync(urls[0])) Assert.Equal(404, (int)oldest.StatusCode);
        foreach (var url in urls.Skip(1).Append(onB))
        {
            using var kept = await rig.GetAsync(url);
            Assert.Equal(200, (int)kept.StatusCode);
        }
    }

    [Fact]
    public async Task BpmOfLocalIdGivesTheCachesAnswer()
    {
        await using var rig = await ReceiverRig.StartAsync();
        rig.AddFile("beat.mp4");
        await rig.ConnectAsync();
        IpadSearchSettings.Apply(AppConfig.ReceiverApi.IPadSearchSourceLocalFiles, rig.Folder);
        var (_, found) = await rig.ApiAsync("search", "q=beat");
        string id = (string)found["items"]![0]!["id"]!;

        // No FFmpeg 7 here: the analysis of these bytes finds no tempo, a settled answer that the
        // cache then gives from memory.
        for (int ask = 0; ask < 2; ask++)
        {
            // Both asks give status done with a null bpm, showing that the second comes from the
            // cache.
            var (status, bpm) = await rig.ApiAsync("bpm", $"id={id}");
            Assert.Equal(200, status);
            Assert.Equal("done", (string?)bpm["status"]);
            Assert.Null(bpm["bpm"]);
        }
        // An id of the local shape that no search returned gives 404.
        var (unknown, _) = await rig.ApiAsync("bpm", "id=file-000000000000000000000000");
        Assert.Equal(404, unknown);
    }

    [Fact]
    public async Task PeerChangeRevokesTokensIssuedBeforeIt()
    {
        await using var rig = await ReceiverRig.StartAsync();
        rig.AddFile("deck.mp4");
        await rig.ConnectAsync("peer-1");
        // The first source_endpoint after connecting as peer-1 carries the token that will be
        // revoked.
        string oldToken = (string)(await rig.EndpointAsync())["session_token"]!;
        IpadSearchSettings.Apply(AppConfig.ReceiverApi.IPadSearchSourceLocalFiles, rig.Folder);
        var (_, found) = await rig.ApiAsync("search", "q=deck");
        string url = (string)(await rig.ApiAsync("resolve", $"id={found["items"]![0]!["id"]}&deck=A")).Body["url"]!;

        // Acking as peer-2 makes a new token; EndpointAsync(not: oldToken) skips announcements
        // that still carry the old one.
        await rig.ConnectAsync("peer-2");
        string newToken = (string)(await rig.EndpointAsync(not: oldToken))["session_token"]!;

        // The URL resolved under the old peer is no longer served, the old token is refused, and
        // the new one is accepted.
        using (var revoked = await rig.GetAsync(url)) Assert.Equal(404, (int)revoked.StatusCode);
        Assert.Equal(403, (await rig.ApiAsync("search", "q=deck", token: oldToken)).Status);
        Assert.Equal(200, (await rig.ApiAsync("search", "q=deck", token: newToken)).Status);
    }
}
