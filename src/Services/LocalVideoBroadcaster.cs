/*
 * Sends videos to a connected peer for two independent targets, A and B, and serves their bytes
 * from a local HTTP server that is created lazily. A local file or a search result is registered
 * as URL tokens on that server. Its URL goes out over UDP, and the load is then committed to its
 * slot, which is watched for an acknowledgement and followed by background BPM analysis. Each
 * slot's Request and Generation counters let late async results drop themselves once a newer load
 * has begun or been committed. UDP events and background results come from other threads, so they
 * reach slot state only through _post, while the public load methods resume with
 * ConfigureAwait(true). A peer establishment rotates session tokens when the peer changes and
 * starts a periodic loop that announces the HTTP endpoint; Dispose stops all of these.
 */
using System.Net.Sockets;
using StreamMixDisplay.Network;
using StreamMixDisplay.Services.RemoteSource;
using StreamMixDisplay.Services.Bpm;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Services;

internal sealed class LocalVideoBroadcaster : IDisposable
{
    /// <summary>
    /// Stored as the last peer when an establishment carries no id, so that once any peer has been
    /// seen, a later null id counts as a peer change.
    /// </summary>
    private const string UnknownPeer = "<unknown>";
    /// <summary>
    /// Per-target state that the two public load paths, ack handling and BPM delivery share; it is
    /// read and written without locks, so callers reach it from the posted or resumed context.
    /// </summary>
    private sealed class Slot
    {
        public string FileName;
        public PlaybackState Playback;
        public string? FailReason;
        public string? ServedUrl; // 今送ったクエリ付き URL。iPad からの ack と照合する
        /// <summary>
        /// Bumped when a load starts; each await in that load compares its captured value so a
        /// newer load on the same slot makes it return silently.
        /// </summary>
        public int Request;
        public CancellationTokenSource? AckTimeout;
        public CancellationTokenSource? Remote;
        /// <summary>
        /// Bumped only by CommitLoad; a BPM result tagged with an older value is discarded.
        /// </summary>
        public int Generation;
        public int? Bpm;
        public bool Analyzing;
        public string Status = "";
        /// <summary>
        /// Server tokens of the committed load, unregistered when the next load commits.
        /// </summary>
        public List<string> ActiveTokens = new();
    }

    private readonly Slot _a = new(), _b = new();
    private readonly object _serverLock = new();
    private readonly UdpReceiver _udp;
    /// <summary>
    /// Queues an action onto the context that owns slot state; its bool result is ignored here.
    /// </summary>
    private readonly Func<Action, bool> _post;
    private readonly Func<Task> _beforeFirstListen;
    private LocalVideoHttpServer? _server;
    private ReceiverApiService? _api;
    private RemoteVideoPreparer? _preparer;
    /// <summary>
    /// Called once, when the server is first created, to build the API handler and preparer around
    /// it.
    /// </summary>
    private readonly Func<LocalVideoHttpServer, SessionTokenStore, (ReceiverApiService Api, RemoteVideoPreparer Preparer)> _remoteSourceFactory;
    private readonly SessionTokenStore _sessionTokens = new();
    /// <summary>
    /// Guards _lastPeerId together with token regeneration.
    /// </summary>
    private readonly object _tokenLock = new();
    private string? _lastPeerId;
    private CancellationTokenSource? _announceCts;
    private bool _disposed;
    /// <summary>
    /// Raised after any change a Snapshot could show.
    /// </summary>
    public event Action? Changed;

    public LocalVideoBroadcaster(
        UdpReceiver udp,
        Func<Action, bool> post,
        Func<Task> beforeFirstListen,
        Func<LocalVideoHttpServer, SessionTokenStore, (ReceiverApiService Api, RemoteVideoPreparer Preparer)> remoteSourceFactory)
    {
        _udp = udp;
        _post = post;
        _beforeFirstListen = beforeFirstListen;
        _remoteSourceFactory = remoteSourceFactory;
        // Both handlers only post, so the UDP receiver's thread never touches slot state.
        _udp.OnPeerEstablished += OnPeerEstablishedFromReceiver;
        _udp.OnLoadVideoAck += OnLoadVideoAckFromReceiver;
    }

