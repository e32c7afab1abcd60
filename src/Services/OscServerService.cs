using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using StreamMixDisplay.Models;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Services;

/// <summary>
/// OSC server that listens for incoming OSC messages over UDP.
/// Parses OSC protocol directly and raises MessageReceived events.
/// </summary>
public class OscServerService : IDisposable
{
    private UdpClient? _listener;
    private Thread? _receiveThread;
    private volatile bool _running;
    private ServerState _state = ServerState.Stopped;

    public event Action<OscMessage>? MessageReceived;
    public event Action<ServerState>? StateChanged;

    public ServerState State
    {
        get => _state;
        private set
        {
            _state = value;
            StateChanged?.Invoke(value);
        }
    }

    public void Start(ServerConfiguration? config = null)
    {
        // Restarting always tears down any previous socket and thread first, so calling Start
        // twice never leaves two listeners bound to the port.
        Stop();

        var cfg = config ?? ServerConfiguration.Default;
        State = ServerState.Starting;

        try
        {
            // IPAddress.Parse throws on a host name or bad text; the catch below turns that into
            // the Failed state rather than an exception to the caller.
            var endpoint = new IPEndPoint(IPAddress.Parse(cfg.Host), cfg.Port);
            _listener = new UdpClient(endpoint);
            // Set before the thread starts, so ReceiveLoop does not see false and exit on its
            // first check.
            _running = true;

            _receiveThread = new Thread(ReceiveLoop)
            {
                IsBackground = true,
                Name = "OscServer",
                Priority = ThreadPriority.AboveNormal,
            };
            _receiveThread.Start();

            State = ServerState.Running;
            Log.Osc.Notice(
                $"osc_server_start host={cfg.Host} port={cfg.Port}");
        }
        catch (Exception ex)
        {
            Log.Osc.Fault(
                $"osc_server_fail host={cfg.Host} port={cfg.Port} {LogErrorFields.Fields(ex)}");
            State = ServerState.Failed;
            _listener?.Dispose();
            _listener = null;
        }
    }

    public void Stop()
    {
        // Nothing to do when never started or already stopped, which also keeps Dispose after Stop
        // from raising a second Stopped event.
        if (!_running && _listener == null)
        {
            return;
        }

        // Cleared before closing the socket, so the SocketException thrown out of the blocked
        // Receive is treated as shutdown and not logged.
        _running = false;
        _listener?.Close();
        _listener?.Dispose();
        _listener = null;

        // Bounded wait: the thread is a background thread, so if it is still inside a
        // MessageReceived handler after two seconds Stop returns anyway.
        _receiveThread?.Join(TimeSpan.FromSeconds(2));
        _receiveThread = null;

        State = ServerState.Stopped;
        Log.Osc.Notice("osc_server_stop");
    }

    private void ReceiveLoop()
    {
        var remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);

