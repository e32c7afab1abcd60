using System.Text.Json.Nodes;
using InvidiousStandIn;
using StreamMixDisplay.Network;
using StreamMixDisplay.Services;
using StreamMixDisplay.Services.RemoteSource;
using StreamMixDisplay.Tests.Helpers;
using Xunit;

namespace StreamMixDisplay.Tests.ReceiverApi;

/// <summary>IpadSearchSettings is process-wide, so these tests run apart from all others.</summary>
[CollectionDefinition(nameof(IpadSearchSettings), DisableParallelization = true)]
public sealed class IpadSearchSettingsCollection;

/// <summary>
/// LocalVideoBroadcaster joined as App.xaml.cs:1024-1031 joins it, with the stand-in Invidious server
/// as the only instance, a local folder, and a test iPad on 127.0.0.1 that keeps the link alive.
/// </summary>
internal sealed class ReceiverRig : IAsyncDisposable
{
    public static readonly string[] Features = ["load_video", "remote_source", "load_video_ack"];

    public readonly string Folder = Directory.CreateTempSubdirectory("receiver-api-").FullName;
    public readonly FakeIpad Ipad = new();
    public readonly UdpReceiver Udp = new();
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    public StandInServer Invidious = null!;
    public InvidiousInstanceManager Instances = null!;
    public LocalVideoBroadcaster Broadcaster = null!;
    public SessionTokenStore Tokens = null!;
    private readonly object _ui = new();
    private readonly CancellationTokenSource _stop = new();

    public static async Task<ReceiverRig> StartAsync()
    {
        var rig = new ReceiverRig();
        rig.Invidious = await StandInServer.StartAsync();
        var trusting = new HttpClient(rig.Invidious.CreateTrustingHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        rig.Instances = new InvidiousInstanceManager(Path.Combine(rig.Folder, "invidious.json"), trusting);
        await rig.Instances.ApplyAsync([new InvidiousInstance(rig.Invidious.Instance)], false, persist: false, healthCheck: false);
        var source = new InvidiousVideoSource(rig.Instances, trusting);
        // The UI thread is played by a lock: posted actions run one at a time, at once.
        rig.Broadcaster = new LocalVideoBroadcaster(rig.Udp, action => { lock (rig._ui) action(); return true; }, () => Task.CompletedTask,
            (server, sessionTokens) =>
            {
                rig.Tokens = sessionTokens;
                var preparer = new RemoteVideoPreparer(server, source);
                return (new ReceiverApiService(server, preparer, sessionTokens, source, rig.Instances), preparer);
            });
        return rig;
    }

    public string AddFile(string name, int size = 4096)
    {
        var path = Path.Combine(Folder, name);
        var bytes = new byte[size];
        new Random(name.GetHashCode()).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Connects to the test iPad, acks as <paramref name="peerId"/>, and waits until the broadcaster can send
    /// and its announce loop has created the server and with it the session tokens.
    /// </summary>
    public async Task ConnectAsync(string peerId = "peer-1")
    {
        Udp.BeginAttempt("127.0.0.1", Ipad.Port, AttemptOrigin.User);
        var request = await Ipad.ReceiveAsync("handshake_request");
        Ipad.Send(new Dictionary<string, object?>
        {
            ["type"] = "handshake_ack", ["seq"] = (int)request["seq"]!, ["device"] = "Test iPad", ["mode"] = "mix",
            ["peerID"] = peerId, ["sessionID"] = "session-" + peerId, ["linkID"] = (string?)request["linkID"],
            ["protocolVersion"] = 3, ["features"] = Features,
        });
        await Until(() => Broadcaster.Availability == SenderAvailability.Available && Udp.AckedEpoch is not null && Tokens is not null);
        _ = KeepAliveAsync();
    }

    // Any datagram from the peer counts as life; silence of 5 s would end the attempt.
    private async Task KeepAliveAsync()
    {
        try
        {
            for (int seq = 1; ; seq++)
            {
                await Task.Delay(1000, _stop.Token);
                Ipad.Send(new { type = "ping", seq });
            }
        }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>The announced session token (waits for a source_endpoint other than <paramref name="not"/>).</summary>
    public async Task<JsonObject> EndpointAsync(string? not = null)
    {
        while (true)
        {
            var endpoint = await Ipad.ReceiveAsync("source_endpoint", seconds: 15);
            if ((string?)endpoint["session_token"] != not) return endpoint;
        }
    }

    public Task<HttpResponseMessage> GetAsync(string pathAndQuery)
        => Http.GetAsync($"http://127.0.0.1:{Broadcaster.Server.EnsureReady()}{pathAndQuery}");

    /// <summary>GET /route with the current session token unless <paramref name="token"/> is given.</summary>
    public async Task<(int Status, JsonObject Body)> ApiAsync(string route, string query, string? token = null)
    {
        using var response = await GetAsync($"/{route}?session_token={Uri.EscapeDataString(token ?? Tokens.Current)}&{query}");
        return ((int)response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject());
    }

    public static async Task Until(Func<bool> condition, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        Broadcaster.Dispose();
        Udp.Dispose();
        Instances.Dispose();
        Ipad.Dispose();
        Http.Dispose();
        await Invidious.DisposeAsync();
        IpadSearchSettings.Apply(AppConfig.ReceiverApi.IPadSearchSourceYoutube, null);
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
