/*
 * Runs an OscViewModel joined to a real OscServerService and UdpReceiver on loopback. A UdpClient
 * plays the mixing console and sends hand-built OSC datagrams to the server port, while FakeIpad
 * records the deck_state messages forwarded to the peer. The constructor picks a port and starts
 * the server. Each test connects the receiver before sending, since forwarding goes to a connected
 * peer. Dispose stops the server before the sockets are released.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StreamMixDisplay.Models;
using StreamMixDisplay.Network;
using StreamMixDisplay.Services;
using StreamMixDisplay.Tests.Helpers;
using StreamMixDisplay.ViewModels;
using Xunit;

namespace StreamMixDisplay.Tests.Session;

public sealed class OscTests : IDisposable
{
    private readonly FakeIpad _ipad = new();
    private readonly UdpReceiver _receiver = new();
    private readonly OscServerService _server = new();
    private readonly UdpClient _console = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly OscViewModel _vm;
    private readonly ushort _port;

    public OscTests()
    {
        // As App joins them; no DispatcherQueue exists here, so state changes apply on the raising thread.
        _vm = new OscViewModel(_server, _receiver);
        // Binding to port 0 lets the OS choose a port that is free at that moment; the probe is
        // disposed so the server can bind the same number.
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            _port = (ushort)((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        _vm.StartServer(new ServerConfiguration(_port, "127.0.0.1"));
    }

    private async Task ConnectAsync()
    {
        _receiver.BeginAttempt("127.0.0.1", _ipad.Port, AttemptOrigin.User);
        await _ipad.AckAsync();
    }

    // An OSC string: UTF-8, NUL-terminated, padded to 4 bytes.
    private static byte[] Padded(string s)
    {
        // Adding 4 and clearing the low two bits always leaves at least one NUL, for example "bpm"
        // (3 bytes) gives 4, "/deck/1/bpm" (11) gives 12 and a 4-byte string gives 8.
        var bytes = new byte[(Encoding.UTF8.GetByteCount(s) + 4) & ~3];
        Encoding.UTF8.GetBytes(s, bytes);
        return bytes;
    }

    private void SendOsc(string address, string tags, byte[] arguments)
    {
        // The type tag string starts with a comma, and the arguments follow it with no further
        // padding.
        byte[] message = [.. Padded(address), .. Padded("," + tags), .. arguments];
        _console.Send(message, message.Length, new IPEndPoint(IPAddress.Loopback, _port));
    }

    private void SendFloat(string address, float value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteSingleBigEndian(bytes, value);
        SendOsc(address, "f", bytes);
    }

    private void SendString(string address, string value) =>
        SendOsc(address, "s", Padded(value));

    [Fact]
    public async Task DeckMessagesReachThePeerAsDeckState()
    {
        Assert.Equal(ServerState.Running, _vm.ServerState);
        await ConnectAsync();
        SendFloat("/deck/1/bpm", 128.5f);
        var first = await _ipad.ReceiveAsync("deck_state");
        SendString("/deck/1/title", "Night Drive");
        var second = await _ipad.ReceiveAsync("deck_state");

        // The second deck_state still carries 128.5, so the state the peer gets builds up per deck
        // rather than holding only the latest field.
        Assert.Equal((1, 128.5), ((int)first["deck"]!, (double)first["bpm"]!));
        Assert.Equal((1, 128.5, "Night Drive"), ((int)second["deck"]!, (double)second["bpm"]!, (string?)second["title"]));
    }

    [Fact]
    public async Task UnsupportedTypeAndOutOfRangeBpmAreNotForwarded()
    {
        await ConnectAsync();
        // A valid bpm followed by a tag the parser does not take: the whole message is rejected.
        var bpm = new byte[4];
        BinaryPrimitives.WriteSingleBigEndian(bpm, 120f);
        SendOsc("/deck/1/bpm", "fT", bpm);
        SendFloat("/deck/1/bpm", 5000f);
        SendString("/deck/2/title", "After");

        // The deck_state awaited here is deck 2's, which shows that neither bpm message for deck 1
        // produced one.
        var state = await _ipad.ReceiveAsync("deck_state");
        Assert.Equal((2, 0.0), ((int)state["deck"]!, (double)state["bpm"]!));
        Assert.Equal(0f, _vm.DeckStates[1].MusicBPM);

        // A blob whose size field runs past the datagram is rejected, even where the sum overflows.
        var blob = new byte[4];
        // A size this close to int.MaxValue pushes the offset plus size beyond int range; the
        // parser must still return null.
        BinaryPrimitives.WriteInt32BigEndian(blob, int.MaxValue - 3);
        Assert.Null(OscServerService.ParseOscMessage([.. Padded("/deck/1/artwork"), .. Padded(",b"), .. blob]));
    }

    public void Dispose()
    {
        // The server is stopped first, while the receiver and fake iPad it forwards to still
        // exist.
        _vm.StopServer();
        _console.Dispose();
        _receiver.Dispose();
        _ipad.Dispose();
    }
}