        while (_running)
        {
            try
            {
                if (_listener == null)
                {
                    break;
                }

                // Blocks until a datagram arrives; the only way to end this wait is closing the
                // socket from Stop.
                var data = _listener.Receive(ref remoteEndpoint);
                if (data.Length == 0)
                {
                    continue;
                }

                var message = ParseOscMessage(data, out var failReason);
                if (message != null)
                {
                    // Success (possibly after a run of parse failures).
                    if (LogThrottle.Reset("osc_parse_fail") is { } fails)
                    {
                        Log.Osc.Notice($"osc_parse_recovered after={fails}");
                    }
                    // Only advances the receive counter; the gate's result is discarded and
                    // nothing is logged per message.
                    _ = LogThrottle.Gate("osc_recv", every: 200);
                    // Handlers run on the receive thread, so a slow handler delays every later
                    // datagram.
                    MessageReceived?.Invoke(message);
                }
                else if (LogThrottle.Gate("osc_parse_fail", every: 60) is { } n)
                {
                    // Parse failures should be rare; a sudden run is not
                    // normal, but log rate-limited — never per datagram.
                    Log.Osc.Error(
                        $"osc_parse_fail reason={failReason} size_b={data.Length} occurrences={n}");
                }
            }
            catch (SocketException) when (!_running)
            {
                // Expected when closing
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Per-packet errors must never become a per-packet log stream.
                if (LogThrottle.Gate("osc_conn_fail", every: 60) is { } n)
                {
                    Log.Osc.Error(
                        $"osc_conn_fail {LogErrorFields.Fields(ex)} occurrences={n}");
                }
            }
        }
    }

    private static int Align4(int x)
    {
        // Rounds up to the next multiple of 4, e.g. 5 -> 8, 8 -> 8, 9 -> 12.
        return (x + 3) & ~3;
    }

    /// <summary>
    /// Parses an OSC message from raw bytes.
    /// OSC format: address pattern (null-terminated string) +
    /// type tag string (null-terminated, starting with ',') + arguments (big-endian).
    /// </summary>
    public static OscMessage? ParseOscMessage(byte[] data) => ParseOscMessage(data, out _);

    /// <summary>
    /// As above, additionally reporting why a datagram was rejected so the
    /// caller can count parse failures by reason (rate-limited logging).
    /// </summary>
    public static OscMessage? ParseOscMessage(byte[] data, out string failReason)
    {
        // Default reason for every null return that does not set a more specific one, including
        // the malformed blob case.
        failReason = "malformed";
        var offset = 0;

        // Read address pattern (null-terminated string, aligned to 4 bytes)
        var address = ReadString(data, ref offset);
        if (address == null)
        {
            return null;
        }

        // Read type tag string (starts with ',')
        var typeTag = ReadString(data, ref offset);
        // A message that ends right after the padded address is accepted with no arguments.
        if (typeTag == null)
        {
            // Some implementations may not have a type tag
            return new OscMessage(new OscAddress(address), Array.Empty<OscArgument>());
        }

        // Parse arguments based on type tags
        var args = new List<OscArgument>();
        for (var i = 1; i < typeTag.Length; i++) // Skip leading ','
        {
            switch (typeTag[i])
            {
                case 'i': // int32
                    // A numeric argument whose four bytes are cut off is skipped silently, and
                    // parsing carries on with the next tag.
                    if (offset + 4 <= data.Length)
                    {
                        var intVal = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
                        args.Add(new OscArgument.Int32Value(intVal));
                        offset += 4;
                    }
                    break;

                case 'f': // float32
                    if (offset + 4 <= data.Length)
                    {
                        var bits = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset, 4));
                        // Reinterprets the raw bits; a numeric conversion would change the value.
                        var floatVal = BitConverter.Int32BitsToSingle((int)bits);
                        // A non-finite OSC float can poison the control
                        // plane -- reject the datagram.
                        if (!float.IsFinite(floatVal))
                        {
                            failReason = "float_nonfinite";
                            return null;
                        }
                        args.Add(new OscArgument.FloatValue(floatVal));
                        offset += 4;
                    }
                    break;

                case 's': // string
                    var str = ReadString(data, ref offset);
                    // An unterminated or missing string argument is dropped without failing the
                    // datagram.
                    if (str != null)
                    {
                        args.Add(new OscArgument.StringValue(str));
                    }
                    break;

                case 'b': // blob (4-byte size + data)
                    if (offset + 4 <= data.Length)
                    {
                        var blobSize = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
                        offset += 4;
                        // A negative size or one running past the end rejects the whole datagram;
                        // a missing size field alone does not.
                        if (blobSize >= 0 && blobSize <= data.Length - offset)
                        {
                            var blob = new byte[blobSize];
                            Array.Copy(data, offset, blob, 0, blobSize);
                            args.Add(new OscArgument.BlobValue(blob));
                            offset += blobSize;
                            // Blob data is padded to 4 bytes, e.g. a 5-byte blob moves the offset
                            // by 4 + 8 = 12.
                            offset = Align4(offset);
                        }
                        else
                        {
                            // Malformed blob
                            return null;
                        }
                    }
                    break;

                // Any tag outside i, f, s and b, including argument-less tags such as T, F or N,
                // rejects the datagram.
                default:
                    // Unknown type tag
                    failReason = "unknown_type_tag";
                    return null;
            }
        }

        return new OscMessage(new OscAddress(address), args);
    }

    private static string? ReadString(byte[] data, ref int offset)
    {
        if (offset >= data.Length)
        {
            return null;
        }

        var end = offset;
        while (end < data.Length && data[end] != 0)
        {
            end++;
        }

        // No terminator before the end of data means the string is unterminated, so it is rejected
        // rather than read to the end.
        if (end >= data.Length)
        {
            return null;
        }

        var str = Encoding.UTF8.GetString(data, offset, end - offset);
        // Align to 4-byte boundary (including the null terminator)
        offset = Align4(end + 1);
        return str;
    }

    public void Dispose()
    {
        Stop();
    }
}