    public LocalVideoHttpServer Server
    {
        get
        {
            // The lock makes creation happen once, even when the announce loop and the UI thread
            // race; after Dispose the getter throws ObjectDisposedException, which the load paths
            // catch.
            lock (_serverLock)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_server is null)
                {
                    var server = new LocalVideoHttpServer(null);
                    server.PortChanged += OnHttpPortChanged;
                    // The factory receives the server and the shared token store, so tokens it
                    // issues follow the rotation in HandlePeerEstablished.
                    var services = _remoteSourceFactory(server, _sessionTokens);
                    _api = services.Api;
                    _preparer = services.Preparer;
                    var api = _api;
                    // Captures the local api, not the field, so the handler keeps the instance
                    // that was built with this server.
                    server.ApiHandler = (route, query, ct) => api.HandleAsync(route, query, ct);
                    _server = server;
                }
                return _server;
            }
        }
    }

    // Server を作成して実体を用意するが、Server 自体はまだ起動しない。
    public RemoteVideoPreparer? RemotePreparer
    {
        // Reads Server first, so _preparer is filled by the factory before it is returned.
        get { _ = Server; return _preparer; }
    }

    public bool IsServerCreated { get { lock (_serverLock) return _server is not null; } }

    public TargetSnapshot Snapshot(LoadTarget target)
    {
        var s = SlotOf(target);
        return new TargetSnapshot(s.FileName, s.Status, s.Playback, s.FailReason, s.Bpm, s.Analyzing);
    }

    // sender の能力から見た利用可否。ack 済み UDP 試行がない間は送信対象を判別できないため
    // NotConnected を返す。対応外はエラーではない（詳細は SenderAvailability）。
    public SenderAvailability Availability
    {
        get
        {
            if (_udp.AckedEpoch is not { } acked) return SenderAvailability.NotConnected;
            if (_udp.IsVideoBlockedByVersion) return SenderAvailability.VersionBlocked;
            // PeerSupports is nullable: only an explicit false means unsupported, while null
            // (unknown) falls through to Available.
            if (_udp.PeerSupports(acked, "load_video") == false)
                return SenderAvailability.PeerUnsupported;
            return SenderAvailability.Available;
        }
    }

    // 以下のイベントは別スレッドから来るので、必ず UI スレッドへ寄せてから触る。
    private void OnPeerEstablishedFromReceiver(ulong epoch, string? peerId)
        => _post(() => HandlePeerEstablished(epoch, peerId));

    private void OnLoadVideoAckFromReceiver(ulong epoch, LoadVideoAck ack)
        => _post(() => ApplyLoadVideoAck(ack));

    /// <summary>
    /// A new port makes the last announcement stale, so the loop is restarted for the acked epoch
    /// if there is one.
    /// </summary>
    private void OnHttpPortChanged(int _)
    {
        _post(() =>
        {
            if (_udp.AckedEpoch is { } epoch) StartAnnounce(epoch);
        });
    }

    private void HandlePeerEstablished(ulong epoch, string? peerId)
    {
        // Events for an epoch that is no longer the acked attempt are dropped.
        if (_disposed || !_udp.IsAttemptAcked(epoch)) return;
        bool peerChanged;
        lock (_tokenLock)
        {
            // The first establishment never counts as a change because _lastPeerId is null; after
            // that, a different id or a missing id does.
            peerChanged = _lastPeerId is not null && (peerId is null || _lastPeerId != peerId);
            if (peerChanged) _sessionTokens.Regenerate();
            _lastPeerId = peerId ?? UnknownPeer;
        }
        if (peerChanged)
        {
            Log.LocalVideo.Notice("session_token_rotate reason=peer_changed");
            // Issued tokens are revoked and both slots' ack tracking is cleared, so acks or
            // requests tied to the old peer no longer match.
            _api?.RevokeIssuedTokens(_sessionTokens.CurrentGeneration);
            ResetLoadAck(_a);
            ResetLoadAck(_b);
            Changed?.Invoke();
        }
        // Only an explicit true keeps announcing; unknown support stops the loop.
        if (_udp.PeerSupports(epoch, "remote_source") == true) StartAnnounce(epoch);
        else StopAnnounce();
        Changed?.Invoke();
    }

    /// <summary>
    /// Cancels any running loop first, so at most one loop is tied to _announceCts; the task is not
    /// awaited, and its cancellation exceptions are swallowed inside it.
    /// </summary>
    private void StartAnnounce(ulong epoch) { StopAnnounce(); var cts = new CancellationTokenSource(); _announceCts = cts; _ = AnnounceLoopAsync(epoch, cts.Token); }
    /// <summary>
    /// Clears the field before cancelling, so a restart never sees a disposed source.
    /// </summary>
    private void StopAnnounce() { var cts = _announceCts; _announceCts = null; cts?.Cancel(); cts?.Dispose(); }

    private async Task AnnounceLoopAsync(ulong epoch, CancellationToken ct)
    {
        bool isRepeat = false;
        try
        {
            // Epoch and capability are checked again on each pass, so the loop ends by itself when
            // the attempt is superseded.
            while (!ct.IsCancellationRequested && _udp.IsAttemptAcked(epoch) && _udp.PeerSupports(epoch, "remote_source") == true)
            {
                try
                {
                    // An HTTP startup failure is logged and retried on the next pass instead of
                    // ending the loop.
                    int port = await EnsureHttpReadyAsync().ConfigureAwait(false);
                    if (ct.IsCancellationRequested) return;
                    _udp.SendSourceEndpoint(epoch, port, CurrentSessionToken(), isRepeat);
                }
                catch (Exception error) when (error is SocketException or IOException or InvalidOperationException)
                {
                    Log.LocalVideo.Error("source_endpoint_fail reason=http_server " + LogErrorFields.Fields(error));
                }
                // Only the first send of each loop run goes out with isRepeat false.
                isRepeat = true;
                // Cancellation throws here, and the outer catch turns that into a quiet exit.
                await Task.Delay(TimeSpan.FromSeconds(AppConfig.Relay.SourceEndpointRefreshIntervalSeconds), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    // 初めて HTTP を起動する場合だけ、立ち上げ直前に _beforeFirstListen を待つ。
    // 一度起動済みなら何も足さない。
    private async Task<int> EnsureHttpReadyAsync()
    {
        // The short-circuit avoids creating the server just to read Port; the hook runs when the
        // server is missing or has no port yet.
        if (!IsServerCreated || Server.Port is null)
            await _beforeFirstListen().ConfigureAwait(false);
        // EnsureReady creates or starts the server as needed and returns the port built into every
        // URL.
        return Server.EnsureReady();
    }

    private string CurrentSessionToken() => _sessionTokens.Current;

    // ---- ローカル動画 ----

    public async Task LoadFileAsync(string filePath, LoadTarget target)
    {
        // Without an acked attempt this returns before bumping Request, so a pending load on the
        // slot is not superseded.
        var slot = SlotOf(target);
        string wire = Wire(target);
        if (_udp.AckedEpoch is not { } epoch) { SetStatus(slot, "iPad が未接続です"); return; }
        int request = ++slot.Request;
        // Only this slot's remote preparation is cancelled; the other target keeps running.
        CancelPendingRemote(slot);
        string fileName = Path.GetFileName(filePath);
        SetStatus(slot, $"「{fileName}」を準備中...");
        // The disk check runs off the UI thread, and ConfigureAwait(true) brings the slot updates
        // back to the caller's context.
        bool exists = await Task.Run(() => File.Exists(filePath)).ConfigureAwait(true);
        if (_disposed || slot.Request != request) return;
        if (!exists) { SetStatus(slot, $"「{fileName}」が見つかりません"); return; }
        // The epoch captured at the start may have been replaced during the await.
        if (!_udp.IsAttemptAcked(epoch)) { SetStatus(slot, "iPad が未接続です"); return; }

        int port;
        try { port = await EnsureHttpReadyAsync().ConfigureAwait(true); }
        catch (Exception error) when (error is SocketException or IOException or InvalidOperationException)
        {
            // The status is written only if no newer load owns the slot, but the failure is logged
            // either way.
            if (slot.Request == request) SetStatus(slot, $"「{fileName}」を送れません（HTTP サーバ起動失敗）");
            Log.LocalVideo.Error("local_video_send_fail target=" + wire + " " + LogErrorFields.Fields(error));
            return;
        }
        catch (ObjectDisposedException) { return; }
        if (_disposed || slot.Request != request) return;
        if (!_udp.IsAttemptAcked(epoch)) { SetStatus(slot, "iPad が未接続です"); return; }
        // A null host means no address exists that the peer could reach.
        string? host = _udp.HostForLoadVideo(epoch);
        if (host is null) { SetStatus(slot, $"「{fileName}」を送れません（この PC の IP を取得できません）"); return; }
        var http = Server; // ここで起動済み
        // The returned token becomes the URL path that the peer requests.
        string token = http.Register(filePath, verify: null);
        string url = $"http://{host}:{port}/{token}";
        string title = Path.GetFileNameWithoutExtension(filePath);
        // On a failed send the token is unregistered, so nothing is left serving a URL the peer
        // never got.
        if (!_udp.SendLoadVideo(epoch, wire, url, title))
        { http.Unregister(token); SetStatus(slot, $"「{fileName}」の送信に失敗しました（iPad との接続を確認してください）"); return; }
        int gen = CommitLoad(slot, epoch, [token], fileName, url);
        // Set after CommitLoad, which clears Analyzing.
        slot.Analyzing = true;
        SetStatus(slot, "送信しました / BPM 解析中...");
        Log.LocalVideo.Notice("local_video_send target=" + wire);
        AnalyzeLocalInBackground(filePath, target, gen, request, url);
    }

    /// <summary>
    /// ExecuteSynchronously keeps the continuation on the thread that finished detection, and the
    /// post moves DeliverBpm back to the slot's context.
    /// </summary>
    private void AnalyzeLocalInBackground(string filePath, LoadTarget target, int generation, int request, string servedUrl)
    {
        // CPU を食う処理は優先度最低のスレッドへ押しやり、ドロップ直後の
        // load_video 送信やムービー再生を飢えさせない。
        RunDetection(filePath).ContinueWith(
            task => _post(() => DeliverBpm(target, task.Result, generation, request, servedUrl, "BPM 解析失敗（iPad 側で手動設定可）")),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Any failure except OutOfMemoryException becomes a null BPM, so callers always get a result.
    /// </summary>
    private static Task<int?> RunDetection(string filePath)
    {
        return LocalBpmDetectionService.RunBelowNormal(() =>
        {
            try
            {
                var (detection, _) = new LocalBpmDetectionService().DetectClassifyingFailure(filePath, CancellationToken.None);
                return detection.Bpm;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                Log.Bpm.Error("bpm_detect_fail reason=unexpected " + LogErrorFields.Fields(error));
                return null;
            }
        });
    }

    private void AnalyzeRemoteInBackground(PreparedRemoteVideo prepared, int port, LoadTarget target, int generation, int request, string servedUrl)
    {
        string wire = Wire(target);
        // 音声のみの解析対象は先頭 2 MiB を、音声と映像が一体の場合は全体（256 MiB まで）を取り込む。
        long bytes;
        // Audio-only analysis fetches a fixed prefix; muxed media needs its full length, so that
        // length must be known and within the configured maximum.
        if (prepared.AnalysisIsAudioOnly)
        {
            bytes = AppConfig.BpmAnalysis.RemoteAudioPrefixBytes;
        }
        else
        {
            // An unknown length is logged as size_b=-1 and treated like an oversized one, which
            // ends analysis at once with a null BPM.
            if (prepared.AnalysisLength is not { } analysisLength || analysisLength <= 0 || analysisLength > AppConfig.BpmAnalysis.RemoteMuxedMaxBytes)
            {
                Log.Bpm.Notice($"remote_bpm_skip target={wire} reason=muxed_too_large size_b={prepared.AnalysisLength ?? -1}");
                DeliverBpm(target, null, generation, request, servedUrl, "送信しました / この動画は BPM を自動解析できません（iPad 側で手動設定可）");
                return;
            }
            bytes = analysisLength;
        }
        // The analysis copy is fetched over loopback with its own token, not through the host
        // address given to the peer.
        var url = new Uri($"http://127.0.0.1:{port}/{prepared.AnalysisToken}");
        _ = Task.Run(async () =>
        {
            int? bpm = null;
            // A fresh file name per run keeps concurrent analyses apart; the finally block deletes
            // it, and a failed delete is only logged.
            string temp = Path.Combine(Path.GetTempPath(), $"StreamMixRemoteBPM-{Guid.NewGuid():N}.mp4");
            try
            {
                await RemoteVideoPreparer.FetchPrefixToFileAsync(url, bytes, temp, CancellationToken.None).ConfigureAwait(false);
                bpm = await RunDetection(temp).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                Log.Bpm.Error("remote_bpm_fetch_fail target=" + wire + " " + LogErrorFields.Fields(error));
            }
            finally
            {
                try { File.Delete(temp); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { Log.Bpm.Error("remote_bpm_temp_delete_fail " + LogErrorFields.Fields(error)); }
            }
            // Posted even after a failure, with bpm null, so Analyzing clears and the peer still
            // gets a result.
            _post(() => DeliverBpm(target, bpm, generation, request, servedUrl, "BPM 解析失敗（iPad 側で手動設定可）"));
        });
    }

    /// <summary>
    /// Both callers pass failureStatus, so the default is never used here.
    /// </summary>
    private void DeliverBpm(LoadTarget target, int? bpm, int generation, int request, string servedUrl, string failureStatus = "BPM 解析失敗（iPad 側で手動設定可）")
    {
        if (_disposed) return;
        var slot = SlotOf(target);
        string wire = Wire(target);
        // A newer commit makes this result stale. Example: X commits as generation 1, Y then
        // commits as 2, and X's result arrives with 1, so it is dropped.
        if (slot.Generation != generation)
        {
            Log.LocalVideo.Notice("bpm_discard_stale target=" + wire);
            return;
        }
        slot.Analyzing = false;
        // If a newer load has started but not committed (same generation), the BPM is still stored
        // and sent, but the newer load's status text is left alone.
        bool isCurrent = slot.Request == request;
        if (bpm is { } value)
        {
            slot.Bpm = value;
            // servedUrl goes with the BPM so the peer can tie it to the load it received.
            bool sent = SendBpm(wire, value, servedUrl);
            if (isCurrent) slot.Status = sent ? $"BPM: {value}" : $"BPM: {value}（iPad へ送信失敗）";
        }
        else
        {
            SendBpm(wire, 0, servedUrl); // 0 = 解析失敗を示し、iPad の解析中表示を解除する
            if (isCurrent) slot.Status = failureStatus;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns false without sending when no attempt is acked.
    /// </summary>
    private bool SendBpm(string wire, int bpm, string servedUrl)
        => _udp.AckedEpoch is { } epoch && _udp.SendVideoBpm(epoch, wire, bpm, servedUrl);

    // ---- 動画検索結果のリモート送出 ----

    public async Task LoadRemoteAsync(VideoSearchItem item, LoadTarget target)
    {
        var slot = SlotOf(target);
        string wire = Wire(target);
        if (_udp.AckedEpoch is not { } epoch) { SetStatus(slot, "iPad が未接続です"); return; }
        int request = ++slot.Request;
        CancelPendingRemote(slot);
        string title = item.Title;
        SetStatus(slot, $"「{title}」を準備中...");
        string op = Log.NewOp();
        string videoId = item.VideoId;
        Log.Source.Notice($"remote_video_prepare_start video={Log.Sanitize(videoId, 160)} target={wire} op={op}");
        // Stored in the slot, so a later load on the same slot, or Dispose, can cancel
        // PrepareAsync.
        var cts = new CancellationTokenSource();
        slot.Remote = cts;
        PreparedRemoteVideo? prepared = null;
        try
        {
            int port = await EnsureHttpReadyAsync().ConfigureAwait(true);
            prepared = await RemotePreparer!.PrepareAsync(videoId, port, op, cts.Token).ConfigureAwait(true);
            // Prepared tokens are released on every exit before CommitLoad, since nothing will
            // ever serve them for this load.
            if (_disposed || slot.Request != request || cts.IsCancellationRequested)
            {
                ReleaseTokens(prepared.Tokens);
                return;
            }
            if (!_udp.IsAttemptAcked(epoch))
            {
                ReleaseTokens(prepared.Tokens);
                SetStatus(slot, "iPad が未接続です");
                return;
            }
            string? host = _udp.HostForLoadVideo(epoch);
            if (host is null)
            {
                ReleaseTokens(prepared.Tokens);
                SetStatus(slot, $"「{title}」を送れません（この PC の IP を取得できません）");
                return;
            }
            // EntryPath, not a single file token, is the entry point the peer loads.
            string url = $"http://{host}:{port}/{prepared.EntryPath}";
            if (!_udp.SendLoadVideo(epoch, wire, url, prepared.Title))
            {
                ReleaseTokens(prepared.Tokens);
                SetStatus(slot, $"「{title}」の送信に失敗しました（iPad との接続を確認してください）");
                return;
            }
            int gen = CommitLoad(slot, epoch, prepared.Tokens, prepared.Title, url);
            Log.Source.Notice(
                $"remote_video_send video={Log.Sanitize(videoId, 160)} target={wire} " +
                $"kind={prepared.Kind.ToLog()} op={op}");
            string audioNote = prepared.Kind == PreparedRemoteVideoKind.VideoOnly ? "（音声なし）" : "";
            if (prepared.AnalysisToken is not null)
            {
                slot.Analyzing = true;
                SetStatus(slot, $"送信しました{audioNote} / BPM 解析中...");
                // url is passed as servedUrl, so the BPM message matches the URL sent in
                // load_video.
                AnalyzeRemoteInBackground(prepared, port, target, gen, request, url);
            }
            else
            {
                // 音声の無い動画では解析用 token が立たないので、解析のスキップを slot の終端状態へ移す。
                DeliverBpm(target, null, gen, request, url, $"送信しました{audioNote} / 音声が無いため BPM は解析できません");
            }
        }
        catch (OperationCanceledException) { return; }
        catch (ObjectDisposedException) { return; }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Tokens from a preparation that finished and then failed later on are released here.
            if (prepared is not null) ReleaseTokens(prepared.Tokens);
            if (slot.Request == request && !_disposed) SetStatus(slot, $"「{title}」: " + DescribeRemoteFailure(error));
            Log.Source.Error($"remote_video_prepare_fail video={Log.Sanitize(videoId, 160)} target={wire} {LogErrorFields.Fields(error)} op={op}");
        }
        finally
        {
            // A newer load may already have put its own source in slot.Remote; only this call's
            // own source is cleared.
            if (ReferenceEquals(slot.Remote, cts)) slot.Remote = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Error kinds without a specific message get a generic text, and any other exception is
    /// reported as a network problem.
    /// </summary>
    private static string DescribeRemoteFailure(Exception error) => error is VideoSourceException source
        ? source.Kind switch
        {
            VideoSourceErrorKind.AllInstancesFailed => "動画の情報を取得できません（インスタンスに接続できません）",
            VideoSourceErrorKind.NoPlayableStream => "再生できる形式がありません（別の動画を選んでください）",
            _ => "動画の情報を取得できません",
        }
        : "準備に失敗しました（ネットワークを確認してください）";

    // 同じスロット内の未完了の準備はここで取り消し、別スロットの処理は触らない（独立性）。
    private static void CancelPendingRemote(Slot slot)
    {
        // The source is taken out before cancelling; the catch covers one that its load already
        // disposed.
        var old = slot.Remote;
        slot.Remote = null;
        try { old?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void ReleaseTokens(IEnumerable<string> tokens)
    {
        // Skipped when disposed or when the server was never created, so releasing never creates a
        // server.
        if (_disposed || !IsServerCreated) return;
        var http = Server;
        foreach (string token in tokens) http.Unregister(token);
    }

    // ---- 共通：送信・報告・解放 ----

    private int CommitLoad(Slot slot, ulong epoch, IReadOnlyList<string> tokens, string fileName, string url)
    {
        // Old tokens, the old URL and the ack timer are dropped before the new load takes the
        // slot.
        ReleaseServed(slot);
        slot.ActiveTokens = tokens.ToList();
        slot.ServedUrl = url;
        slot.FileName = fileName;
        slot.FailReason = null;
        slot.Bpm = null;
        slot.Analyzing = false;
        int generation = ++slot.Generation; // これより前に走った BPM 結果は届き次第破棄する
        // Only an explicit true waits for an ack under a timeout.
        if (_udp.PeerSupports(epoch, "load_video_ack") == true)
        {
            slot.Playback = PlaybackState.Awaiting;
            StartAckTimeout(slot, url);
        }
        else
        {
            CancelAckTimeout(slot);
            slot.Playback = PlaybackState.Unconfirmed; // 対応外 sender は確認不能
        }
        Changed?.Invoke();
        return generation;
    }

    // iPad からの回答。ack の URL が今送ったものと一致しなければ捨てる
    // （古い返答の後出しで新しい送信を塗り替えない）。
    private void ApplyLoadVideoAck(LoadVideoAck ack)
    {
        if (_disposed) return;
        // Any value other than "A" maps to target B.
        var target = ack.Target == "A" ? LoadTarget.A : LoadTarget.B;
        var slot = SlotOf(target);
        if (slot.ServedUrl != ack.Url) return; // 別の送信への回答
        if (slot.Playback is PlaybackState.Ready or PlaybackState.Failed) return; // 確定済みは覆さない
        // The ack has arrived, so the pending timeout must not later mark NoResponse.
        CancelAckTimeout(slot);
        switch (ack.Status)
        {
            case LoadVideoAckStatus.Ready:
                slot.Playback = PlaybackState.Ready;
                slot.FailReason = null;
                break;
            case LoadVideoAckStatus.Failed:
                slot.Playback = PlaybackState.Failed;
                slot.FailReason = ack.Reason;
                break;
            // Every other status means the peer replaced the video.
            default:
                slot.Playback = PlaybackState.Replaced;
                break;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Clearing ServedUrl makes late acks fail the URL match; ActiveTokens stay until the next
    /// commit.
    /// </summary>
    private void ResetLoadAck(Slot slot)
    {
        CancelAckTimeout(slot);
        slot.ServedUrl = null;
        slot.Playback = PlaybackState.None;
        slot.FailReason = null;
    }

    private void StartAckTimeout(Slot slot, string url)
    {
        CancelAckTimeout(slot);
        var cts = new CancellationTokenSource();
        slot.AckTimeout = cts;
        // The log label comes from which slot instance this is.
        string target = ReferenceEquals(slot, _a) ? "A" : "B";
        _ = AckTimeoutAsync(slot, url, target, cts.Token);
    }

    private async Task AckTimeoutAsync(Slot slot, string url, string target, CancellationToken ct)
    {
        // Cancellation returns without posting anything.
        try { await Task.Delay(TimeSpan.FromSeconds(AppConfig.Network.LoadVideoAckTimeoutSeconds), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        // The check runs again in the posted action, since the slot may have changed between the
        // delay ending and this running.
        _post(() =>
        {
            // ready/failed/replaced/再送信済みへ遷移済みなら触らない
            if (_disposed || slot.ServedUrl != url || slot.Playback != PlaybackState.Awaiting) return;
            Log.LocalVideo.Notice($"load_video_ack_timeout target={target} after_s={AppConfig.Network.LoadVideoAckTimeoutSeconds}");
            slot.Playback = PlaybackState.NoResponse;
            Changed?.Invoke();
        });
    }

    private static void CancelAckTimeout(Slot slot)
    {
        // The field is cleared before cancelling, so the slot never holds a disposed source.
        var cts = slot.AckTimeout;
        slot.AckTimeout = null;
        cts?.Cancel();
        cts?.Dispose();
    }

    private void ReleaseServed(Slot slot)
    {
        // The list is swapped out before unregistering, so the slot never exposes tokens that are
        // being released.
        var tokens = slot.ActiveTokens;
        slot.ActiveTokens = new List<string>();
        slot.ServedUrl = null;
        CancelAckTimeout(slot);
        ReleaseTokens(tokens);
    }

    private void SetStatus(Slot slot, string text)
    {
        slot.Status = text;
        Changed?.Invoke();
    }

    /// <summary>
    /// Any target other than A resolves to slot B; Wire follows the same rule.
    /// </summary>
    private Slot SlotOf(LoadTarget target) => target == LoadTarget.A ? _a : _b;
    private static string Wire(LoadTarget target) => target == LoadTarget.A ? "A" : "B";

    public void ReportDropRejected(string fileName, LoadTarget target)
        => SetStatus(SlotOf(target), "動画ファイルではありません: " + fileName);

    public void Dispose()
    {
        LocalVideoHttpServer? server;
        lock (_serverLock)
        {
            // Setting the flag under _serverLock makes later Server reads throw, and a second
            // Dispose returns early.
            if (_disposed) return;
            _disposed = true;
            server = _server;
        }
        // Actions already posted still run, but they check _disposed and do nothing.
        _udp.OnPeerEstablished -= OnPeerEstablishedFromReceiver;
        _udp.OnLoadVideoAck -= OnLoadVideoAckFromReceiver;
        StopAnnounce();
        CancelAckTimeout(_a);
        CancelAckTimeout(_b);
        CancelPendingRemote(_a);
        CancelPendingRemote(_b);
        // The server is disposed outside the lock.
        server?.Dispose();
    }
}
