/*
 * Tests the connect path over loopback. FakeIpad acks the receiver's handshake, then a unit sent
 * in two fragments must come out whole on stream 0's channel, tagged with the epoch from
 * BeginAttempt.
 */
using StreamMixDisplay.Network;
using StreamMixDisplay.Tests.Helpers;
using Xunit;

namespace StreamMixDisplay.Tests;

public class ConnectTests
{
    [Fact]
    public async Task AckedSenderDeliversAccessUnitOnMixChannel()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        ulong epoch = receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        await ipad.AckAsync();
        // A new attempt replaces the channels, so the reader is taken after it starts.
        var reader = receiver.GetChannelReader(0);
        var unit = FakeIpad.AccessUnit();
        ipad.SendUnit(1, 0, unit, fragments: 2);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var item = await reader.ReadAsync(cts.Token);
        Assert.Equal(epoch, item.Epoch);
        Assert.Equal(unit, item.Data.ToArray());
    }
}
