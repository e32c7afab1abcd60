/*
 * Plays the iPad end of the UDP session on a loopback socket. ReceiveAsync learns the receiver's
 * address from whatever arrives. Send and SendUnit reply to that address, so a handshake has to be
 * received (as AckAsync does) before anything is sent. Media datagrams carry a 15-byte header in
 * front of a slice of one length-prefixed access unit.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StreamMixDisplay.Tests.Helpers;

/// <summary>The iPad's side of the UDP session, on 127.0.0.1, as ../shared/protocol.md describes it.</summary>
internal sealed class FakeIpad : IDisposable
{
    /// <summary>
    /// Bound to port 0, so the system picks a free port, which Port reads back.
    /// </summary>
    public readonly UdpClient Socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    public IPEndPoint? Receiver { get; private set; }
    public int Port => ((IPEndPoint)Socket.Client.LocalEndPoint!).Port;

    /// <summary>Next JSON message, optionally of one type; other datagrams are skipped.</summary>
    public async Task<JsonObject> ReceiveAsync(string? type = null, double seconds = 5)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        while (true)
        {
            var result = await Socket.ReceiveAsync(cts.Token);
            // Each datagram updates the address, so later sends go to the most recent sender.
            Receiver = result.RemoteEndPoint;
            // Only datagrams that begin with '{' are parsed as JSON. Empty and binary datagrams
            // are skipped.
            if (result.Buffer.Length == 0 || result.Buffer[0] != (byte)'{') continue;
            var json = JsonNode.Parse(result.Buffer)!.AsObject();
            if (type is null || (string?)json["type"] == type) return json;
        }
    }

    public void Send(object message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        Socket.Send(bytes, bytes.Length, Receiver);
    }

    /// <summary>Waits for the handshake_request and acks it; returns the request.</summary>
    public async Task<JsonObject> AckAsync(string mode = "mix", int? protocolVersion = 3, string[]? features = null)
    {
        var request = await ReceiveAsync("handshake_request");
        var ack = new Dictionary<string, object?>
        {
            ["type"] = "handshake_ack", ["seq"] = (int)request["seq"]!, ["device"] = "Test iPad", ["mode"] = mode,
            ["peerID"] = "peer-1", ["sessionID"] = "session-1", ["linkID"] = (string?)request["linkID"],
        };
        // Passing null leaves protocolVersion out of the ack. Features are only added when given.
        if (protocolVersion is int v) ack["protocolVersion"] = v;
        if (features is not null) ack["features"] = features;
        Send(ack);
        return request;
    }

    /// <summary>Sends one length-prefixed access unit in `fragments` media datagrams.</summary>
    public void SendUnit(ulong sequence, byte streamId, byte[] unit, int fragments = 1)
    {
        // The fragment size is rounded up. With the default 604-byte unit and 2 fragments, size is
        // 302; with 3 fragments, the pieces are 202, 202 and 200.
        int size = (unit.Length + fragments - 1) / fragments;
        for (int i = 0; i < fragments; i++)
        {
            int offset = i * size, length = Math.Min(size, unit.Length - offset);
            // The header holds an 8-byte sequence, a fragment index, a fragment count, the 4-byte
            // total unit length and a stream id, which makes 15 bytes before the payload.
            var datagram = new byte[15 + length];
            BinaryPrimitives.WriteUInt64BigEndian(datagram, sequence);
            datagram[8] = (byte)i;
            datagram[9] = (byte)fragments;
            BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(10), (uint)unit.Length);
            datagram[14] = streamId;
            unit.AsSpan(offset, length).CopyTo(datagram.AsSpan(15));
            Socket.Send(datagram, datagram.Length, Receiver);
        }
    }

    /// <summary>An HEVC access unit: one IDR slice NAL behind a 4-byte big-endian length.</summary>
    public static byte[] AccessUnit(int payload = 600)
    {
        var unit = new byte[4 + payload];
        // The prefix holds the payload length and not the total. The default gives a 604-byte
        // unit.
        BinaryPrimitives.WriteUInt32BigEndian(unit, (uint)payload);
        unit[4] = 19 << 1; // nal_unit_type IDR_W_RADL
        // nuh_temporal_id_plus1 = 1, as in the scanner tests' NALs.
        unit[5] = 1;
        for (int i = 6; i < unit.Length; i++) unit[i] = (byte)(i * 7 + 1);
        return unit;
    }

    public void Dispose() => Socket.Dispose();
}
