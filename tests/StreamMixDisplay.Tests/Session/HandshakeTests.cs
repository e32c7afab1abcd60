/*
 * Drives UdpReceiver's handshake against a FakeIpad peer on a local port, scripted one message at
 * a time. Each test starts an attempt with BeginAttempt, which returns the attempt's epoch. The
 * peer then reads the handshake_request to learn its seq and answers with an ack or a reject. The
 * test waits for receiver events through TaskCompletionSources with a ten-second limit. The tests
 * cover rejects that do or do not retry, a peer that gives no protocol version, verdicts carrying
 * a seq that was never sent, mode mismatches and change requests, and which streams raw mode
 * delivers.
 */
using StreamMixDisplay.Models;
using StreamMixDisplay.Network;
using StreamMixDisplay.Tests.Helpers;
using Xunit;

namespace StreamMixDisplay.Tests.Session;

public class HandshakeTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Continuations run asynchronously so a handler that completes the source does not run test
    /// code inline on the receiver's thread.
    /// </summary>
    private static TaskCompletionSource<T> Source<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Fact]
    public async Task OccupiedRejectRetriesOtherReasonEnds()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        var rejected = Source<(string By, bool Retry)>();
        receiver.OnHandshakeRejected += (_, by, retry) => rejected.TrySetResult((by, retry));
        receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        var request = await ipad.ReceiveAsync("handshake_request");
        // An occupied reject carries the other side's name and leaves the receiver retrying.
        ipad.Send(new { type = "handshake_reject", seq = (int)request["seq"]!, reason = "occupied", occupiedBy = "Other Mac" });
        Assert.Equal(("Other Mac", true), await rejected.Task.WaitAsync(Timeout));
        Assert.True(receiver.IsAutoReconnecting);

        // The handler captured the variable rather than the old source, so after this reassignment
        // it completes the new source.
        rejected = Source<(string By, bool Retry)>();
        var ended = Source<(AttemptState State, bool Retry)>();
        // Only the user's attempt is watched, because the first reject left auto-reconnect running
        // and its attempts can end too.
        receiver.OnAttemptEnded += (_, state, _, origin, retry) => { if (origin == AttemptOrigin.User) ended.TrySetResult((state, retry)); };
        receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        request = await ipad.ReceiveAsync("handshake_request");
        ipad.Send(new { type = "handshake_reject", seq = (int)request["seq"]!, reason = "busy" });
        // A busy reject has no occupiedBy, so the event gets an empty name, and retry is false.
        Assert.Equal(("", false), await rejected.Task.WaitAsync(Timeout));
        Assert.Equal((AttemptState.Rejected, false), await ended.Task.WaitAsync(Timeout));
        Assert.False(receiver.IsAutoReconnecting);
    }

    [Fact]
    public async Task LegacyAckArmsVersionGateAndDropsMedia()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        var version = Source<PeerVersionInfo>();
        var gate = Source<ulong>();
        receiver.OnPeerVersionResolved += (_, info) => version.TrySetResult(info);
        receiver.OnVideoVersionGateArmed += gate.SetResult;
        ulong epoch = receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        // An ack with no protocol version makes the peer Legacy, and the receiver arms the video
        // gate for this attempt's epoch.
        await ipad.AckAsync(protocolVersion: null);

        Assert.Equal(VersionCompatibility.Legacy, (await version.Task.WaitAsync(Timeout)).Compatibility);
        Assert.Equal(epoch, await gate.Task.WaitAsync(Timeout));
        Assert.True(receiver.IsVideoBlockedByVersion);
        var reader = receiver.GetChannelReader(0);
        ipad.SendUnit(1, 0, FakeIpad.AccessUnit());
        // The receive thread handles datagrams in order, so the pong shows the unit was handled.
        ipad.Send(new { type = "ping", seq = 1 });
        await ipad.ReceiveAsync("pong");
        // The unit on stream 0 was handled but dropped because of the version gate.
        Assert.False(reader.TryRead(out _));

        // A peer blocked by version is refused a mode change.
        ipad.Send(new { type = "mode_change_request", mode = "raw" });
        var response = await ipad.ReceiveAsync("mode_change_response");
        // The refusal reports the mode still in effect, mix.
        Assert.Equal((false, "mix"), ((bool)response["accepted"]!, (string?)response["mode"]));
    }

    [Fact]
    public async Task AckOrRejectWithUnsentSeqIsIgnored()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        ulong epoch = receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        int seq = (int)(await ipad.ReceiveAsync("handshake_request"))["seq"]!;
        // Both verdicts name seq + 7, which was never sent, so neither may end the attempt.
        ipad.Send(new { type = "handshake_reject", seq = seq + 7, reason = "busy" });
        ipad.Send(new { type = "handshake_ack", seq = seq + 7, mode = "mix", protocolVersion = 3 });
        // A ping before any verdict makes the receiver resend its handshake, after the two above.
        ipad.Send(new { type = "ping", seq = 1 });
        int resent = (int)(await ipad.ReceiveAsync("handshake_request"))["seq"]!;
        // The attempt is still live and nothing has been acked.
        Assert.True(receiver.IsAttemptLive(epoch));
        Assert.Null(receiver.AckedEpoch);
        ipad.Send(new { type = "handshake_ack", seq = resent, mode = "mix", protocolVersion = 3 });
        ipad.Send(new { type = "ping", seq = 2 });
        while ((int)(await ipad.ReceiveAsync("pong"))["seq"]! != 2) { } // the first ping's pong is still queued
        // Only the ack with the resent seq is accepted, for the original epoch.
        Assert.Equal(epoch, receiver.AckedEpoch);
    }

    [Fact]
    public async Task AckOrPingWithOtherModeRaisesMismatch()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        var mismatch = Source<(ulong Epoch, StreamMode Mode, bool Explicit)>();
        receiver.OnPeerModeMismatch += (e, mode, isExplicit) => mismatch.TrySetResult((e, mode, isExplicit));
        ulong epoch = receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        // The receiver is in mix mode, so an ack naming raw raises a mismatch that is not marked
        // explicit.
        await ipad.AckAsync(mode: "raw");
        Assert.Equal((epoch, StreamMode.Raw, false), await mismatch.Task.WaitAsync(Timeout));

        mismatch = Source<(ulong Epoch, StreamMode Mode, bool Explicit)>();
        // A new attempt has a new epoch, and the mismatch raised by a ping's mode must carry that
        // new epoch.
        epoch = receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        await ipad.AckAsync(mode: "mix");
        ipad.Send(new { type = "ping", seq = 1, mode = "raw" });
        Assert.Equal((epoch, StreamMode.Raw, false), await mismatch.Task.WaitAsync(Timeout));
    }

    [Fact]
    public async Task ModeChangeRequestIsAnsweredWithResponse()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        // As App does on an accepted request: switch the mode, then answer for that epoch.
        receiver.OnPeerModeMismatch += (epoch, mode, isExplicit) =>
        {
            // Mismatches from acks or pings are ignored here; only an explicit request is
            // answered.
            if (!isExplicit) return;
            receiver.SetStreamMode(mode);
            receiver.SendModeChangeResponse(true, epoch);
        };
        receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        await ipad.AckAsync(mode: "mix");
        ipad.Send(new { type = "mode_change_request", mode = "raw" });

        var response = await ipad.ReceiveAsync("mode_change_response");
        Assert.True((bool)response["accepted"]!);
        Assert.Equal("raw", (string?)response["mode"]);
        // The response reports raw, and the receiver's mode has switched to match.
        Assert.Equal(StreamMode.Raw, receiver.CurrentStreamMode);
    }

    [Fact]
    public async Task RawModeDeliversStreamsOneAndTwoOnly()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        // Raw mode is set before the attempt so that it governs the ack and the channels.
        receiver.SetStreamMode(StreamMode.Raw);
        ulong epoch = receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        await ipad.AckAsync(mode: "raw");
        var readerA = receiver.GetChannelReader(1);
        var readerB = receiver.GetChannelReader(2);
        // Stream 0 has no reader in raw mode.
        Assert.Throws<ArgumentException>(() => receiver.GetChannelReader(0));

        byte[] mix = FakeIpad.AccessUnit(100), a = FakeIpad.AccessUnit(200), b = FakeIpad.AccessUnit(300);
        ipad.SendUnit(1, 0, mix);
        // Stream 1's unit is sent in two fragments and must come out reassembled, byte for byte.
        ipad.SendUnit(1, 1, a, fragments: 2);
        ipad.SendUnit(1, 2, b);
        using var cts = new CancellationTokenSource(Timeout);
        var itemA = await readerA.ReadAsync(cts.Token);
        var itemB = await readerB.ReadAsync(cts.Token);
        Assert.Equal([epoch, epoch], [itemA.Epoch, itemB.Epoch]);
        Assert.Equal(a, itemA.Data.ToArray());
        Assert.Equal(b, itemB.Data.ToArray());
        // The unit sent on stream 0 reaches neither reader, and each reader holds exactly one
        // item.
        Assert.False(readerA.TryRead(out _) || readerB.TryRead(out _));
    }
}
