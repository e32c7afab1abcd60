using InvidiousStandIn;
using StreamMixDisplay.Network;
using StreamMixDisplay.Services.RemoteSource;
using Xunit;

namespace StreamMixDisplay.Tests.Relay;

/// <summary>
/// The stand-in Invidious server as the relay's upstream and an InvidiousVideoSource on it, shared
/// by the relay tests, which run one after another. Test helper.
/// </summary>
public sealed class StandInUpstream : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("smd-relay-").FullName;
    private InvidiousInstanceManager _instances = null!;

    public StandInServer Upstream { get; private set; } = null!;

    internal InvidiousVideoSource Source { get; private set; } = null!;

    public HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>A new, empty folder for one test's disk cache.</summary>
    public string NewFolder() => Directory.CreateDirectory(Path.Combine(_folder, Guid.NewGuid().ToString("N"))).FullName;

    public async Task InitializeAsync()
    {
        Upstream = await StandInServer.StartAsync();
        var http = new HttpClient(Upstream.CreateTrustingHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        _instances = new InvidiousInstanceManager(Path.Combine(_folder, "invidious.json"), http);
        await _instances.ApplyAsync([new InvidiousInstance(Upstream.Instance)], defaultFallbackEnabled: false, persist: false);
        Source = new InvidiousVideoSource(_instances, http);
    }

    /// <summary>A started server whose relay uses the given chunk size and cache (none when null).</summary>
    internal static LocalVideoHttpServer Serve(long chunkSize = 64 * 1024, RelayDiskCache? cache = null)
    {
        var server = new LocalVideoHttpServer(new RemoteMediaRelay(chunkSize, cache: cache, useCache: cache is not null, cacheEnabled: () => true));
        server.EnsureReady();
        return server;
    }

    internal async Task<ResolvedTrack> TrackAsync(string videoId, int itag) =>
        (await Source.ResolveAsync(videoId, "test", CancellationToken.None)).Adaptive
            .Single(t => t.Identity.Itag == itag);

    public async Task<HttpResponseMessage> GetAsync(int port, string path, string? range = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/{path}");
        if (range is not null) request.Headers.TryAddWithoutValidation("Range", range);
        return await Client.SendAsync(request);
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        _instances.Dispose();
        await Upstream.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }
}

[CollectionDefinition("StandIn")]
public sealed class StandInCollection : ICollectionFixture<StandInUpstream>;
