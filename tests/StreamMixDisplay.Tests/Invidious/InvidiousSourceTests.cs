/*
 * Tests the Invidious-backed search, item fetch, instance failover, settings persistence and
 * thumbnail fetch against one StandInServer that StandInFixture shares across the whole class.
 * Each test builds its own InvidiousInstanceManager and InvidiousVideoSource through CreateAsync,
 * with HttpClients from the server's trusting handler and the manager's settings file in a
 * per-test temp folder. Every client and manager made that way is kept in _owned so Dispose can
 * free them before it deletes the folder. Failover tests pair the live server with hosts from
 * DeadHost, whose loopback ports were open a moment and are then closed, so connecting to them is
 * refused.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using InvidiousStandIn;
using StreamMixDisplay.Services.RemoteSource;
using Xunit;

namespace StreamMixDisplay.Tests.Invidious;

/// <summary>One stand-in Invidious server for the tests of this class.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    /// <summary>
    /// Stays null until xUnit awaits InitializeAsync, which it does before any test of the class
    /// gets the fixture; DisposeAsync runs after the last of them.
    /// </summary>
    public StandInServer Server { get; private set; } = null!;
    public async Task InitializeAsync() => Server = await StandInServer.StartAsync();
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

/// <summary>
/// xUnit makes a new instance of this class for each test but one fixture for all of them, so _dir
/// and _owned are per test while the server is shared.
/// </summary>
public sealed class InvidiousSourceTests : IClassFixture<StandInFixture>, IDisposable
{
    private readonly StandInServer _server;
    /// <summary>
    /// The field initializer runs once per test instance, so each test gets a fresh folder for its
    /// invidious.json.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("smd-invidious-").FullName;
    private readonly List<IDisposable> _owned = new();

    public InvidiousSourceTests(StandInFixture fixture) => _server = fixture.Server;

    public void Dispose()
    {
        // The owned clients and managers are disposed first, then the folder holding the settings
        // file is removed.
        foreach (var d in _owned) d.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>A manager on its own settings file with the given user hosts and the default fallback off,
    /// and a source, both with clients that trust the stand-in's certificate.</summary>
    private async Task<(InvidiousInstanceManager Manager, InvidiousVideoSource Source)> CreateAsync(params string[] hosts)
    {
        // An infinite timeout replaces HttpClient's default of 100 s, so a request ends only when
        // it completes, fails or is cancelled.
        var managerHttp = new HttpClient(_server.CreateTrustingHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        var sourceHttp = new HttpClient(_server.CreateTrustingHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        var manager = new InvidiousInstanceManager(Path.Combine(_dir, "invidious.json"), managerHttp);
        _owned.AddRange([managerHttp, sourceHttp, manager]);
        // The false turns the default fallback off, so only the given hosts are candidates, and
        // persist: false leaves invidious.json unwritten; healthCheck keeps its default, and the
        // failover tests below rely on it to choose a live current instance.
        await manager.ApplyAsync(hosts.Select(h => new InvidiousInstance(h)).ToArray(), false, persist: false);
        return (manager, new InvidiousVideoSource(manager, sourceHttp));
    }

    /// <summary>
    /// Port 0 makes the OS pick a free port; stopping the listener frees it again, so a connection
    /// is refused unless something else claims that port in the meantime.
    /// </summary>
    private static string DeadHost()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "127.0.0.1:" + port;
    }

    [Fact]
    public async Task KeywordSearchReturnsMatchingVideos()
    {
        var (_, source) = await CreateAsync(_server.Instance);
        var items = await source.SearchAsync("  channel B ", "op", CancellationToken.None);

        Assert.Equal(["DrumLoop120", "NightCity01"], items.Select(i => i.VideoId));
        // Index 1 is NightCity01, as the assertion above fixed the order.
        var night = items[1];
        Assert.Equal("Night City Walk", night.Title);
        Assert.Equal("Stand-in Channel B", night.Author);
        Assert.Equal(95, night.LengthSeconds);
        // The thumbnail URL is absolute, built on the instance's host with https and the
        // medium.bmp path.
        Assert.Equal(new Uri($"https://{_server.Instance}/vi/NightCity01/medium.bmp"), night.ThumbnailUrl);
    }

    [Fact]
    public async Task FetchItemOfKnownIdAndOfInvalidId()
    {
        var (_, source) = await CreateAsync(_server.Instance);
        var item = await source.FetchItemAsync("SunsetDrive", "op", CancellationToken.None);
        Assert.Equal(("Sunset Drive (synthwave mix)", "Stand-in Channel A", 180), (item.Title, item.Author, item.LengthSeconds));

        // The slash makes the id invalid, and the failure must come as a VideoSourceException of
        // kind InvalidVideoId.
        var error = await Assert.ThrowsAsync<VideoSourceException>(() => source.FetchItemAsync("not/a-video", "op", CancellationToken.None));
        Assert.Equal(VideoSourceErrorKind.InvalidVideoId, error.Kind);
    }

    /// <summary>
    /// Every accepted id is 11 characters long and may contain '-' and '_'; plain words, a
    /// non-YouTube host and the five-character "short" all give null.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/watch?v=SunsetDrive&t=10", "SunsetDrive")]
    [InlineData("youtu.be/SunsetDrive?si=x", "SunsetDrive")]
    [InlineData("https://youtube.com/shorts/Night-City_", "Night-City_")]
    [InlineData("https://www.youtube.com/embed/SunsetDrive", "SunsetDrive")]
    [InlineData("https://m.youtube.com/live/SunsetDrive?feature=share", "SunsetDrive")]
    [InlineData("sunset drive", null)]
    [InlineData("https://example.com/watch?v=SunsetDrive", null)]
    [InlineData("https://www.youtube.com/watch?v=short", null)]
    public void UrlParserFindsTheVideoIdOfEachLinkForm(string text, string? expected)
        => Assert.Equal(expected, YouTubeUrlParser.VideoIdFromUrlText(text));

    [Fact]
    public async Task ApplyWithDeadInstanceFirstMakesTheLiveOneCurrent()
    {
        // The dead host is listed first, yet after ApplyAsync the live server must be current, and
        // a search through it must work.
        var (manager, source) = await CreateAsync(DeadHost(), _server.Instance);
        Assert.Equal(_server.Instance, manager.CurrentInstance.Host);
        Assert.NotEmpty(await source.SearchAsync("drive", "op", CancellationToken.None));
    }

    [Fact]
    public async Task SearchFailsOverFromAnInstanceThatDiedAfterTheCheck()
    {
        // A second server is listed first so that it passes the check and becomes current;
        // disposing it afterwards makes it die only after the check.
        var other = await StandInServer.StartAsync();
        var (manager, source) = await CreateAsync(other.Instance, _server.Instance);
        Assert.Equal(other.Instance, manager.CurrentInstance.Host);
        await other.DisposeAsync();

        // The search must move on to the fixture's server, and the manager must then report that
        // server as current.
        var items = await source.SearchAsync("drum", "op", CancellationToken.None);
        Assert.Equal("DrumLoop120", Assert.Single(items).VideoId);
        Assert.Equal(_server.Instance, manager.CurrentInstance.Host);
    }

    [Fact]
    public async Task SearchWithAllInstancesDeadFailsAsAllInstancesFailed()
    {
        // With both hosts dead and the fallback off, nothing is left to try.
        var (_, source) = await CreateAsync(DeadHost(), DeadHost());
        var error = await Assert.ThrowsAsync<VideoSourceException>(() => source.SearchAsync("drive", "op", CancellationToken.None));
        Assert.Equal(VideoSourceErrorKind.AllInstancesFailed, error.Kind);
    }

    [Fact]
    public async Task SaveToDiskWritesWhatANewManagerLoads()
    {
        // The saved subfolder does not exist yet, so saving has to create it.
        var path = Path.Combine(_dir, "saved", "invidious.json");
        // With healthCheck: false these unreachable hosts are stored as given, each with a
        // different ProxyPolicy.
        var instances = new[] { new InvidiousInstance("127.0.0.1:9", ProxyPolicy.ProxyOnly), new InvidiousInstance("example.org/sub", ProxyPolicy.DirectOnly) };
        // The using block disposes the writing manager before a second one loads the same file.
        using (var manager = new InvidiousInstanceManager(path))
            await manager.ApplyAsync(instances, false, persist: true, healthCheck: false);

        using var loaded = new InvidiousInstanceManager(path);
        // The loaded list is compared element by element with the instances that were saved.
        Assert.Equal(instances, loaded.EditableUserInstances);
        Assert.False(loaded.IsDefaultFallbackEnabled);
    }

    [Fact]
    public async Task ThumbnailFetcherReturnsTheBytesAndNullForAMissingOne()
    {
        var (manager, source) = await CreateAsync(_server.Instance);
        var item = await source.FetchItemAsync("DrumLoop120", "op", CancellationToken.None);
        var fetcher = new UiThumbnailFetcher(manager);

        var bytes = await fetcher.FetchAsync(item.ThumbnailUrl!, CancellationToken.None);
        // A BMP file starts with the two bytes "BM", so the first two bytes show that the image
        // itself came back.
        Assert.Equal("BM"u8.ToArray(), bytes![..2]);
        // A thumbnail that does not exist comes back as null rather than as an exception.
        Assert.Null(await fetcher.FetchAsync(new Uri($"https://{_server.Instance}/vi/Missing0000/medium.bmp"), CancellationToken.None));
    }
}
