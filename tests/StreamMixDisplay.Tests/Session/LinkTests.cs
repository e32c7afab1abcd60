using StreamMixDisplay.Network;
using StreamMixDisplay.Tests.Helpers;
using Xunit;

namespace StreamMixDisplay.Tests.Session;

public class LinkTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task SilentPeerIsLostThenReconnected()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        var events = new List<string>();
        var reacked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var reconnecting = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Note(string e) { lock (events) events.Add(e); }
        receiver.OnLinkDegradedChanged += (_, degraded) => Note("degraded=" + degraded);
        receiver.OnConnectionLost += _ => Note("lost");
        receiver.OnAttemptEnded += (_, state, _, _, retry) => Note($"ended={state} retry={retry}");
        receiver.OnReconnectScheduled += (n, _, cause) => Note($"scheduled={n} {cause}");
        receiver.OnReconnectAttempt += n => { Note("attempt=" + n); reconnecting.TrySetResult(); };
        receiver.OnHandshakeAckReceived += (_, _) => { Note("acked"); if (reconnecting.Task.IsCompleted) reacked.TrySetResult(); };
        ulong first = receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        await ipad.AckAsync();

        Assert.NotNull((await ipad.ReceiveAsync("ping"))["seq"]);
        // The peer stays silent from here on; it answers only the reconnect's handshake.
        await reconnecting.Task.WaitAsync(Timeout);
        await ipad.AckAsync();
        await reacked.Task.WaitAsync(Timeout);

        string[] seen;
        lock (events) seen = [.. events];
        Assert.Equal(["acked", "degraded=True", "degraded=False", "lost", "ended=Lost retry=True"], seen[..5]);
        // The first retry fires at once, so its timer may raise the attempt before the schedule is told.
        Assert.Equal(["attempt=1", "scheduled=1 Lost"], seen[5..7].Order());
        Assert.Equal(["acked"], seen[7..]);
        Assert.NotEqual(first, receiver.AckedEpoch);
        Assert.False(receiver.IsAutoReconnecting);
    }

}

// A class of its own, so it runs beside the link test rather than after it.
public class VideoSilenceTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task StreamStopClearsSilence()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        var silenceChanged = new SemaphoreSlim(0);
        receiver.OnVideoSilenceChanged += _ => silenceChanged.Release();
        ulong epoch = receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        await ipad.AckAsync();
        ipad.SendUnit(1, 0, FakeIpad.AccessUnit());

        // The link is kept alive while stream 0 sends nothing more, until it is reported silent.
        using var cts = new CancellationTokenSource(Timeout);
        async Task KeepAliveWhile(Func<bool> condition)
        {
            while (condition())
            {
                ipad.Send(new { type = "pong", seq = 0 });
                await silenceChanged.WaitAsync(500, cts.Token);
            }
        }
        await KeepAliveWhile(() => !receiver.IsVideoSilent);
        ipad.Send(new { type = "stream_stop", streams = new[] { 0 }, reason = "user" });
        await KeepAliveWhile(() => receiver.IsVideoSilent);
        Assert.Equal(epoch, receiver.AckedEpoch);
        Assert.False(receiver.IsVideoSilent);
    }
}

// A class of its own, so it runs beside the link test rather than after it.
public class ReconnectRejectTests
{
    [Fact]
    public async Task RejectOtherThanOccupiedEndsTheLoop()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        var ended = new TaskCompletionSource<(AttemptState, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
        receiver.OnAttemptEnded += (_, state, _, origin, retry) =>
        {
            if (origin == AttemptOrigin.AutoReconnect) ended.TrySetResult((state, retry));
        };
        receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        await ipad.AckAsync();
        // The peer stays silent until the link is lost, then rejects the loop's handshake.
        var request = await ipad.ReceiveAsync("handshake_request", seconds: 15);
        ipad.Send(new { type = "handshake_reject", seq = (int)request["seq"]!, reason = "busy" });
        Assert.Equal((AttemptState.Rejected, false), await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(receiver.IsAutoReconnecting);
    }
}
