/*
 * Checks which UDP media datagrams reach channel 0 after a user-started attempt has been
 * acknowledged. Four malformed datagrams go straight over the fake iPad's socket, then one valid
 * access unit and one with a much older sequence. A ping answered by a pong is awaited before
 * reading, giving the earlier datagrams time to arrive. Exactly the valid unit should come out,
 * with nothing after it.
 */
using System.Buffers.Binary;
using StreamMixDisplay.Network;
using StreamMixDisplay.Tests.Helpers;
using Xunit;

namespace StreamMixDisplay.Tests.Session;

public class MediaRulesTests
{
    private static byte[] Datagram(ulong sequence, byte index, byte count, uint nalLength, int payload)
    {
        // The header is 15 bytes and its last byte stays zero; the payload bytes after it are all
        // zero too.
        var datagram = new byte[15 + payload];
        BinaryPrimitives.WriteUInt64BigEndian(datagram, sequence);
        datagram[8] = index;
        datagram[9] = count;
        // nalLength sits at offset 10, separate from the real payload size, so a test can make the
        // two disagree.
        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(10), nalLength);
        return datagram;
    }

    [Fact]
    public async Task MalformedAndStaleMediaIsDropped()
    {
        using var ipad = new FakeIpad();
        using var receiver = new UdpReceiver();
        receiver.BeginAttempt("127.0.0.1", ipad.Port, AttemptOrigin.User);
        await ipad.AckAsync();
        var reader = receiver.GetChannelReader(0);
        void Raw(byte[] d) => ipad.Socket.Send(d, d.Length, ipad.Receiver);

        Raw(new byte[10]);                         // shorter than the header
        Raw(Datagram(100, 0, 1, 50, 40));          // single fragment whose length disagrees
        Raw(Datagram(101, 0, 1, 1266, 1266));      // payload over 1265 bytes
        Raw(Datagram(102, 1, 1, 40, 40));          // index outside its count
        var unit = FakeIpad.AccessUnit();
        ipad.SendUnit(500, 0, unit);
        // Sequence 300 arrives after 500 has already been accepted.
        ipad.SendUnit(300, 0, FakeIpad.AccessUnit(80)); // far behind the high-water: stale
        ipad.Send(new { type = "ping", seq = 1 });
        await ipad.ReceiveAsync("pong");

        Assert.True(reader.TryRead(out var item));
        Assert.Equal(unit, item.Data.ToArray());
        Assert.False(reader.TryRead(out _));
    }
}
