using System.Globalization;
using System.Net.Sockets;
using System.Text;
using IO = System.IO;
using StreamMixDisplay.Services.RemoteSource;

namespace StreamMixDisplay.Network;

/// <summary>The bodies: a local file's bytes, and relayed media by token.</summary>
internal sealed partial class LocalVideoHttpServer
{
    /// <summary>
    /// Sends contentLength bytes of the open file from start. Before each piece the handle must
    /// still have the length and write time it had when the headers went out, and the verifier
    /// must still pass; otherwise the connection ends short, so a changed file is never served.
    /// </summary>
    private async Task StreamBodyAsync(
        NetworkStream stream,
        IO.FileStream file,
        string filePath,
        Func<string, bool>? verify,
        long size,
        DateTime modified,
        long start,
        long contentLength,
        Request request,
        CancellationToken stopToken)
    {
        var buffer = new byte[(int)Math.Min(AppConfig.Relay.SendChunkBytes, contentLength)];
        var offset = start;
        var remaining = contentLength;
        while (remaining > 0)
        {
            int read;
            try
            {
                if (IO.RandomAccess.GetLength(file.SafeFileHandle) != size ||
                    IO.File.GetLastWriteTimeUtc(file.SafeFileHandle) != modified ||
                    (verify is not null && !verify(filePath)))
                {
                    LogRequestFail("file_changed", request.Status, request.Token, null);
                    return;
                }
                read = await IO.RandomAccess.ReadAsync(
                        file.SafeFileHandle, buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), offset, stopToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IO.IOException or UnauthorizedAccessException)
            {
                LogRequestFail("file_read_fail", request.Status, request.Token, ex);
                return;
            }
            if (read == 0)
            {
                LogRequestFail("file_short", request.Status, request.Token, null);
                return;
            }
            try
            {
                await SendAsync(stream, buffer.AsMemory(0, read), stopToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsSendFailure(ex, stopToken))
            {
                LogRequestAbort("send_fail", request.Token, request.Sent, ex);
                return;
            }
            request.Sent += read;
            NoteBytesSent(read);
            offset += read;
            remaining -= read;
        }
        NoteRequestComplete(request);
    }

    /// <summary>
    /// Serves relayed media. The length and, for GET, the first chunk are fetched before the
    /// headers, so a relay failure still becomes an HTTP status; a failure after that ends the
    /// body short.
    /// </summary>
    private async Task ServeRemoteCoreAsync(
        NetworkStream stream,
        string token,
        string method,
        string? rangeHeader,
        CancellationToken stopToken,
        CancellationTokenSource requestCts)
    {
        var relayToken = requestCts.Token;
        long total;
        long start;
        long end;
        byte[]? first = null;
        try
        {
            total = await _relay.TotalLengthAsync(token, relayToken).ConfigureAwait(false);
            if (rangeHeader is null)
            {
                (start, end) = (0, total - 1);
            }
            else if (ParseRange(rangeHeader, total) is { } range)
            {
                (start, end) = range;
            }
            else
            {
                LogRequestFail("range_invalid", 416, token, null);
                await SendRangeNotSatisfiableAsync(stream, total, stopToken).ConfigureAwait(false);
                return;
            }
            if (method == "GET")
            {
                first = await _relay.ChunkAsync(token, start / _relay.ChunkSize, relayToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException ex) when (relayToken.IsCancellationRequested)
        {
            LogRequestAbort(stopToken.IsCancellationRequested ? "stopped" : "client_gone", token, 0, ex);
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            var (code, reason) = RelayFailureStatus(ex);
            var kind = ex is RelayException relay ? relay.Kind.ToString() : ex.GetType().Name;
            LogRequestFail("relay_" + kind, code, token, ex);
            await SendSimpleStatusRawAsync(stream, code, reason, stopToken).ConfigureAwait(false);
            return;
        }

        var partial = rangeHeader is not null;
        var contentLength = end - start + 1;
        var head = new StringBuilder();
        head.Append(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
        head.Append("Content-Type: ").Append(SafeMediaType(_relay.ContentType(token))).Append("\r\n");
        head.Append("Content-Length: ").Append(contentLength.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        head.Append("Accept-Ranges: bytes\r\n");
        if (partial)
        {
            head.Append(CultureInfo.InvariantCulture, $"Content-Range: bytes {start}-{end}/{total}\r\n");
        }
        head.Append("Connection: close\r\n\r\n");
        var request = new Request { Method = method, Token = token, Status = partial ? 206 : 200 };
        try
        {
            await SendAsync(stream, Encoding.UTF8.GetBytes(head.ToString()), stopToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsSendFailure(ex, stopToken))
        {
            LogRequestAbort("send_fail", token, 0, ex);
            return;
        }
        if (first is null)
        {
            NoteRequestComplete(request);
            return;
        }

        var position = start;
        var index = start / _relay.ChunkSize;
        var chunk = first;
        while (true)
        {
            // The part of this chunk inside [position, end].
            var chunkStart = index * _relay.ChunkSize;
            var from = (int)(position - chunkStart);
            var count = (int)Math.Min(chunk.Length - from, end - position + 1);
            if (count <= 0)
            {
                LogRequestFail("relay_short_chunk", request.Status, token, null);
                return;
            }
            try
            {
                await SendAsync(stream, chunk.AsMemory(from, count), stopToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsSendFailure(ex, stopToken))
            {
                LogRequestAbort("send_fail", token, request.Sent, ex);
                return;
            }
            request.Sent += count;
            NoteBytesSent(count);
            position += count;
            if (position > end)
            {
                break;
            }
            index++;
            try
            {
                chunk = await _relay.ChunkAsync(token, index, relayToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (relayToken.IsCancellationRequested)
            {
                LogRequestAbort("client_gone", token, request.Sent, ex);
                return;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                LogRequestFail("relay_midstream", request.Status, token, ex);
                return;
            }
        }
        NoteRequestComplete(request);
    }

    /// <summary>The HTTP status for a relay failure that happens before the headers.</summary>
    internal static (int Code, string Reason) RelayFailureStatus(Exception error) => error switch
    {
        RelayException { Kind: RelayErrorKind.UnknownToken } => (404, "Not Found"),
        RelayException { Kind: RelayErrorKind.HostNotAllowed } => (403, "Forbidden"),
        RelayException { Kind: RelayErrorKind.Busy } => (503, "Service Unavailable"),
        TimeoutException => (504, "Gateway Timeout"),
        _ => (502, "Bad Gateway"),
    };
}
