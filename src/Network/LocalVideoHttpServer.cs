/*
 * Serves registered local files, in-memory HLS playlists, relayed remote media and a small JSON
 * API over HTTP/1.1, one request per connection, on a TCP listener that is bound lazily. Callers
 * register content and get back an uppercase GUID token, then request "/<token>" (or
 * "/<token>.m3u8" for playlists). ServeAsync reads the header and routes by path in the order API,
 * playlist, remote, file; every response ends with Connection: close. EnsureReady binds the
 * listener under _sync, and after a listener failure a delayed restart rebinds it, guarded by a
 * generation counter. Connections, file I/O per drive and overall, header size and idle times are
 * all capped, and request, failure and byte counts are gathered into periodic stats log lines.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Globalization;
using System.Linq;
using Buffers = System.Buffers;
using IO = System.IO;
using StreamMixDisplay.Services.RemoteSource;
using StreamMixDisplay.Utilities;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace StreamMixDisplay.Network;

internal sealed partial class LocalVideoHttpServer : IDisposable
{
    /// <summary>
    /// Guards the listener state: _listener, _port, _lastPort, _bindDual, _restartGeneration and
    /// _disposed. Methods whose names end in Locked expect this lock to be held.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Cancelled once, by Dispose. It ends the accept loop and pending restart delays, and it is
    /// linked into every per-request token.
    /// </summary>
    private readonly CancellationTokenSource _stopCts = new();
    /// <summary>
    /// Guards the four token registries (_files, _fileVerifiers, _remoteTokens, _playlists), which
    /// each request looks up together.
    /// </summary>
    private readonly object _registryLock = new();
    /// <summary>
    /// Maps a token, as it appears in the request path without the leading slash, to the local file
    /// path it serves.
    /// </summary>
    private readonly Dictionary<string, string> _files = new(StringComparer.Ordinal);
    /// <summary>
    /// Optional per-token check, run with the file path before serving. A false result answers 404
    /// file_changed.
    /// </summary>
    private readonly Dictionary<string, Func<string, bool>> _fileVerifiers = new(StringComparer.Ordinal);
    /// <summary>
    /// Tokens whose content is served by _relay instead of a file. Unregister uses membership here
    /// to decide whether the relay must be told.
    /// </summary>
    private readonly HashSet<string> _remoteTokens = new(StringComparer.Ordinal);
    private readonly RemoteMediaRelay _relay;
    private Socket? _listener;
    /// <summary>
    /// Current bound port. It is null before EnsureReady, after a listener failure until the
    /// restart succeeds, and after Dispose.
    /// </summary>
    private int? _port;
    /// <summary>
    /// Last port that was bound successfully. It is kept across failures so a restart first tries
    /// the same port, and it is used to detect a port change.
    /// </summary>
    private int? _lastPort;
    private bool _bindDual;
    /// <summary>
    /// Bumped by EnsureReady, Dispose and each listener failure. A delayed restart proceeds only if
    /// the value it captured is still current, so a manual start or a dispose voids any pending
    /// automatic restart.
    /// </summary>
    private int _restartGeneration;
    /// <summary>
    /// Live connection count, updated with Interlocked and compared against
    /// MaxConcurrentConnections.
    /// </summary>
    private int _activeConnections;
    private bool _disposed;

    // 접근 통계. 요청마다 항목 1건이 생기므로 한 건씩 로그로 남기지 않고 이
    // 주기만큼 모아 집계 1건으로 낸다. 재생 중에는 끝없이 늘어나는 수치다.
    private readonly object _statsLock = new();
    /// <summary>
    /// These counters are reset to zero by each EmitStats. Requests counts requests whose header
    /// arrived; fails counts every LogRequestFail call.
    /// </summary>
    private long _statsRequests;
    private long _statsFails;
    private long _statsBytes;
    /// <summary>
    /// Stopwatch timestamp of the last stats emission. 0 means no interval has started yet, and the
    /// first report only stamps it.
    /// </summary>
    private long _lastStatsTicks;

    // 파일 I/O 동시 실행 한도. 수신 동시성 한도(32)와 별개다: 그쪽은 TCP 연결
    // 수, 이쪽은 실제로 파일을 다루는 요청 수다 — 연결이 열려만 있는 경우와
    // 실제 I/O를 하는 경우는 다른 문제다.
    private const int MaxFileIoConcurrency = 16;
    /// <summary>
    /// Per-drive cap inside the overall one: with 8 reads in flight on one drive, a ninth on that
    /// drive is refused even though the total of 16 has not been reached.
    /// </summary>
    private const int MaxFileIoPerVolume = 8;
    private readonly object _ioLock = new();
    /// <summary>
    /// In-flight file requests, incremented and decremented under _ioLock by TryAcquireFileIo and
    /// ReleaseFileIo.
    /// </summary>
    private int _fileIoInFlight;
    /// <summary>
    /// Per-drive in-flight counts keyed by path root. Keys compare case-insensitively, so "c:\" and
    /// "C:\" share one count, and an entry is removed when it drops to zero.
    /// </summary>
    private readonly Dictionary<string, int> _fileIoByVolume =
        new(StringComparer.OrdinalIgnoreCase);

    public LocalVideoHttpServer(RemoteMediaRelay? relay = null)
    {
        // Without an injected relay the server creates its own; Dispose disposes the relay in
        // either case.
        _relay = relay ?? new RemoteMediaRelay();
    }

    /// <summary>
    /// Raised on a thread-pool thread with the new port when a bind lands on a port different from
    /// the previous one. It is never raised for the first start.
    /// </summary>
    public event Action<int>? PortChanged;

    /// <summary>
    /// Handles the API routes. It receives the route name (search, resolve or bpm), the decoded
    /// query map and a token that is cancelled if the client disconnects; while it is null those
    /// routes answer 404 api_unavailable.
    /// </summary>
    public Func<string, IReadOnlyDictionary<string, string>, CancellationToken, Task<ReceiverApiResponse>>? ApiHandler { get; set; }

    public int? Port
    {
        get { lock (_sync) return _port; }
    }

    /// <summary>
    /// True only while a listener exists and was bound as an IPv6 dual-mode socket that also
    /// accepts IPv4.
    /// </summary>
    public bool IsDualMode
    {
        get { lock (_sync) return _listener is not null && _bindDual; }
    }

    /// <summary>
    /// Starts the listener lazily and returns its port; repeated calls return the existing port. It
    /// throws once disposed, and a bind failure on both the preferred port and an OS-chosen port
    /// propagates to the caller.
    /// </summary>
    public int EnsureReady()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_port is int existing)
            {
                return existing;
            }

            // 수동 재시작: 백오프로 자동 재시도 중이던 타이머를 무효화한다.
            _restartGeneration++;
            return StartListenerLocked(preferredPort: _lastPort);
        }
    }

    /// <summary>
    /// Stores the path under a fresh uppercase GUID token and returns that token, so the same file
    /// registered twice gets two independent tokens. A verifier, if given, runs on every request
    /// before the file is opened.
    /// </summary>
    public string Register(string filePath, Func<string, bool>? verify = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        var token = Guid.NewGuid().ToString().ToUpperInvariant();
        lock (_registryLock)
        {
            _files[token] = filePath;
            if (verify is not null)
            {
                _fileVerifiers[token] = verify;
            }
        }
        return token;
    }

    // 원격 출처를 이 서버의 중계에 등록해 로컬 URL로 노출한다.
    public string RegisterRemote(RemoteMedia media)
    {
        var token = Guid.NewGuid().ToString().ToUpperInvariant();
        // The relay learns the token before it enters _remoteTokens. A request that ServeAsync
        // routes as remote therefore finds the token in the relay instead of failing the Contains
        // check with 404.
        _relay.Register(token, media);
        lock (_registryLock)
        {
            _remoteTokens.Add(token);
        }
        return token;
    }

    // HLS(m3u8) 재생 목록 문자열을 로컬 URL로 노출한다.
    public string RegisterPlaylist(string playlist)
    {
        var token = Guid.NewGuid().ToString().ToUpperInvariant();
        // The playlist is encoded to UTF-8 once here, so each request sends the stored bytes and
        // Content-Length is their byte count rather than the character count.
        var bytes = Encoding.UTF8.GetBytes(playlist);
        lock (_registryLock)
        {
            // Served at "/<token>.m3u8"; ServeAsync strips the extension before this lookup.
            _playlists[token] = bytes;
        }
        return token;
    }

    /// <summary>
    /// Playlist bodies by token, guarded by _registryLock like the other registries.
    /// </summary>
    private readonly Dictionary<string, byte[]> _playlists = new(StringComparer.Ordinal);

    /// <summary>
    /// Removes the token from every registry; an unknown token is a no-op. Requests that have
    /// already looked up a file path or playlist keep using it.
    /// </summary>
    public void Unregister(string token)
    {
        bool wasRemote;
        lock (_registryLock)
        {
            _files.Remove(token);
            _fileVerifiers.Remove(token);
            _playlists.Remove(token);
            wasRemote = _remoteTokens.Remove(token);
        }

        // The relay is called outside _registryLock, and only for tokens that were remote.
        if (wasRemote)
        {
            _relay.Unregister(token);
        }
    }

    /// <summary>
    /// Shutdown runs once; a second call returns at the _disposed check.
    /// </summary>
    public void Dispose()
    {
        Socket? listener;
        string[] remoteTokens;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Invalidates any pending delayed restart.
            _restartGeneration++;
            listener = _listener;
            _listener = null;
            _port = null;
        }

        // Cancelling first stops AcceptAsync, restart delays and every linked per-request token
        // before the socket is closed.
        _stopCts.Cancel();
        CloseQuietly(listener);

        lock (_registryLock)
        {
            _files.Clear();
            _fileVerifiers.Clear();
            _playlists.Clear();
            // The tokens are copied out so the relay can be called after the lock is released.
            remoteTokens = _remoteTokens.ToArray();
            _remoteTokens.Clear();
        }
        _relay.Remove(remoteTokens);
        _relay.Dispose();

        // Flushes the counts gathered since the last report. Resetting the timestamp afterwards
        // makes a later report start a fresh interval.
        EmitStats();
        lock (_statsLock)
        {
            _lastStatsTicks = 0;
        }
    }

    /// <summary>
    /// Must run with _sync held. It prefers the given port so a restart can keep the same address;
    /// if that bind throws a SocketException, port 0 lets the OS pick a free one, and a failure of
    /// that second bind is not caught here. Example: last port 50000 is taken by another process,
    /// the OS assigns 50123, changed is true and PortChanged(50123) fires.
    /// </summary>
    private int StartListenerLocked(int? preferredPort)
    {
        // Dual mode is used whenever the OS supports IPv6, so one socket serves both address
        // families.
        var dual = Socket.OSSupportsIPv6;
        Socket socket;
        if (preferredPort is int preferred && TryBind(preferred, dual, out socket!))
        {
            // 선호 포트로 바인드했다.
        }
        else
        {
            socket = Bind(0, dual);
        }
        var port = ((IPEndPoint)socket.LocalEndPoint!).Port;

        _listener = socket;
        _bindDual = dual;
        // changed stays false on the very first start because _lastPort is still null.
        var changed = _lastPort is int previous && previous != port;
        _port = port;
        _lastPort = port;

        Log.LocalVideo.Notice(
            $"http_server_start port={port} bind={(dual ? "dual" : "v4only")}");

        // The accept loop runs detached. It receives the socket so that a failure can be matched
        // against the current listener.
        _ = Task.Run(() => AcceptLoopAsync(socket));
        if (changed)
        {
            // 포트가 바뀌면 서버가 이미 구독자에 알려야 한다. 호출부마다 이벤트를
            // 붙이면 한 호출부라도 빠뜨릴 경우 그 URL만 조용히 못 쓰게 되므로 여기
            // 한 곳에서만 알린다. 핸들러는 스레드 풀에서 돌려 소켓 바인드 중 UI
            // 스레드를 막지 않는다.
            _ = Task.Run(() =>
            {
                try
                {
                    PortChanged?.Invoke(port);
                }
                catch (Exception ex)
                {
                    Log.LocalVideo.Error(
                        $"http_server_fail reason=port_change_handler {LogErrorFields.Fields(ex)}");
                }
            });
        }
        return port;
    }

    private static bool TryBind(int port, bool dual, out Socket socket)
    {
        try
        {
            socket = Bind(port, dual);
            return true;
        }
        catch (SocketException)
        {
            socket = null!;
            return false;
        }
    }

    /// <summary>
    /// Creates the socket, binds it to all interfaces and starts listening. On any failure the
    /// socket is disposed before the exception is rethrown.
    /// </summary>
    private static Socket Bind(int port, bool dual)
    {
        var socket = dual
            ? new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp)
            : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        if (dual)
        {
            socket.DualMode = true;
        }
        try
        {
            socket.Bind(new IPEndPoint(dual ? IPAddress.IPv6Any : IPAddress.Any, port));
            // Up to 64 pending connections are queued by the OS before AcceptAsync takes them.
            socket.Listen(backlog: 64);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Accepts until stop or failure, handing each connection to the thread pool so a slow client
    /// never blocks the next accept. Cancellation and disposal end the loop quietly; any other
    /// exception triggers OnListenerFailed.
    /// </summary>
    private async Task AcceptLoopAsync(Socket listener)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptAsync(_stopCts.Token).ConfigureAwait(false);
                _ = Task.Run(() => HandleConnectionAsync(client));
            }
        }
        catch (OperationCanceledException)
        {
            // dispose
        }
        catch (ObjectDisposedException)
        {
            // dispose
        }
        catch (Exception ex)
        {
            OnListenerFailed(listener, ex);
        }
    }

    /// <summary>
    /// Tears down a failed listener and schedules one delayed restart. The ReferenceEquals check
    /// turns a failure report from an already replaced listener into a no-op.
    /// </summary>
    private void OnListenerFailed(Socket listener, Exception error)
    {
        int generation;
        int? port;
        lock (_sync)
        {
            if (_disposed || !ReferenceEquals(_listener, listener))
            {
                // dispose 경로거나 이미 새 리스너로 교체됨 — 중복 재시작 금지.
                return;
            }
            Log.LocalVideo.Fault($"http_server_fail {LogErrorFields.Fields(error)}");
            _listener = null;
            _port = null;
            // The restart retries the last bound port.
            port = _lastPort;
            _restartGeneration++;
            generation = _restartGeneration;
        }
        CloseQuietly(listener);

        // 세대가 바뀌지 않았는데 포트가 고착돼 재시작하지 못하는 최악을 막기 위해 백오프한다.
        _ = RestartAfterDelayAsync(generation, port);
    }

    /// <summary>
    /// Waits the configured delay, then restarts only if the server is not disposed, no listener
    /// exists and the generation is unchanged; an EnsureReady or Dispose in between bumps the
    /// generation and voids this attempt. A failed restart bumps the generation again and schedules
    /// another attempt on any free port (null), repeating until a bind succeeds or stop is
    /// requested.
    /// </summary>
    private async Task RestartAfterDelayAsync(int generation, int? port)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(AppConfig.Relay.ListenerRestartDelaySeconds), _stopCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (_sync)
        {
            if (_disposed || _listener is not null || _restartGeneration != generation)
            {
                return;
            }
            Log.LocalVideo.Notice($"http_server_restart port={port ?? 0}");
            try
            {
                // Called with _sync held, as StartListenerLocked requires.
                StartListenerLocked(port);
            }
            catch (Exception ex)
            {
                Log.LocalVideo.Fault($"http_server_fail reason=restart {LogErrorFields.Fields(ex)}");
                _restartGeneration++;
                _ = RestartAfterDelayAsync(_restartGeneration, null);
            }
        }
    }

    /// <summary>
    /// Closes a socket and swallows errors from one that is already closed; null is allowed.
    /// </summary>
    private static void CloseQuietly(Socket? socket)
    {
        if (socket is null)
        {
            return;
        }
        try
        {
            socket.Close();
        }
        catch (SocketException)
        {
            // 이미 닫힘
        }
        catch (ObjectDisposedException)
        {
            // 이미 닫힘
        }
    }

    // 랜 수신 보안 연결 동시성 초과.
    // 한도를 넘으면 그 연결만 곧바로 정리하고 서버는 계속 수신한다.
    private const int MaxConcurrentConnections = 32;

    /// <summary>
    /// Runs one connection end to end. The slot counter is incremented first and checked
    /// afterwards, so concurrent arrivals cannot both slip past: with 32 active, the 33rd sees 33,
    /// undoes its increment and is closed without a response.
    /// </summary>
    private async Task HandleConnectionAsync(Socket client)
    {
        if (Interlocked.Increment(ref _activeConnections) > MaxConcurrentConnections)
        {
            Interlocked.Decrement(ref _activeConnections);
            LogThrottle.Gate("http_request_abort_busy", every: 20);
            CloseQuietly(client);
            return;
        }

        try
        {
            // Disables Nagle so small header writes go out without delay.
            client.NoDelay = true;
            // The stream owns the socket, so disposing the stream also closes the socket.
            using var stream = new NetworkStream(client, ownsSocket: true);
            await ServeAsync(stream, _stopCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // 소켓 경계에서 슬롯 해제를 보장한다. 이 catch가 없으면 미관측 예외와
            // 연결 상한 고착이 동시에 난다.
            LogRequestFail("internal", 0, null, ex);
        }
        finally
        {
            // Every path that passed the limit check reaches this single decrement.
            Interlocked.Decrement(ref _activeConnections);
            try
            {
                // The send side is half-closed before the socket is closed; errors from an already
                // closed socket are ignored.
                client.Shutdown(SocketShutdown.Send);
            }
            catch (SocketException)
            {
                // 이미 종료됨
            }
            catch (ObjectDisposedException)
            {
                // 이미 종료됨
            }
            CloseQuietly(client);
        }
    }

    // 요청 수신 준비 상한 + 유휴 타임아웃.
    // 비신뢰 경계 입력 자원 소진을 막기 위해 요청 헤더 64KB, 수신 10초·송신 15초 유휴 시간을 강제한다.
    private const int MaxRequestHeaderBytes = 64 * 1024;

    /// <summary>
    /// Parses the request line and routes the request. Only GET and HEAD are accepted, with the
    /// method name matched case-insensitively. The path loses its leading slash and query string,
    /// is not percent-decoded, and is matched in order against the API routes, playlists, remote
    /// tokens and files, ending in 404 token_not_found. Example: "GET /ABC.m3u8?x=1 HTTP/1.1" gives
    /// path "ABC.m3u8" and query "x=1".
    /// </summary>
    private async Task ServeAsync(NetworkStream stream, CancellationToken stopToken)
    {
        var headerBytes = await ReceiveHeaderAsync(stream, stopToken).ConfigureAwait(false);
        if (headerBytes is null)
        {
            return; // 연결이 헤더를 보내기 전에 끊김 — 프로브·포트 스캔
        }

        // 헤더를 다 받은 요청은 여기서 센다.
        // 지표에 오르기 시작한 요청은 정상이든 실패든 반드시 끝내 건수가 맞아야 한다.
        // NoteRequestStart()가 실패 기록보다 반드시 먼저 와야 한다 — 실패 로그가
        // 찍히는 시점에는 _statsRequests가 이미 증가해 있어야 어긋남이 없다.
        NoteRequestStart();

        string request;
        try
        {
            // Strict decoding turns invalid UTF-8 in the header into a 400 instead of silently
            // substituting characters.
            var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            request = utf8.GetString(headerBytes);
        }
        catch (DecoderFallbackException)
        {
            await SendSimpleStatusAsync(stream, 400, "Bad Request", "bad_request", null, stopToken).ConfigureAwait(false);
            return;
        }
        var lines = request.Split("\r\n");
        // lines[0] is the request line; fewer than two space-separated parts means there is no
        // target.
        var start = lines[0].Split(' ');
        if (start.Length < 2)
        {
            await SendSimpleStatusAsync(stream, 400, "Bad Request", "bad_request", null, stopToken).ConfigureAwait(false);
            return;
        }
        var method = start[0].ToUpperInvariant();
        if (method is not ("GET" or "HEAD"))
        {
            await SendSimpleStatusAsync(stream, 405, "Method Not Allowed", "method_not_allowed", null, stopToken).ConfigureAwait(false);
            return;
        }
        var path = start[1];
        if (path.StartsWith('/'))
        {
            path = path[1..];
        }
        string? queryString = null;
        var queryStart = path.IndexOf('?');
        if (queryStart >= 0)
        {
            queryString = path[(queryStart + 1)..];
            path = path[..queryStart];
        }

        // 런처 API — 검색·재생 URL 해석·BPM 조회.
        // 조회는 GET만 받는다: HEAD는 응답 본문을 버려도 조회가 이미 돌아 비용이 든다.
        if (path is "search" or "resolve" or "bpm")
        {
            if (method != "GET")
            {
                await SendSimpleStatusAsync(stream, 405, "Method Not Allowed", "method_not_allowed", null, stopToken).ConfigureAwait(false);
                return;
            }
            await ServeApiAsync(stream, path, queryString, stopToken).ConfigureAwait(false);
            return;
        }

        // Read from the header lines only; HeaderValue skips the request line at index 0.
        var rangeHeader = HeaderValue("range", lines);
        // 요청 수신은 묶어서 센다.
        LogThrottle.Gate("http_request_recv", every: 20);

        if (path.EndsWith(".m3u8", StringComparison.Ordinal))
        {
            byte[]? pl;
            // Strips ".m3u8" to get the token. A miss falls through to the remaining lookups with
            // the full path.
            lock (_registryLock) { _playlists.TryGetValue(path[..^".m3u8".Length], out pl); }
            if (pl is not null)
            {
                await ServePlaylistAsync(stream, pl, method, path, stopToken).ConfigureAwait(false);
                return;
            }
        }

        string? filePath;
        Func<string, bool>? verify;
        bool isRemote;
        // All three lookups are taken under one lock, so they reflect a single registry state.
        lock (_registryLock)
        {
            _files.TryGetValue(path, out filePath);
            _fileVerifiers.TryGetValue(path, out verify);
            isRemote = _remoteTokens.Contains(path);
        }

        if (isRemote)
        {
            await ServeRemoteAsync(stream, path, method, rangeHeader, stopToken).ConfigureAwait(false);
            return;
        }

        if (filePath is null)
        {
            await SendSimpleStatusAsync(stream, 404, "Not Found", "token_not_found", path, stopToken).ConfigureAwait(false);
            return;
        }

        await ServeFileAsync(stream, filePath, path, method, rangeHeader, verify, stopToken).ConfigureAwait(false);
    }

    // 런처 API — 검색·재생 URL 해석·BPM 조회.
    private async Task ServeApiAsync(
        NetworkStream stream,
        string route,
        string? queryString,
        CancellationToken stopToken)
    {
        // The handler is read once into a local, so a concurrent change of the property cannot
        // separate the null check from the call.
        var handler = ApiHandler;
        if (handler is null)
        {
            await SendSimpleStatusAsync(
                stream, 404, "Not Found", "api_unavailable", null, stopToken).ConfigureAwait(false);
            return;
        }

        var query = ParseQuery(queryString);
        // Linked to stopToken, so both a server stop and a client disconnect cancel the handler.
        using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(stopToken);
        // Not awaited: the watcher reads the socket in the background and cancels requestCts when
        // the client closes. The Cancel calls below stop the watcher before the response is
        // written.
        _ = WatchClientGoneAsync(stream, requestCts);

        ReceiverApiResponse response;
        try
        {
            // 처리가 요청에 종속되므로 응답이 준비되기 전에 끊기면 요청의 토큰을 취소하여 외부 프로세스 등 경로의 처리 중단을 완료한다.
            response = await handler(route, query, requestCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException oce)
        {
            // On server stop the cancellation is expected and not logged. In either case no
            // response is sent.
            if (!stopToken.IsCancellationRequested)
            {
                LogRequestAbort("client_gone", null, 0, oce);
            }
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // 호출부가 처분하지 않은 백그라운드 예외는 관찰되지 못하고 연결 상한을 고착시키므로 서버 경계에서 포획한다.
            requestCts.Cancel();
            LogRequestFail("api_internal", 500, null, ex);
            // Any handler failure becomes a fixed JSON 500 body; the exception details are logged,
            // not sent.
            await SendApiResponseAsync(stream, new ReceiverApiResponse(
                500, Encoding.UTF8.GetBytes("{\"error\":\"internal\"}")),
                stopToken).ConfigureAwait(false);
            return;
        }
        requestCts.Cancel();

        await SendApiResponseAsync(stream, response, stopToken).ConfigureAwait(false);
    }

    private async Task SendApiResponseAsync(
        NetworkStream stream,
        ReceiverApiResponse response,
        CancellationToken stopToken)
    {
        // Maps the handler's status to a reason phrase. Codes outside this list are sent with the
        // generic phrase "Error".
        var reason = response.Status switch
        {
            200 => "OK",
            400 => "Bad Request",
            403 => "Forbidden",
            404 => "Not Found",
            500 => "Internal Server Error",
            502 => "Bad Gateway",
            503 => "Service Unavailable",
            _ => "Error",
        };
        var head = new StringBuilder();
        head.Append(CultureInfo.InvariantCulture, $"HTTP/1.1 {response.Status} {reason}\r\n");
        head.Append("Content-Type: application/json; charset=utf-8\r\n");
        head.Append(CultureInfo.InvariantCulture, $"Content-Length: {response.Body.Length}\r\n");
        head.Append("Cache-Control: no-store\r\n");
        head.Append("Connection: close\r\n\r\n");
        // Header and body are joined into one array and sent in a single write.
        await TrySendAsync(
            stream, [.. Encoding.UTF8.GetBytes(head.ToString()), .. response.Body], stopToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the stored playlist bytes. HEAD gets the same header, including the full
    /// Content-Length, without the body.
    /// </summary>
    private async Task ServePlaylistAsync(NetworkStream stream, byte[] body, string method, string token, CancellationToken stopToken)
    {
        var head = $"HTTP/1.1 200 OK\r\nContent-Type: application/vnd.apple.mpegurl\r\nContent-Length: {body.Length}\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n";
        byte[] payload = method == "GET" ? [.. Encoding.UTF8.GetBytes(head), .. body] : Encoding.UTF8.GetBytes(head);
        await TrySendAsync(stream, payload, stopToken).ConfigureAwait(false);
    }

    // 쿼리 문자열 파싱·퍼센트 디코딩.
    // 식별자에 비ASCII 문자가 들어올 수 있어 UTF-8로 디코딩한다.
    internal static Dictionary<string, string> ParseQuery(string? query)
    {
        // Splits on '&', decodes names and values, and keeps the first value of a repeated name.
        // Example: "q=a+b%21&q=c&flag" gives q="a b!" and flag="".
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(query))
        {
            return values;
        }

        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            var rawName = separator < 0 ? pair : pair[..separator];
            var value = separator < 0 ? "" : pair[(separator + 1)..];
            var name = DecodeFormComponent(rawName);
            if (!values.ContainsKey(name))
            {
                values[name] = separator < 0 ? "" : DecodeFormComponent(value);
            }
        }
        return values;
    }

    private static string DecodeFormComponent(string raw)
    {
        // '+' becomes a space before percent-decoding, so "%2B" still yields a literal '+'.
        return TryPercentDecode(raw.Replace('+', ' '))
               ?? raw; // 디코딩 불가는 원문 그대로 → 호출부가 "식별자 없음"으로 처리.
    }

    // 폼 퍼센트 인코딩을 UTF-8 바이트로 모은 뒤 엄격 UTF-8로 디코딩한다 — '%'가 바이트 크기 문자로
    // 풀리면 한글 등 비ASCII가 깨진다. 잘못된 '%' 시퀀스 또는 엄격 UTF-8 해석 실패면
    // null(디코딩할 수 없음).
    private static string? TryPercentDecode(string text)
    {
        // Text without '%' is returned as is, skipping the byte buffer.
        if (text.IndexOf('%') < 0)
        {
            return text;
        }
        var bytes = new List<byte>(text.Length);
        var i = 0;
        while (i < text.Length)
        {
            if (text[i] == '%')
            {
                // A '%' needs two following characters. In "ab%4" (length 4) the '%' is at index 2
                // and i + 2 = 4 falls outside the string, so the whole value is rejected.
                if (i + 2 >= text.Length)
                {
                    return null;
                }
                if (!TryHex(text[i + 1], out var hi) || !TryHex(text[i + 2], out var lo))
                {
                    return null;
                }
                // Two hex digits form one byte: "%C3%A9" adds 0xC3 and 0xA9, which the strict
                // decode below joins into the single character é.
                bytes.Add((byte)((hi << 4) | lo));
                i += 3;
            }
            else
            {
                // Runs of literal characters up to the next '%' are copied as their UTF-8 bytes,
                // so literal and escaped bytes combine into one byte sequence.
                var next = text.IndexOf('%', i);
                if (next < 0)
                {
                    next = text.Length;
                }
                bytes.AddRange(Encoding.UTF8.GetBytes(text[i..next]));
                i = next;
            }
        }

        try
        {
            var strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            return strict.GetString(bytes.ToArray());
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts only ASCII hex digits, in either case; anything else yields -1 and false.
    /// </summary>
    private static bool TryHex(char c, out int value)
    {
        value = c switch
        {
            >= '0' and <= '9' => c - '0',
            >= 'a' and <= 'f' => c - 'a' + 10,
            >= 'A' and <= 'F' => c - 'A' + 10,
            _ => -1,
        };
        return value >= 0;
    }

    /// <summary>
    /// Answers 404 if the relay no longer has the token. Otherwise it serves the token through
    /// ServeRemoteCoreAsync with a per-request token that the client-gone watcher can cancel, and
    /// the finally cancels that token so the watcher ends when serving ends, whatever the outcome.
    /// </summary>
    private async Task ServeRemoteAsync(NetworkStream stream, string token, string method, string? rangeHeader, CancellationToken stopToken)
    {
        if (!_relay.Contains(token))
        {
            await SendSimpleStatusAsync(stream, 404, "Not Found", "token_not_found", token, stopToken).ConfigureAwait(false);
            return;
        }

        using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(stopToken);
        _ = WatchClientGoneAsync(stream, requestCts);
        try
        {
            await ServeRemoteCoreAsync(stream, token, method, rangeHeader, stopToken, requestCts).ConfigureAwait(false);
        }
        finally
        {
            requestCts.Cancel();
        }
    }

    // 수신 중단 보장: 클라이언트가 응답 전송 도중 끊기면 중계 중인
    // 원격 수신의 취소 토큰을 곧바로 취소해 출처 쪽 수신을 중단한다. 응답 완료·연결
    // 정리 시 이 감시도 함께 거둬진다.
    private static async Task WatchClientGoneAsync(NetworkStream stream, CancellationTokenSource requestCts)
    {
        // Reads and discards anything the client sends; a read that returns 0 means the peer
        // closed its side.
        try
        {
            var probe = new byte[256];
            while (await stream.ReadAsync(probe, requestCts.Token).ConfigureAwait(false) > 0)
            {
            }
            // EOF까지는 계속 소비만 한다(요청 본문은 없음).
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the request finished first and cancelled the watcher itself, so
            // there is nothing more to do.
            return;
        }
        catch (Exception ex) when (ex is IO.IOException or SocketException or ObjectDisposedException)
        {
            // 끊김 신호
        }
        // EOF = 클라이언트 소켓 닫힘. 응답 송신 중이면 그쪽 쓰기가 곧 실패로 빠지고,
        // 중계 중이면 수신 취소로 잇는다 — 어느 쪽이든 남은 수신·송신을 중단한다.
        try
        {
            // Reached on EOF or a socket error. The owner's using scope may already have disposed
            // the source, hence the guarded Cancel.
            requestCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // 소거 경쟁
        }
    }

    /// <summary>
    /// Reduces a remote media type to its lowercased base type and passes it through only if it is
    /// in the allow list. Example: "Video/MP4; codecs=avc1" becomes "video/mp4", while "text/html"
    /// or null becomes "application/octet-stream".
    /// </summary>
    internal static string SafeMediaType(string? raw)
    {
        // 원격 값 — 제어·삽입 금지. 허용 목록에 없으면 기본값으로.
        var head = raw?.Split(';')[0].Trim().ToLowerInvariant() ?? "";
        return head switch
        {
            "video/mp4" or "audio/mp4" or "image/png" or "video/webm"
                or "audio/webm" or "image/jpeg" or "image/webp"
                or "video/x-m4v" or "video/quicktime" => head,
            _ => "application/octet-stream",
        };
    }

    // ── 파일 본문 ──

    /// <summary>요청 헤더를 끝(\r\n\r\n)까지 수신해 종결 시퀀스 앞까지의 바이트 배열을 돌려준다. 끝나지 않으면 null.</summary>
    private async Task<byte[]?> ReceiveHeaderAsync(NetworkStream stream, CancellationToken stopToken)
    {
        // The timeout covers the whole header, not each read, so a client trickling bytes still
        // loses the connection after the configured seconds.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(AppConfig.Relay.HeaderReceiveTimeoutSeconds));
        // The pool may return a larger array, but reads are still bounded to
        // MaxRequestHeaderBytes.
        var buffer = Buffers.ArrayPool<byte>.Shared.Rent(MaxRequestHeaderBytes);
        try
        {
            var length = 0;
            while (true)
            {
                int read;
                try
                {
                    // Each read fills only the remaining room, so length never exceeds
                    // MaxRequestHeaderBytes.
                    read = await stream.ReadAsync(buffer.AsMemory(length, MaxRequestHeaderBytes - length), timeout.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!stopToken.IsCancellationRequested)
                {
                    LogRequestAbort("header_timeout", null, sent: 0, error: new TimeoutException());
                    return null; // 유휴 타임아웃 — 슬롯을 돌려 준다.
                }
                catch (OperationCanceledException)
                {
                    return null; // 서버 정지 — 알릴 일이 아니다.
                }
                catch (Exception ex) when (ex is IO.IOException or SocketException or ObjectDisposedException)
                {
                    LogRequestAbort("recv_fail", null, sent: 0, ex);
                    return null;
                }

                // 겹침 3바이트 — 직전 읽기 끝에 걸친 종결 시퀀스를 빼먹지 않는다.
                var scanFrom = Math.Max(0, length - 3);
                length += read;
                var tail = buffer.AsSpan(0, length);
                // The search starts three bytes before the new data. Example: a first read of 100
                // bytes ends in "\r\n\r" and a second read starts with "\n"; scanFrom is 97, the
                // match is at offset 0 of the slice, and the returned header is the first 97 bytes
                // without the terminator.
                var index = tail[scanFrom..].IndexOf("\r\n\r\n"u8);
                if (index >= 0)
                {
                    return tail[..(scanFrom + index)].ToArray();
                }
                // EOF or a full buffer without a terminator ends the connection without a
                // response.
                if (read == 0 || length >= MaxRequestHeaderBytes)
                {
                    if (length == 0)
                    {
                        // 연결만 맺고 끊었다(포트 스캔·라우터 프로브). 숫자는 의미가 없으니 묶어서 센다.
                        LogThrottle.Gate("http_request_abort", every: 20);
                    }
                    else
                    {
                        // 바이트를 보냈는데 끝나지 않았다 — 빈 연결만 묶어서 보고
                        // 이건 흘리면 회귀를 숨긴다.
                        NoteRequestStart();
                        // Counted as a started request here because ServeAsync never reaches its
                        // own NoteRequestStart when the header is null.
                        LogRequestFail("header_incomplete", 0, null, null);
                    }
                    return null;
                }
            }
        }
        finally
        {
            // The pooled buffer is returned uncleared; only the copied header array leaves this
            // method.
            Buffers.ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
        }
    }

    /// <summary>
    /// Wraps file serving in the I/O slot limits. A refused slot answers 503 file_io_busy, and once
    /// a slot is taken ReleaseFileIo runs on every exit.
    /// </summary>
    private async Task ServeFileAsync(
        NetworkStream stream,
        string filePath,
        string token,
        string method,
        string? rangeHeader,
        Func<string, bool>? verify,
        CancellationToken stopToken)
    {
        // 같은 드라이브 요청을 합산해 드라이브당 8·총 16으로 제한한다.
        var volume = VolumeKey(filePath);
        if (!TryAcquireFileIo(volume))
        {
            await SendSimpleStatusAsync(stream, 503, "Service Unavailable", "file_io_busy", token, stopToken).ConfigureAwait(false);
            return;
        }
        try
        {
            await ServeFileCoreAsync(stream, filePath, token, method, rangeHeader, verify, stopToken).ConfigureAwait(false);
        }
        finally
        {
            ReleaseFileIo(volume);
        }
    }

    // 파일 경로의 드라이브 루트를 I/O 한도 키로 쓴다.
    internal static string VolumeKey(string filePath)
    {
        try
        {
            // Example: "C:\videos\a.mp4" gives "C:\". Relative paths are first resolved against
            // the current directory, and all paths that cannot be resolved share the "" key and
            // therefore one per-drive limit.
            return IO.Path.GetPathRoot(IO.Path.GetFullPath(filePath)) ?? "";
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                    or IO.PathTooLongException or System.Security.SecurityException)
        {
            return ""; // 경로를 해석할 수 없으면 빈 키 하나로 모은다.
        }
    }

    // 슬롯을 잡지 못했으면 false — 호출부가 503으로 돌린다(404가 아니다: 파일이 없다는
    // 뜻이면 클라이언트가 재시도를 멈춘다).
    internal bool TryAcquireFileIo(string volume)
    {
        // Both checks and both increments happen under one lock, so the counts never exceed 16
        // overall or 8 per drive.
        lock (_ioLock)
        {
            if (_fileIoInFlight >= MaxFileIoConcurrency)
            {
                return false;
            }
            // A drive with no entry reads as 0 in flight.
            _fileIoByVolume.TryGetValue(volume, out var drive);
            if (drive >= MaxFileIoPerVolume)
            {
                return false;
            }
            _fileIoInFlight++;
            _fileIoByVolume[volume] = drive + 1;
            return true;
        }
    }

    /// <summary>
    /// Must be paired one-to-one with a successful TryAcquireFileIo for the same key. The entry is
    /// removed when its count would reach zero, so the dictionary holds only active drives.
    /// </summary>
    internal void ReleaseFileIo(string volume)
    {
        lock (_ioLock)
        {
            _fileIoInFlight--;
            if (_fileIoByVolume.TryGetValue(volume, out var drive) && drive > 1)
            {
                _fileIoByVolume[volume] = drive - 1;
            }
            else
            {
                _fileIoByVolume.Remove(volume);
            }
        }
    }

    /// <summary>
    /// Checks existence and the optional verifier, snapshots length and last-write time, and
    /// resolves the range. For GET it opens the file and compares the open handle against the
    /// snapshot, so a file swapped between check and open answers 404 file_changed. Headers are
    /// sent next; HEAD and empty bodies finish there, and otherwise StreamBodyAsync sends the
    /// bytes.
    /// </summary>
    private async Task ServeFileCoreAsync(
        NetworkStream stream,
        string filePath,
        string token,
        string method,
        string? rangeHeader,
        Func<string, bool>? verify,
        CancellationToken stopToken)
    {
        var info = new IO.FileInfo(filePath);
        if (!info.Exists)
        {
            await SendSimpleStatusAsync(stream, 404, "Not Found", "file_missing", token, stopToken).ConfigureAwait(false);
            return;
        }

        if (verify is not null && !verify(filePath))
        {
            // 파일 내용이 토큰 생성 시점과 다름 — 바꿔치기 의심, 서빙 안 함.
            await SendSimpleStatusAsync(stream, 404, "Not Found", "file_changed", token, stopToken).ConfigureAwait(false);
            return;
        }

        var size = info.Length;
        // 연 핸들에서 다시 읽어 대조하기 위해 길이와 수정 시각을 잡아 둔다.
        var modified = info.LastWriteTimeUtc;
        long start;
        long end;
        bool partial;
        // Without a Range header the whole file is sent: a 1000-byte file gives start 0 and end
        // 999. An empty file gives end -1, so contentLength is 0 and no file is opened.
        if (rangeHeader is null)
        {
            start = 0;
            end = size - 1;
            partial = false;
        }
        else
        {
            // Any unsatisfiable range, including every range against an empty file, answers 416
            // with the real size.
            var parsed = ParseRange(rangeHeader, size);
            if (parsed is null)
            {
                LogRequestFail("range_invalid", 416, token, null);
                await SendRangeNotSatisfiableAsync(stream, size, stopToken).ConfigureAwait(false);
                return;
            }
            (start, end) = parsed.Value;
            partial = true;
        }

        IO.FileStream? file = null;
        // HEAD never opens the file; only GET with at least one byte to send does.
        if (method == "GET" && end >= start)
        {
            try
            {
                // Opened with read, write and delete sharing so other processes are not locked
                // out, and with BufferSize 0 so FileStream adds no buffer of its own.
                file = new IO.FileStream(filePath, new IO.FileStreamOptions
                {
                    Mode = IO.FileMode.Open,
                    Access = IO.FileAccess.Read,
                    Share = IO.FileShare.ReadWrite | IO.FileShare.Delete,
                    Options = IO.FileOptions.SequentialScan | IO.FileOptions.Asynchronous,
                    BufferSize = 0,
                });
                // 열기 사이에 파일이 바뀌었으면 응답하지 않는다(바꿔치기 방어).
                if (IO.RandomAccess.GetLength(file.SafeFileHandle) != size ||
                    IO.File.GetLastWriteTimeUtc(file.SafeFileHandle) != modified)
                {
                    file.Dispose();
                    await SendSimpleStatusAsync(stream, 404, "Not Found", "file_changed", token, stopToken).ConfigureAwait(false);
                    return;
                }
            }
            catch (Exception ex) when (ex is IO.IOException or UnauthorizedAccessException)
            {
                // A file that vanished or became locked between the checks and the open is
                // reported as 404.
                file?.Dispose();
                LogRequestFail("file_open_fail", 404, token, ex);
                await SendSimpleStatusRawAsync(stream, 404, "Not Found", stopToken).ConfigureAwait(false);
                return;
            }
        }

        // 스트리밍 계약 종결 — `using`이 전송 성공 완료·중단·예외 모든 경로에서 한 번만 닫는다(사용 완료 후 무효화·정리).
        using (file)
        {
            // Inclusive range length: bytes=100-199 gives 100 bytes and the header "Content-Range:
            // bytes 100-199/1000" for a 1000-byte file.
            var contentLength = end - start + 1;
            var head = new StringBuilder();
            head.Append(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
            // The content type comes from the file extension, not the file content.
            head.Append("Content-Type: ").Append(ContentType(filePath)).Append("\r\n");
            head.Append("Content-Length: ").Append(contentLength.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            head.Append("Accept-Ranges: bytes\r\n");
            if (partial)
            {
                head.Append(CultureInfo.InvariantCulture, $"Content-Range: bytes {start}-{end}/{size}\r\n");
            }
            head.Append("Connection: close\r\n\r\n");

            var request = new Request
            {
                Method = method,
                Token = token,
                Status = partial ? 206 : 200,
            };
            // A failed header write is logged as an abort and ends the request. When the server is
            // stopping, the filter does not match and the exception propagates.
            try
            {
                await SendAsync(stream, Encoding.UTF8.GetBytes(head.ToString()), stopToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsSendFailure(ex, stopToken))
            {
                LogRequestAbort("send_fail", token, 0, ex);
                return;
            }

            // For HEAD or an empty body, the header alone completes the response.
            if (file is null)
            {
                NoteRequestComplete(request);
                return;
            }

            await StreamBodyAsync(
                    stream, file, filePath, verify, size, modified, start, contentLength, request, stopToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes with an idle limit per call. A timeout surfaces as TimeoutException, while
    /// cancellation from a server stop stays an OperationCanceledException.
    /// </summary>
    private static async Task SendAsync(NetworkStream stream, ReadOnlyMemory<byte> data, CancellationToken stopToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(AppConfig.Relay.SendIdleTimeoutSeconds));
        try
        {
            await stream.WriteAsync(data, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!stopToken.IsCancellationRequested)
        {
            throw new TimeoutException("send idle timeout");
        }
    }

    /// <summary>
    /// Classifies write errors that mean a lost client; it is always false once the server is
    /// stopping.
    /// </summary>
    private static bool IsSendFailure(Exception ex, CancellationToken stopToken)
        => !stopToken.IsCancellationRequested
           && ex is IO.IOException or SocketException or ObjectDisposedException or TimeoutException;

    /// <summary>
    /// Counts and logs the failure, then sends a plain-text body that repeats the status, such as
    /// "404 Not Found".
    /// </summary>
    private async Task SendSimpleStatusAsync(
        NetworkStream stream,
        int code,
        string reason,
        string failReason,
        string? token,
        CancellationToken stopToken)
    {
        LogRequestFail(failReason, code, token, null);
        await SendSimpleStatusRawAsync(stream, code, reason, stopToken).ConfigureAwait(false);
    }

    private async Task SendSimpleStatusRawAsync(NetworkStream stream, int code, string reason, CancellationToken stopToken)
    {
        // Content-Length uses the encoded byte count of the body.
        var body = Encoding.UTF8.GetBytes($"{code} {reason}");
        var head = $"HTTP/1.1 {code} {reason}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await TrySendAsync(stream, [.. Encoding.UTF8.GetBytes(head), .. body], stopToken).ConfigureAwait(false);
    }

    private async Task SendRangeNotSatisfiableAsync(NetworkStream stream, long size, CancellationToken stopToken)
    {
        var head = $"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{size}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
        await TrySendAsync(stream, Encoding.UTF8.GetBytes(head), stopToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort send: lost-client errors and cancellation are swallowed, and other exceptions
    /// propagate.
    /// </summary>
    private static async Task TrySendAsync(NetworkStream stream, byte[] data, CancellationToken stopToken)
    {
        try
        {
            await SendAsync(stream, data, stopToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsSendFailure(ex, stopToken) || ex is OperationCanceledException)
        {
            // 응답 작성 도중 실패/클라이언트 끊김 — 조용히 종료. 모두 연결 경계에서 소켓을 정리한다.
        }
    }

    /// <summary>
    /// Returns the trimmed value of the first header whose trimmed, lowercased name equals
    /// lowerName, so the name must be passed in lowercase. Index 0, the request line, is skipped,
    /// and lines without ':' are ignored. Example: "Range:  bytes=0-99" gives "bytes=0-99".
    /// </summary>
    internal static string? HeaderValue(string lowerName, string[] lines)
    {
        for (var i = 1; i < lines.Length; i++)
        {
            var colon = lines[i].IndexOf(':');
            if (colon < 0)
            {
                continue;
            }
            if (lines[i][..colon].Trim().ToLowerInvariant() == lowerName)
            {
                return lines[i][(colon + 1)..].Trim();
            }
        }
        return null;
    }

    /// <summary>Range 헤더. 처리할 수 없는 요청은 null(416 대상).</summary>
    internal static (long Start, long End)? ParseRange(string header, long fileSize)
    {
        // Empty files have no satisfiable range.
        if (fileSize <= 0)
        {
            return null;
        }
        if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var raw = header["bytes=".Length..];
        // 다중 범위는 첫 범위만 서빙한다(비디오는 단일 범위로 충분).
        var first = raw.Split(',', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? raw;
        // The range is split into at most two parts, so a value without a dash is rejected.
        var dash = first.Split('-', 2);
        if (dash.Length != 2)
        {
            return null;
        }
        var leftText = dash[0].Trim();
        var rightText = dash[1].Trim();

        long start;
        long end;
        if (leftText.Length == 0)
        {
            // 접미 범위 bytes=-N: 마지막 N바이트
            if (!TryParseInt64(rightText, out var suffix) || suffix <= 0)
            {
                return null;
            }
            // A suffix longer than the file starts at 0: bytes=-5000 on a 1000-byte file gives
            // 0-999, and bytes=-100 gives 900-999.
            start = Math.Max(0, fileSize - suffix);
            end = fileSize - 1;
        }
        else
        {
            if (!TryParseInt64(leftText, out start))
            {
                return null;
            }
            if (rightText.Length == 0)
            {
                // Open-ended range: bytes=200- on 1000 bytes gives 200-999.
                end = fileSize - 1;
            }
            else if (!TryParseInt64(rightText, out end))
            {
                return null;
            }
        }
        // An end past the file is clamped: bytes=0-5000 on 1000 bytes gives 0-999.
        if (end >= fileSize)
        {
            end = fileSize - 1;
        }
        // Rejects reversed ranges such as 5-2 or 3--5, and starts at or past the end, such as
        // 1000- on a 1000-byte file.
        if (start < 0 || start > end || start >= fileSize)
        {
            return null;
        }
        return (start, end);
    }

    /// <summary>
    /// Allows a sign but no spaces, group separators or decimals, and uses the invariant culture.
    /// </summary>
    private static bool TryParseInt64(string text, out long value)
        => long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Picks the response type by lowercased extension, so ".MP4" maps like ".mp4"; unknown
    /// extensions get application/octet-stream.
    /// </summary>
    internal static string ContentType(string path) => IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mp4" => "video/mp4",
        ".m4v" => "video/x-m4v",
        ".mov" => "video/quicktime",
        ".m4a" => "audio/mp4",
        ".mp3" => "audio/mpeg",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => "application/octet-stream",
    };

    // ── 접근 통계 ──

    private sealed class Request
    {
        /// <summary>
        /// Set to 200 or 206 when ServeFileCoreAsync creates the request.
        /// </summary>
        public int Status;
        public long Sent;
        public string Method = "";
        public string Token = "";
        /// <summary>
        /// Stamped when the object is created.
        /// </summary>
        public long StartedTicks = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Counts a request whose header arrived, which may trigger a periodic stats line.
    /// </summary>
    private void NoteRequestStart()
    {
        lock (_statsLock)
        {
            _statsRequests++;
        }
        ReportStatsIfNeeded();
    }

    /// <summary>
    /// Adds sent bytes to the current interval's total.
    /// </summary>
    private void NoteBytesSent(long count)
    {
        lock (_statsLock)
        {
            _statsBytes += count;
        }
        ReportStatsIfNeeded();
    }

    /// <summary>
    /// If LogThrottle.Reset returns a count for the failure key, a recovery notice with that count
    /// is logged before the completion passes its own throttled gate.
    /// </summary>
    private static void NoteRequestComplete(Request request)
    {
        if (LogThrottle.Reset("http_request_fail") is { } occurrences)
        {
            Log.LocalVideo.Notice($"http_request_recovered after={occurrences}");
        }
        LogThrottle.Gate("http_request_complete", every: 20);
    }

    /// <summary>
    /// Every failure increments the stats counter, but only the occurrences that LogThrottle.Gate
    /// lets through produce a log line. The token is logged as a hash.
    /// </summary>
    private void LogRequestFail(string reason, int status, string? token, Exception? error)
    {
        lock (_statsLock)
        {
            _statsFails++;
        }
        ReportStatsIfNeeded();
        if (LogThrottle.Gate("http_request_fail", every: 20) is not long occurrences)
        {
            // 조건별로 묶어서 센다.
            return;
        }
        var tokenField = token is null ? "" : $" token={Log.Hash(token)}";
        var errorField = error is null ? "" : " " + LogErrorFields.Fields(error);
        Log.LocalVideo.Error(
            $"http_request_fail reason={reason} status={status}{tokenField}{errorField} occurrences={occurrences}");
    }

    private static void LogRequestAbort(string reason, string? token, long sent, Exception? error)
    {
        // 클라이언트가 연결을 중간에 끊으면 이 경로를 탄다.
        // 정상 흐름이므로 건수만 묶어서 센다.
        LogThrottle.Gate("http_request_abort", every: 20);
    }

    /// <summary>
    /// Called after each counter update. The first call only starts the interval; later calls emit
    /// once the configured seconds have passed, and the timestamp is reset under the lock so only
    /// one caller emits per interval.
    /// </summary>
    private void ReportStatsIfNeeded()
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (_statsLock)
        {
            if (_lastStatsTicks == 0)
            {
                _lastStatsTicks = now;
                return;
            }
            if (System.Diagnostics.Stopwatch.GetElapsedTime(_lastStatsTicks, now).TotalSeconds < AppConfig.Relay.StatsIntervalSeconds)
            {
                return;
            }
            _lastStatsTicks = now;
        }
        // Emission runs outside the lock; EmitStats takes the lock again to swap the counters.
        EmitStats();
    }

    /// <summary>
    /// Reads and zeroes all three counters under one lock so no increment is lost or counted twice.
    /// An interval where all three are zero logs nothing.
    /// </summary>
    private void EmitStats()
    {
        long requests, fails, bytes;
        lock (_statsLock)
        {
            requests = _statsRequests;
            fails = _statsFails;
            bytes = _statsBytes;
            _statsRequests = 0;
            _statsFails = 0;
            _statsBytes = 0;
        }
        if (requests == 0 && fails == 0 && bytes == 0)
        {
            return;
        }
        Log.LocalVideo.Notice(
            $"http_stats requests={requests} size_b={bytes} fails={fails}");
    }
}
