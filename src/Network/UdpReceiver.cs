using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Models;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Network;

/// <summary>
/// Consumers read media through GetChannelReader and drive the link through BeginAttempt, Stop, the
/// Send methods and the epoch-scoped queries; many public getters read _current once without taking
/// _stateLock and work on that snapshot.
/// </summary>
public class UdpReceiver : IFrameSource, IDisposable
{
    // Small smoothing buffer per stream. This is the only place frames are discarded
    // on a full queue (DropOldest).
    private const int ChannelCapacity = 16;

    // The attempt that currently owns the socket; every event is matched against it.
    private volatile ConnectionAttempt? _current;
    /// <summary>
    /// Incremented once per attempt inside BeginAttempt, so the first attempt gets epoch 1;
    /// CurrentEpoch reports 0 when no attempt exists, a value no real attempt carries.
    /// </summary>
    private ulong _epoch;  // guarded by _stateLock

    /// <summary>
    /// Mirror of the current attempt's socket, set in OpenSocket and cleared in EndAttemptLocked
    /// only when the ending attempt is still current; SendDeckState reads it without the lock.
    /// </summary>
    private UdpClient? _udpClient;
    /// <summary>
    /// Connected peer endpoint of the current attempt; cleared together with _udpClient.
    /// </summary>
    private IPEndPoint? _remoteEndPoint;
    /// <summary>
    /// True from socket open until the current attempt ends; SecondsSinceLastInbound and
    /// SendDeckState use it as a cheap liveness check.
    /// </summary>
    private volatile bool _running;

    // Replaced as a whole set whenever the stream topology changes.
    private volatile Dictionary<byte, Channel<NalItem>>? _nalChannels;

    // Heartbeat state, only modified under _stateLock.
    private Timer? _heartbeatTimer;
    /// <summary>
    /// Runs CheckLinkState every HeartbeatCheckIntervalSeconds for the acknowledged attempt.
    /// </summary>
    private Timer? _linkCheckTimer;
    /// <summary>
    /// Ping seq counter, reset to 0 whenever the heartbeat starts or stops, so each acknowledged
    /// attempt numbers its pings from 1.
    /// </summary>
    private int _pingSequence;
    /// <summary>
    /// Never reset, so handshake seq values stay distinct across attempts; that is what lets
    /// HandleHandshakeAck reject an ack echoing an older attempt's seq by range alone.
    /// </summary>
    private int _handshakeSequence;
    /// <summary>
    /// Last degraded state reported to subscribers; CheckLinkState notifies only when the newly
    /// computed state differs from it.
    /// </summary>
    private bool _linkDegraded;

    // Ticks of the last packet from the peer.
    private long _lastInboundActivityTicks;

    // Silence ≥ 2.5s degrades the link; silence ≥ 5s declares the link lost.
    private const double HeartbeatIntervalSeconds = 2.0;
    /// <summary>
    /// With a 1s check and a 2.5s degraded threshold, degradation is noticed between 2.5s and 3.5s
    /// of silence, and loss likewise between 5s and 6s.
    /// </summary>
    private const double HeartbeatCheckIntervalSeconds = 1.0;
    private const double LinkDegradedThresholdSeconds = 2.5;
    /// <summary>
    /// Also bounds HasFreshInbound, so a user handshake is parked only while some packet arrived
    /// within the last 5s.
    /// </summary>
    private const double LinkLostThresholdSeconds = 5.0;

    // Auto-reconnect state (only modified under _stateLock).
    private Timer? _reconnectTimer;
    /// <summary>
    /// Number of the try the loop is on; it is the exponent input for the backoff in
    /// ScheduleReconnectAttemptLocked and is reset to 0 when a loop starts or stops.
    /// </summary>
    private int _reconnectAttempt;
    /// <summary>
    /// Volatile so IsAutoReconnecting can be read without the lock; writes happen under _stateLock.
    /// </summary>
    private volatile bool _isAutoReconnecting;
    /// <summary>
    /// Generation of the reconnect loop, incremented when a loop starts and again when it stops;
    /// timers and auto-reconnect attempts carry the id they were created for, so a callback from an
    /// older loop finds a mismatch and does nothing.
    /// </summary>
    private int _reconnectLoopId;
    /// <summary>
    /// Set when the loop's latest end was an occupied rejection; it switches the backoff cap to
    /// MaxOccupiedReconnectInterval and makes rediscovery report Occupied instead of shortcutting.
    /// </summary>
    private bool _reconnectOccupied;
    /// <summary>
    /// Consecutive occupied rejections within the loop; it pushes _reconnectAttempt up so each
    /// further rejection doubles the wait.
    /// </summary>
    private int _occupiedRejectStreak;
    /// <summary>
    /// Makes the next ScheduleReconnectAttemptLocked use a zero delay; set by a rediscovery that
    /// could not fire the timer at once.
    /// </summary>
    private bool _shortcutPending;

    // Endpoint ("ip:port") announced by Bonjour while a reconnect loop is running. Cleared
    // whenever the loop stops.
    private string? _shortcutEndpoint;
    /// <summary>
    /// Cause reported with each schedule and in CurrentReconnectNotice; updated as each try of the
    /// loop ends.
    /// </summary>
    private ReconnectCause _reconnectCause = ReconnectCause.Lost;
    // Monotonic ms at which the pending reconnect timer is scheduled to fire
    private long? _reconnectNextAtMs;
    /// <summary>
    /// Occupant name from the last occupied rejection, exposed only while the cause is Occupied.
    /// </summary>
    private string _reconnectOccupiedBy = string.Empty;

    /// <summary>
    /// Endpoint the reconnect loop targets; written by user attempts, by every fresh ack and by
    /// rediscovery in TryReconnectNow. A null host means no loop can start.
    /// </summary>
    private string? _lastHost;
    private int _lastPort;
    /// <summary>
    /// Scope source passed to each auto-reconnect attempt; rediscovery sets it to Mdns.
    /// </summary>
    private ScopeSource _lastScopeHint = ScopeSource.Manual;

    /// <summary>
    /// Backoff caps in seconds: ordinary retries stop growing at 8s, occupied retries at 60s.
    /// </summary>
    private const double MaxReconnectInterval = 8.0;
    private const double MaxOccupiedReconnectInterval = 60.0;
    /// <summary>
    /// Handshake ack windows: 15s for a user attempt, 5s for an auto-reconnect attempt and for each
    /// extension of a parked user attempt.
    /// </summary>
    private const double ConnectionTimeoutSeconds = 15.0;
    private const double ReconnectHandshakeTimeoutSeconds = 5.0;

    // At most one deck_state datagram in flight (latest-wins)
    private int _deckStatesInFlight;
    /// <summary>
    /// Written into _deckStatesInFlight by the compare-exchange that claims the single send slot;
    /// any non-zero value means a send is busy.
    /// </summary>
    private const int MaxDeckStatesInFlight = 1;

    // mode_mismatch: re-raise only after this long of a persistent mismatch
    private const double ModeMismatchRaiseIntervalSeconds = 2.0;

    /// <summary>
    /// Stored as an int so any thread can read it with Volatile.Read; it is written only under
    /// _stateLock in SetStreamMode.
    /// </summary>
    private int _currentStreamModeValue;

    // Counters/stats — interlocked-incremented from the receive thread, drained on the stats tick
    private int _frameCount;        // delivered NAL units
    /// <summary>
    /// Counts channel evictions, failed channel writes and malformed single-fragment packets across
    /// every stream.
    /// </summary>
    private int _dropCount;         // drops on the active media set
    /// <summary>
    /// Raw datagram bytes, JSON control messages included, since the add happens before the JSON
    /// check.
    /// </summary>
    private long _bytesReceived;
    /// <summary>
    /// Socket errors seen by the receive loop; reset when a new socket opens, not when stats are
    /// drained.
    /// </summary>
    private long _receiveErrorCount;

    // Stale-epoch drops are summarized on a window instead of per packet. Flushed
    // every 10s in CheckLinkState and once more on attempt end.
    private long _staleJsonDrops;
    /// <summary>
    /// Packets received after their attempt stopped running; flushed together with _staleJsonDrops.
    /// </summary>
    private long _staleRecvDrops;
    private const double StaleStatsIntervalSeconds = 10.0;

    // Per-stream stale drop counters for the display path and the output path.
    private readonly long[] _staleDisplayDrops = new long[3];
    /// <summary>
    /// Three slots each, indexed by stream id; NoteStaleFrameDrop ignores ids of 3 and above.
    /// </summary>
    private readonly long[] _staleSpoutLateDrops = new long[3];
    // rate-limits the stale stats flush
    private long _lastStaleStatsReportTicks = DateTime.UtcNow.Ticks;

    /// <summary>
    /// Per-stream frame, drop and byte counters for the active mode, replaced together with the
    /// channels; a stream missing from it simply goes uncounted.
    /// </summary>
    private volatile Dictionary<byte, StreamCounters> _streamCounters;
    // Stream id → forwarding stats. Accessed as an atomic whole-reference swap only.
    private volatile Dictionary<byte, FrameStats> _streamStats = new();

    // Shared host resolution so repeated attempts to the same name reuse one lookup.
    private Task<IPAddress?>? _resolveTask;
    /// <summary>
    /// Host of the in-flight _resolveTask; BeginAttempt reuses that task only for the same host,
    /// compared case-insensitively, and only while it is still running.
    /// </summary>
    private string? _resolveTaskHost;
    /// <summary>
    /// Incremented each time a reconnect timer is armed; a timer callback carrying an older value
    /// exits at once.
    /// </summary>
    private int _reconnectScheduleGen;
    /// <summary>
    /// Length of a per-attempt stream_stats window in Environment.TickCount64 milliseconds.
    /// </summary>
    private const long StreamStatsIntervalMs = 10000;
    /// <summary>
    /// 1 while UpdateStats runs; the compare-exchange on it lets only one thread compute stats at a
    /// time.
    /// </summary>
    private int _statsUpdating;

    // Guards _current, _epoch, every state transition and the reconnect state.
    private readonly object _stateLock = new();
    /// <summary>
    /// Start of the current stats interval; UpdateStats divides counts by the seconds since then
    /// and restarts it.
    /// </summary>
    private DateTime _statsStart = DateTime.UtcNow;

    /// <summary>
    /// Every event that concerns an attempt carries its epoch, so subscribers can compare it with
    /// CurrentEpoch and ignore news about a superseded attempt.
    /// </summary>
    public event Action<ulong>? OnAttemptStarted;
    public event Action<ulong, string>? OnHandshakeAckReceived;
    public event Action<ulong, HandshakeAckInfo>? OnPeerInterfaceReceived;
    public event Action<ulong, string?>? OnPeerEstablished;
    internal event Action<ulong, LoadVideoAck>? OnLoadVideoAck;
    public event Action<ulong>? OnConnectionLost;
    public event Action<int>? OnReconnectAttempt;
    /// <summary>
    /// Arguments are the loop's try number, the delay in seconds before it runs, and the cause.
    /// </summary>
    public event Action<int, double, ReconnectCause>? OnReconnectScheduled;
    public event Action<ulong, bool>? OnLinkDegradedChanged;
    public event Action<ulong>? OnVideoSilenceChanged;
    // occupiedBy from handshake_reject (empty when absent), willRetry
    public event Action<ulong, string, bool>? OnHandshakeRejected;
    public event Action<ulong>? OnHandshakePending;
    /// <summary>
    /// Arguments are epoch, terminal state, end reason, origin, and whether the reconnect loop will
    /// try again.
    /// </summary>
    public event Action<ulong, AttemptState, string, AttemptOrigin, bool>? OnAttemptEnded;
    public event Action<ulong, StreamMode, bool>? OnPeerModeMismatch;   // (epoch, peer mode, shouldShowSwitchNotice)
    public event Action<ulong, PeerVersionInfo>? OnPeerVersionResolved;
    /// <summary>
    /// Raised when a version verdict first blocks video for the attempt, after its channels were
    /// reset.
    /// </summary>
    public event Action<ulong>? OnVideoVersionGateArmed;

    /// <summary>
    /// Null until a handshake ack for the current attempt produced a verdict.
    /// </summary>
    public VersionCompatibility? PeerCompatibility => _current?.PeerCompatibility;

    public bool IsVideoBlockedByVersion => _current?.IsVideoBlockedByVersion ?? false;

    // Null when no attempt exists or the peer sent no feature list.
    public bool? PeerSupports(string feature)
    {
        // PeerFeatures stays null until a valid ack, and also when the ack had no features array.
        var features = _current?.PeerFeatures;
        return features == null ? null : features.Contains(feature);
    }

    public PeerVersionInfo? CurrentPeerVersionInfo
    {
        get
        {
            var attempt = _current;
            if (attempt == null || !attempt.IsLive) return null;
            var compatibility = attempt.PeerCompatibility;
            if (compatibility == null) return null;
            // The stored value is -1 when the ack had no protocolVersion, so only positive values
            // are reported; 0 maps to null as well.
            int protocol = Volatile.Read(ref attempt.PeerProtocolVersionValue);
            return new PeerVersionInfo(
                compatibility.Value,
                protocol > 0 ? protocol : null,
                attempt.PeerAppVersion,
                attempt.PeerFeatures ?? Array.Empty<string>());
        }
    }

    public StreamMode LastIndicatedPeerMode
    {
        // Falls back to Mix when no attempt exists; for an attempt without any indication it reads
        // the field's initial value, so callers check HasPeerModeIndication first.
        get { var attempt = _current; return attempt == null ? StreamMode.Mix : (StreamMode)Volatile.Read(ref attempt.LastIndicatedPeerModeValue); }
    }

    public bool HasPeerModeIndication
    {
        get { var attempt = _current; return attempt != null && attempt.IsLive && Volatile.Read(ref attempt.HasPeerModeIndicationValue) != 0; }
    }

    public StreamMode CurrentStreamMode => (StreamMode)Volatile.Read(ref _currentStreamModeValue);
    public bool IsRunning => _running;

    // Epoch of the current attempt — the generation token for commands issued to it later.
    public ulong CurrentEpoch => _current?.Epoch ?? 0;
    /// <summary>
    /// The pattern reads _current once, so the epoch and liveness checks see the same attempt even
    /// if another thread replaces it.
    /// </summary>
    public bool IsAttemptLive(ulong epoch) => _current is { Epoch: var currentEpoch } attempt
        && currentEpoch == epoch && attempt.IsLive;

    // At least one tracked video stream is currently silent. Only defined while Acked.
    public bool IsVideoSilent => _current is { State: AttemptState.Acked, Liveness.IsSilent: true };
    public long ReceiveErrorCount => Interlocked.Read(ref _receiveErrorCount);

    /// <summary>
    /// Replaced as a whole by UpdateStats at most once per second; the initial zeros stay until the
    /// first interval of at least one second completes.
    /// </summary>
    public FrameStats Stats { get; private set; } = new(0, 0, 0);

    /// <summary>
    /// Channels and counters exist from construction for the Mix layout, so GetChannelReader works
    /// before any attempt has been made.
    /// </summary>
    public UdpReceiver()
    {
        _nalChannels = CreateChannels(StreamMode.Mix);
        _streamCounters = CreateCounters(StreamMode.Mix);
    }

    /// <summary>
    /// Readers see at most 16 queued NAL units per stream; when the receive loop writes to a full
    /// channel the oldest item is evicted and the callback counts it as a drop. SingleWriter fits
    /// because only the receive loop writes, and each channel set is replaced rather than reused
    /// across attempts.
    /// </summary>
    private Channel<NalItem> CreateChannel(byte streamId) => Channel.CreateBounded<NalItem>(
        new BoundedChannelOptions(ChannelCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleWriter = true,
            SingleReader = true,
        },
        // Count each item evicted by DropOldest.
        item => OnChannelItemDropped(streamId));

    /// <summary>
    /// Charges one drop to three tallies: the global drop count, the stream's counters in the
    /// active set, and the current attempt's per-stream arrays; a stream id missing from one table
    /// is skipped for that tally only.
    /// </summary>
    private void OnChannelItemDropped(byte streamId)
    {
        Interlocked.Increment(ref _dropCount);
        if (_streamCounters.TryGetValue(streamId, out var counters))
            Interlocked.Increment(ref counters.Drops);
        // Per-attempt stream stats are charged to the current attempt.
        var attempt = _current;
        // Also called from ProcessPacket for a malformed single-fragment packet, so that case
        // lands in both the drop and queue-drop columns.
        if (attempt != null && streamId < attempt.StatDropped.Length)
        {
            Interlocked.Increment(ref attempt.StatDropped[streamId]);
            Interlocked.Increment(ref attempt.StatDroppedQueue[streamId]);
        }
    }

    /// <summary>
    /// One fresh channel per video stream id the mode yields; an id absent here makes ProcessPacket
    /// discard that stream's packets and GetChannelReader throw.
    /// </summary>
    private Dictionary<byte, Channel<NalItem>> CreateChannels(StreamMode mode)
    {
        var channels = new Dictionary<byte, Channel<NalItem>>();
        foreach (var id in mode.VideoStreamIds())
            channels[id] = CreateChannel(id);
        return channels;
    }

    private static Dictionary<byte, StreamCounters> CreateCounters(StreamMode mode)
    {
        var counters = new Dictionary<byte, StreamCounters>();
        foreach (var id in mode.VideoStreamIds())
            counters[id] = new StreamCounters();
        return counters;
    }

    /// <summary>
    /// Completing with a null error ends each reader's stream normally; TryComplete on an already
    /// completed channel just returns false, so completing a set twice is harmless.
    /// </summary>
    private static void CompleteAllChannels(IReadOnlyDictionary<byte, Channel<NalItem>> channels)
    {
        foreach (var channel in channels.Values)
            channel.Writer.TryComplete(null);
    }

    // Caller holds _stateLock. Replaces every stream channel with a fresh set for `mode`
    // and clears per-attempt fragment state. Old channels complete without error, so a
    // blocked old reader wakes and exits.
    private void ResetChannelsLocked(StreamMode mode)
    {
        // Completing the old set before publishing the new one makes readers still waiting on old
        // channels finish, so consumers must fetch new readers after a mode switch or a new
        // socket.
        CompleteAllChannels(_nalChannels);
        _nalChannels = CreateChannels(mode);
        _streamCounters = CreateCounters(mode);
        // Per-stream rates restart too, so StatsFor reports zeros until the next UpdateStats.
        _streamStats = new Dictionary<byte, FrameStats>();
        // Partial fragments, the sequence window and silence records belong to the old layout and
        // would otherwise be attributed to the new channels.
        _current?.Reassembly.Clear();
        _current?.SeqWindow.Clear();
        _current?.Liveness.Reset();
    }

    /// <summary>
    /// Switches the local stream layout without telling the peer. The current attempt's stats
    /// window is flushed first so counts from the old layout are logged before the channels are
    /// replaced, and the silence event is raised after the lock so subscribers re-read
    /// IsVideoSilent.
    /// </summary>
    public void SetStreamMode(StreamMode mode)
    {
        ConnectionAttempt? current;
        StreamMode oldMode;
        lock (_stateLock)
        {
            oldMode = CurrentStreamMode;
            // Same mode: nothing is flushed, reset or logged.
            if (mode == oldMode) return;
            current = _current;
            if (current != null) FlushStreamStats(current, restartWindow: true);
            Volatile.Write(ref _currentStreamModeValue, (int)mode);
            ResetChannelsLocked(mode);
        }
        Log.App.Notice($"mode_switch from={oldMode.ToWireString()} to={mode.ToWireString()} notify_peer=false");
        // Only a live attempt gets the event; its epoch lets subscribers ignore it once
        // superseded.
        if (current is { IsLive: true } live)
            InvokeGuarded("video_silence", () => OnVideoSilenceChanged?.Invoke(live.Epoch));
    }

    /// <summary>
    /// Returns a literal address unchanged; otherwise the first IPv4 result, falling back to the
    /// first address of any family. A lookup that throws or returns no addresses yields null, which
    /// BeginAttempt reports as a resolve failure.
    /// </summary>
    private static async Task<IPAddress?> ResolveHostAsync(string host)
    {
        if (IPAddress.TryParse(host, out var ip)) return ip;
        try
        {
            var addrs = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            return addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                   ?? addrs.FirstOrDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Supersede the current attempt, publish a pending one, then open exactly one socket for it.
    // Resolution runs outside the lock; every later event is matched to attempt.Epoch.
    public ulong BeginAttempt(string host, int port, AttemptOrigin origin,
        ScopeSource scopeHint = ScopeSource.Manual)
    {
        ConnectionAttempt? attempt;
        ConnectionAttempt? superseded = null;
        EndResult supersededEnd = default;

        // 1) supersede the current live attempt
        lock (_stateLock)
        {
            // An auto-reconnect timer firing after its loop was stopped starts nothing; 0 is
            // returned because no attempt has that epoch.
            if (origin == AttemptOrigin.AutoReconnect && !_isAutoReconnecting)
                return 0;
            // Ending the prior attempt first closes its socket and completes its channels before
            // any new state exists.
            if (_current is { } prior && prior.IsLive)
            {
                superseded = prior;
                supersededEnd = EndAttemptLocked(prior, AttemptState.Cancelled, "superseded");
            }
            // A user connect takes over from any running reconnect loop.
            if (origin == AttemptOrigin.User)
                StopAutoReconnectLocked("user_connect");
        }
        // FireEnded runs after the lock is released, so subscribers and the scheduling it triggers
        // never run while _stateLock is held.
        if (superseded != null)
        {
            Log.Network.Notice($"udp_disconnect reason=superseded link_id={ShortLinkId(superseded.LinkId)}");
            FireEnded(superseded, supersededEnd);
        }

        // 2) allocate the new epoch
        ConnectionAttempt? before;
        EndResult beforeEnd = default;
        // The lock was released for FireEnded, so another BeginAttempt or a reconnect stop may
        // have run meanwhile; both checks are repeated here.
        lock (_stateLock)
        {
            if (origin == AttemptOrigin.AutoReconnect && !_isAutoReconnecting)
                return 0;
            // An attempt that became live between the two locks is ended as superseded too;
            // otherwise nothing is reported here.
            before = _current;
            if (before != null && before.IsLive) beforeEnd = EndAttemptLocked(before, AttemptState.Cancelled, "superseded");
            else before = null;
            _epoch++;
            // Each attempt gets a fresh random link id that its handshake carries and the ack may
            // echo.
            attempt = new ConnectionAttempt(_epoch, NewLinkId(), origin, host, port, scopeHint);
            // The loop id is stamped so the attempt's end can later be matched to the loop that
            // created it.
            if (origin == AttemptOrigin.AutoReconnect) attempt.LoopId = _reconnectLoopId;
            // Publishing the attempt now, while still Pending and without a socket, means
            // OpenSocket and every later event match against this object.
            _current = attempt;

            // Remember the endpoint for reconnect
            if (origin == AttemptOrigin.User)
            {
                // Only user attempts change the remembered endpoint here; auto-reconnect attempts
                // reuse it, and an ack records the acknowledged endpoint separately.
                _lastHost = host;
                _lastPort = port;
                _lastScopeHint = scopeHint;
            }

            // 3) handshake timeout — 15s for a user attempt, 5s for a reconnect handshake
            double timeout = origin == AttemptOrigin.User
                ? ConnectionTimeoutSeconds
                : ReconnectHandshakeTimeoutSeconds;
            // The callback captures this attempt rather than reading _current, so a timeout for a
            // replaced attempt finds itself not current and does nothing.
            var timeoutTarget = attempt;
            attempt.HandshakeTimeout = new Timer(_ => OnHandshakeTimeout(timeoutTarget),
                null, TimeSpan.FromSeconds(timeout), Timeout.InfiniteTimeSpan);
        }
        if (before != null)
        {
            Log.Network.Notice($"udp_disconnect reason=superseded link_id={ShortLinkId(before.LinkId)}");
            FireEnded(before, beforeEnd);
        }

        // 4) resolve + open off-lock
        if (IPAddress.TryParse(host, out var directAddress))
            OpenSocket(attempt, directAddress);
        else
        {
            Task<IPAddress?>? inFlightResolve;
            lock (_stateLock)
            {
                // A still-running lookup for the same host is shared, so rapid attempts to one
                // name trigger one DNS query; a completed task is never reused, so a later attempt
                // resolves afresh.
                inFlightResolve = _resolveTask is { IsCompleted: false } task
                                  && string.Equals(_resolveTaskHost, host, StringComparison.OrdinalIgnoreCase)
                    ? task
                    : null;
                if (inFlightResolve == null)
                {
                    inFlightResolve = ResolveHostAsync(host);
                    _resolveTask = inFlightResolve;
                    _resolveTaskHost = host;
                }
            }
            // Runs on the thread pool when the lookup finishes, treating a faulted or cancelled
            // task like no address. OpenSocket and EndAttempt both check the attempt's state, so a
            // result arriving after supersession opens nothing and reports nothing.
            inFlightResolve.ContinueWith(t =>
            {
                try
                {
                    var addr = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                    if (addr == null)
                    {
                        Log.Network.Error(
                            $"udp_connect_fail reason=resolve name={Log.Hash(host)} port={port} gen={attempt.Epoch}");
                        EndAttempt(attempt, AttemptState.Failed, "resolve");
                        return;
                    }
                    OpenSocket(attempt, addr);
                }
                catch (Exception ex)
                {
                    Log.Network.Error($"crash_unhandled source=host_resolve {LogErrorFields.Fields(ex)}");
                    EndAttempt(attempt, AttemptState.Failed, "resolve");
                }
            }, TaskScheduler.Default);
        }
        // The epoch is returned before the socket exists; callers use it to filter later events
        // and to address commands to this attempt.
        return attempt.Epoch;
    }

    private static string OriginLabel(AttemptOrigin origin) =>
        origin == AttemptOrigin.User ? "user" : "auto_reconnect";

    // Open the socket for a published attempt. Channels and stats are reset together before
    // the socket/thread are published.
    private void OpenSocket(ConnectionAttempt attempt, IPAddress remoteAddr)
    {
        bool started = false;
        bool failedToStart = false;
        EndResult failEnd = default;
        lock (_stateLock)
        {
            // Refuses a superseded or already ended attempt, which covers a DNS result that
            // arrives late.
            if (!ReferenceEquals(_current, attempt) || attempt.State != AttemptState.Pending) return;
            // A second call for the same attempt finds the socket set and does nothing.
            if (attempt.Client != null) return; // socket already opened
            var connectHost = attempt.Host;
            int connectPort = attempt.Port;
            Log.Network.Notice(
                $"udp_connect endpoint={remoteAddr}:{connectPort} name={Log.Hash(connectHost)} gen={attempt.Epoch}");

            // State reset happens at socket-open time, not in BeginAttempt, so a late tick
            // of the old attempt's receive thread cannot pollute stats.
            ResetChannelsLocked(CurrentStreamMode);
            // Error and silence tracking restart with the new socket, so the new attempt does not
            // inherit the old one's silence.
            Interlocked.Exchange(ref _receiveErrorCount, 0);
            Interlocked.Exchange(ref _lastInboundActivityTicks, DateTime.UtcNow.Ticks);
            _statsStart = DateTime.UtcNow;

            // Declared outside the try so the catch can close a socket that was created but never
            // handed to the attempt.
            UdpClient? socket = null;
            try
            {
                // An fe80:: destination without a scope id needs an explicit interface;
                // the interface list is only enumerated in that case.
                IReadOnlyList<NicInfo> nics = LinkLocalScope.IsLinkLocalV6(remoteAddr) && remoteAddr.ScopeId == 0
                    ? LinkLocalScope.EnumerateNics()
                    : Array.Empty<NicInfo>();
                // Resolve returns the address to connect to, the source of its scope and, in the
                // scope-less link-local case, the interface it chose; the NIC list passed in is
                // empty in every other case.
                var (resolvedAddress, resolvedSource, resolvedNic) = LinkLocalScope.Resolve(remoteAddr, attempt.ScopeHint, nics);
                if (LinkLocalScope.IsLinkLocalV6(remoteAddr) && remoteAddr.ScopeId == 0)
                {
                    if (resolvedNic is { } fallbackNic)
                        Log.Network.Notice(
                            $"udp_scope_fallback result=picked endpoint={remoteAddr}:{connectPort} " +
                            $"scope={fallbackNic.Index} iface={Log.Sanitize(fallbackNic.Name)} " +
                            $"metric={fallbackNic.Metric} gen={attempt.Epoch}");
                    else
                        Log.Network.Error(
                            $"udp_scope_fallback result=none endpoint={remoteAddr}:{connectPort} gen={attempt.Epoch}");
                }
                // From here on the resolved address, possibly carrying a scope id, is used for the
                // endpoint, the socket family and all logs.
                remoteAddr = resolvedAddress;
                var scopeField = LinkLocalScope.IsLinkLocalV6(remoteAddr)
                    ? $" scope={remoteAddr.ScopeId} scope_source={LinkLocalScope.Label(resolvedSource)}"
                    : string.Empty;
                var remoteEndPoint = new IPEndPoint(remoteAddr, connectPort);
                // The socket family follows the destination, and the bind below uses the matching
                // wildcard address.
                socket = new UdpClient(remoteAddr.AddressFamily);
                // A 1 MiB kernel receive buffer absorbs bursts of fragments while the receive
                // thread is busy.
                socket.Client.ReceiveBufferSize = 1024 * 1024;
                // Bind an ephemeral local port so the local endpoint is observable for diagnostics.
                socket.Client.Bind(new IPEndPoint(
                    remoteAddr.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
                // Connecting a UDP socket fixes the default destination, so the send methods pass
                // no endpoint, and the OS delivers only datagrams from that peer.
                socket.Connect(remoteEndPoint);
                var localEndPoint = (IPEndPoint)socket.Client.LocalEndPoint!;
                Log.Network.Notice(
                    $"udp_ready endpoint={remoteAddr}:{connectPort} local_endpoint={localEndPoint} " +
                    $"family={remoteAddr.AddressFamily} iface={Log.Sanitize(DescribeLocalInterface(localEndPoint.Address))}" +
                    scopeField + $" gen={attempt.Epoch}");
                // Published before the thread starts so ReceiveLoop sees both the socket and
                // Running set on its first check.
                attempt.Client = socket;
                _udpClient = socket;
                _remoteEndPoint = remoteEndPoint;
                attempt.Running = true;
                _running = true;

                // AboveNormal so receiving keeps up while decoding is busy.
                attempt.ReceiveThread = new Thread(() => ReceiveLoop(attempt))
                {
                    IsBackground = true,
                    Name = "UdpReceiver",
                    Priority = ThreadPriority.AboveNormal,
                };
                attempt.ReceiveThread.Start();

                // The first handshake goes out while the lock is held and after the receive thread
                // is running; its seq becomes the attempt's floor for ack matching.
                SendHandshake(attempt);
                started = true;
            }
            catch (Exception ex)
            {
                Log.Network.Error(
                    $"udp_connect_fail reason=socket endpoint={remoteAddr}:{connectPort} " +
                    $"gen={attempt.Epoch} {LogErrorFields.Fields(ex)}");
                // If the failure came after the socket was assigned to the attempt,
                // EndAttemptLocked below closes it; otherwise it is closed here so it does not
                // leak.
                if (!ReferenceEquals(attempt.Client, socket))
                {
                    try { socket?.Close(); } catch { }
                    socket?.Dispose();
                }
                // Ending under the same lock means no other thread can observe the attempt as
                // pending with a dead socket.
                failEnd = EndAttemptLocked(attempt, AttemptState.Failed, "socket");
                failedToStart = true;
            }
        }

        // Subscribers hear about it after the lock; both flags stay false when the early checks
        // returned, so nothing is raised then.
        if (started)
        {
            try { OnAttemptStarted?.Invoke(attempt.Epoch); }
            catch (Exception ex)
            { Log.Network.Error($"crash_unhandled source=attempt_started {LogErrorFields.Fields(ex)}"); }
        }
        else if (failedToStart)
        {
            FireEnded(attempt, failEnd);
        }
    }

    // End an attempt in place while _current still references it. All state updates happen
    // under _stateLock, hence the latch: a second trigger finds the attempt already terminal
    // and does nothing.
    private EndResult EndAttemptLocked(ConnectionAttempt attempt, AttemptState state, string reason)
    {
        // A terminal attempt reports Ended false with its original state and reason, so callers
        // skip every notification for a second trigger.
        if (attempt.IsTerminal)
            return new EndResult(false, false, attempt.State, attempt.EndReason ?? "-");
        attempt.SetStateLocked(state);
        attempt.EndReason = reason;
        attempt.Running = false;
        // Disposing the timer stops a handshake timeout still pending for this attempt.
        attempt.HandshakeTimeout?.Dispose();
        attempt.HandshakeTimeout = null;
        // Close the socket so a blocked Receive() wakes and the thread exits promptly.
        // The thread is intentionally not joined here.
        try { attempt.Client?.Close(); } catch { }
        try { attempt.Client?.Dispose(); } catch { }

        bool clearedDegraded = false;
        int startedLoopId = 0;
        // Shared fields, channels and the heartbeat belong to _current only; when a newer attempt
        // is already published, only this attempt's own socket is closed.
        if (ReferenceEquals(_current, attempt))
        {
            _running = false;
            _udpClient = null;
            _remoteEndPoint = null;
            // Completing the channels lets consumers waiting on them finish; the set is replaced
            // when the next socket opens.
            CompleteAllChannels(_nalChannels);
            attempt.Reassembly.Clear();
            // Reports whether a degraded state was active, so FireEnded can tell subscribers it
            // cleared.
            clearedDegraded = StopHeartbeatLocked();
            // May start a reconnect loop; its id travels in the result so FireEnded can schedule
            // the first try outside the lock.
            startedLoopId = StartLoopForEndLocked(attempt, state, reason);
        }
        // Only log when a version verdict was actually held.
        if (attempt.PeerCompatibility != null)
            Log.Session.Notice($"version_cleared gen={attempt.Epoch}");
        return new EndResult(true, clearedDegraded, state, reason, startedLoopId);
    }

    /// <summary>
    /// Decides whether this end starts a new reconnect loop and with what cause. A lost link starts
    /// one for any origin; a timeout or failure only for a user attempt, since auto-reconnect
    /// attempts are rescheduled by ScheduleAfterEnd; a rejection only for a user attempt rejected
    /// as occupied. Cancellation never does. Returns 0 when no loop starts, including when one is
    /// already running or no endpoint is known.
    /// </summary>
    private int StartLoopForEndLocked(ConnectionAttempt attempt, AttemptState state, string reason)
    {
        ReconnectCause cause;
        bool occupied = false;
        switch (state)
        {
            case AttemptState.Lost:     cause = ReconnectCause.Lost; break;
            case AttemptState.TimedOut: if (attempt.Origin != AttemptOrigin.User) return 0; cause = ReconnectCause.Timeout; break;
            case AttemptState.Failed:   if (attempt.Origin != AttemptOrigin.User) return 0; cause = FailedCause(reason); break;
            case AttemptState.Rejected: if (attempt.Origin != AttemptOrigin.User || !attempt.RejectedAsOccupied) return 0; cause = ReconnectCause.Occupied; occupied = true; break;
            default: return 0;
        }
        int id = StartAutoReconnectLocked();
        if (id == 0) return 0;
        _reconnectCause = cause;
        _reconnectOccupiedBy = occupied ? attempt.RejectOccupiedBy : string.Empty;
        // Occupied loops start deep in the backoff: a streak of 1 sets the count to 4, the first
        // schedule raises it to 5, and 2^(5-2) gives a nominal 8s, jittered to 6.4–9.6s under the
        // 60s cap.
        if (occupied) { _reconnectOccupied = true; _occupiedRejectStreak = 1; _reconnectAttempt = 4 - 1 + _occupiedRejectStreak; }
        return id;
    }

    /// <summary>
    /// Only a resolve failure maps to NotFound; socket and other failures map to Failed.
    /// </summary>
    private static ReconnectCause FailedCause(string reason) => reason == "resolve" ? ReconnectCause.NotFound : ReconnectCause.Failed;

    // Notifications leave the lock only after every local state update is complete.
    private void FireEnded(ConnectionAttempt attempt, EndResult result)
    {
        // Attempts that were already terminal produce no events at all.
        if (!result.Ended) return;
        if (result.DegradedCleared)
            InvokeGuarded("link_degraded_clear", () => OnLinkDegradedChanged?.Invoke(attempt.Epoch, false));
        // Stats summary for the ending attempt.
        FlushStaleStats();
        FlushStreamStats(attempt, restartWindow: false);
        // willRetry is true when this end started a loop, or when it was an auto-reconnect attempt
        // whose loop is still the running one.
        bool willRetry = result.StartedLoopId != 0 || IsLoopAttemptRetried(attempt, result.State);
        InvokeGuarded("attempt_ended", () => OnAttemptEnded?.Invoke(attempt.Epoch, result.State, result.Reason, attempt.Origin, willRetry));
        // ScheduleAfterEnd arms the next try of an owning loop, and a loop started by this end is
        // scheduled with first set. The two never both apply: ScheduleAfterEnd needs an
        // auto-reconnect attempt ending Rejected, TimedOut or Failed, while StartLoopForEndLocked
        // starts a loop from those states only for user attempts.
        ScheduleAfterEnd(attempt, result.State);
        if (result.StartedLoopId != 0) ScheduleReconnectAttempt(result.StartedLoopId, first: true);
    }

    // True when the reconnect loop that owns this attempt is still running.
    private bool IsLoopAttemptRetried(ConnectionAttempt attempt, AttemptState state)
    {
        if (attempt.Origin != AttemptOrigin.AutoReconnect || state is not (AttemptState.Rejected or AttemptState.TimedOut or AttemptState.Failed)) return false;
        lock (_stateLock) return _isAutoReconnecting && attempt.LoopId == _reconnectLoopId;
    }

    // Only the timer owns a failed loop's next occurrence.
    private void ScheduleAfterEnd(ConnectionAttempt attempt, AttemptState state)
    {
        // Only an auto-reconnect attempt ending by rejection, timeout or failure continues its
        // loop here; a lost auto attempt goes through StartLoopForEndLocked instead, because the
        // ack that made it live stopped the loop.
        if (attempt.Origin != AttemptOrigin.AutoReconnect || state is not (AttemptState.Rejected or AttemptState.TimedOut or AttemptState.Failed)) return;
        bool owns; lock (_stateLock)
        {
            // A loop stopped or replaced since the attempt began does not own it, and nothing is
            // scheduled.
            owns = _isAutoReconnecting && attempt.LoopId == _reconnectLoopId;
            if (owns)
            {
                // TimedOut maps to Timeout, Failed to NotFound or Failed by its end reason, and
                // the remaining state, Rejected, to Occupied.
                _reconnectCause = state switch { AttemptState.TimedOut => ReconnectCause.Timeout, AttemptState.Failed => FailedCause(attempt.EndReason ?? string.Empty), _ => ReconnectCause.Occupied };
                if (state == AttemptState.Rejected) _reconnectOccupiedBy = attempt.RejectOccupiedBy;
                _reconnectOccupied = state == AttemptState.Rejected && attempt.RejectedAsOccupied;
                // Each further occupied rejection grows the streak and lifts the count: streak 2
                // sets 5, the schedule makes it 6 for a nominal 16s, then 32s, then the 60s cap. A
                // pending rediscovery shortcut is dropped because the peer is busy; any other end
                // resets the streak.
                if (_reconnectOccupied) { _shortcutPending = false; _occupiedRejectStreak++; _reconnectAttempt = 4 - 1 + _occupiedRejectStreak; }
                else _occupiedRejectStreak = 0;
            }
        }
        if (owns) ScheduleReconnectAttempt(attempt.LoopId);
    }

    /// <summary>
    /// Called under the lock right after a rejection ended the attempt, so the loop id check sees
    /// any stop made for a non-occupied rejection.
    /// </summary>
    private bool WillRetryAfterRejectLocked(ConnectionAttempt attempt, EndResult result) =>
        result.StartedLoopId != 0 || (attempt.Origin == AttemptOrigin.AutoReconnect && _isAutoReconnecting && attempt.LoopId == _reconnectLoopId);

    /// <summary>
    /// Lock-then-notify wrapper for callers that hold no lock.
    /// </summary>
    private void EndAttempt(ConnectionAttempt attempt, AttemptState state, string reason)
    {
        EndResult result;
        lock (_stateLock) result = EndAttemptLocked(attempt, state, reason);
        FireEnded(attempt, result);
    }

    // Isolates subscriber exceptions from the receive/timer thread.
    private void InvokeGuarded(string source, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.Network.Error($"crash_unhandled source={source} {LogErrorFields.Fields(ex)}");
        }
    }

    /// <summary>
    /// Maps attempt states to log labels; unexpected values log as unknown.
    /// </summary>
    private static string StateLabel(AttemptState state) => state switch
    {
        AttemptState.Pending => "pending",
        AttemptState.Acked => "acked",
        AttemptState.Rejected => "rejected",
        AttemptState.TimedOut => "timed_out",
        AttemptState.Failed => "failed",
        AttemptState.Cancelled => "cancelled",
        AttemptState.Lost => "lost",
        _ => "unknown",
    };

    /// <summary>
    /// Names the interface owning the local address for the udp_ready log; any enumeration failure
    /// falls back to a fixed label.
    /// </summary>
    private static string DescribeLocalInterface(IPAddress local)
    {
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                foreach (var unicast in ni.GetIPProperties().UnicastAddresses)
                    if (unicast.Address.Equals(local)) return $"{ni.Name} [{ni.Description}]";
        }
        catch (Exception) { }
        return "unknown NIC";
    }

    // Random 16-byte link id, rendered as 32 hex chars.
    private static string NewLinkId()
    {
        var bytes = new byte[16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Logs carry only the first 16 of the 32 hex characters; an empty id logs as a dash.
    /// </summary>
    private static string ShortLinkId(string linkId) =>
        string.IsNullOrEmpty(linkId) ? "-" : (linkId.Length > 16 ? linkId[..16] : linkId);

    /// <summary>
    /// Invariant culture with up to three decimals, so 2.5 logs as 2.5 and 0.1234 as 0.123 whatever
    /// the machine locale.
    /// </summary>
    private static string Sec(double seconds) => seconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    // Safe field extractors: a field of the wrong JSON kind is treated as missing instead of throwing.
    private static string? ReadStringProperty(JsonElement root, string name) =>
        root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String && p.GetString() is { Length: > 0 } s ? s : null;
    /// <summary>
    /// Returns -1 for a missing, non-numeric or out-of-range seq; handshake seqs start at 1, so -1
    /// never falls inside an attempt's accepted range.
    /// </summary>
    private static int ReadIntProperty(JsonElement root, string name) =>
        root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int i) ? i : -1;

    /// <summary>
    /// Dash when no attempt exists, matching the ShortLinkId placeholder.
    /// </summary>
    public string CurrentLinkId => _current?.LinkId ?? "-";

    /// <summary>
    /// Builds and sends one handshake_request identifying this machine, its protocol and app
    /// version, supported features, peer and session ids, and the attempt's link id.
    /// </summary>
    private void SendHandshake(ConnectionAttempt attempt)
    {
        var socket = attempt.Client;
        if (socket == null) return;
        // Process-wide increment, so resends of one attempt get rising seqs and a later attempt
        // never reuses an earlier one's.
        int seq = Interlocked.Increment(ref _handshakeSequence);
        // The floor is fixed at the first send while LastHandshakeSeq advances with each resend;
        // an ack echoing any seq in that range matches, so an ack for an earlier resend still
        // counts.
        if (attempt.HandshakeSeqFloor == 0) attempt.HandshakeSeqFloor = seq;
        attempt.LastHandshakeSeq = seq;
        string handshake = JsonSerializer.Serialize(new
        {
            type = "handshake_request",
            device = Environment.MachineName,
            seq,
            protocolVersion = AppConfig.Versioning.ProtocolVersion,
            appVersion = AppConfig.Versioning.AppVersion,
            features = AppConfig.Versioning.SupportedFeatures,
            peerID = AppConfig.Network.PeerId,
            sessionID = AppConfig.Network.SessionId,
            linkID = attempt.LinkId,
        });
        var data = Encoding.UTF8.GetBytes(handshake);
        try
        {
            // A closed socket throws ObjectDisposedException, which is ignored; other send errors
            // are logged and the handshake timeout settles the outcome.
            socket.Send(data, data.Length);
            Log.Session.Notice(
                $"handshake_send seq={seq} link_id={ShortLinkId(attempt.LinkId)} " +
                $"pv={AppConfig.Versioning.ProtocolVersion} " +
                $"features={string.Join(",", AppConfig.Versioning.SupportedFeatures)}");
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            Log.Session.Error(
                $"handshake_send_fail seq={seq} link_id={ShortLinkId(attempt.LinkId)} {LogErrorFields.Fields(ex)}");
        }
    }

    // Fallback for a lost handshake_ack: while no version verdict exists, resend the handshake
    // at most once every 2s. Stops as soon as a verdict lands.
    private void ResendHandshakeIfVersionUnresolved(ConnectionAttempt attempt)
    {
        // Returns at once when a verdict exists, so traffic after an ack costs one read.
        if (attempt.PeerCompatibility != null) return;
        var now = DateTime.UtcNow;
        // LastVersionHandshakeResend starts at MinValue, so the first call sends; packets at 0s,
        // 1s and 2.5s trigger resends at 0s and 2.5s only.
        if ((now - attempt.LastVersionHandshakeResend).TotalSeconds < 2) return;
        attempt.LastVersionHandshakeResend = now;
        Log.Session.Notice($"handshake_resend reason=ack_lost link_id={ShortLinkId(attempt.LinkId)}");
        SendHandshake(attempt);
    }

    // Any real inbound activity counts as liveness evidence, not just a handshake_ack.
    private static bool HasFreshInbound(ConnectionAttempt attempt)
    {
        // 0 means nothing has arrived for this attempt yet.
        long ticks = Interlocked.Read(ref attempt.LastInboundTicks);
        if (ticks == 0) return false;
        return (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds < LinkLostThresholdSeconds;
    }

    // Public diagnostic view of peer silence, derived from the last inbound packet.
    public double SecondsSinceLastInbound
    {
        get
        {
            // Infinity when no socket is open or nothing was ever received; otherwise seconds
            // since the last datagram of any kind.
            if (!_running) return double.PositiveInfinity;
            long ticks = Interlocked.Read(ref _lastInboundActivityTicks);
            return ticks == 0 ? double.PositiveInfinity : (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds;
        }
    }

    // No ack within the attempt's window. A user attempt with fresh inbound activity is parked
    // for another window; anything else ends in place.
    private void OnHandshakeTimeout(ConnectionAttempt attempt)
    {
        try
        {
            bool parked = false;
            EndResult result = default;
            lock (_stateLock)
            {
                // A timer for a replaced or already acknowledged attempt returns without effect.
                if (!ReferenceEquals(_current, attempt) || attempt.State != AttemptState.Pending) return;
                // Inbound traffic within the last 5s shows the peer is reachable even though no
                // ack matched, so the user attempt gets another 5s window instead of ending; this
                // repeats for as long as traffic keeps arriving.
                if (attempt.Origin == AttemptOrigin.User && HasFreshInbound(attempt))
                {
                    // If the timer was disposed meanwhile, Change throws; parked stays false and
                    // result stays default, so FireEnded below does nothing.
                    try { attempt.HandshakeTimeout?.Change(TimeSpan.FromSeconds(ReconnectHandshakeTimeoutSeconds), Timeout.InfiniteTimeSpan); parked = true; }
                    catch (ObjectDisposedException) { }
                }
                else
                {
                    // Logs the base window for the origin, not the total time including parked
                    // extensions.
                    double dur = attempt.Origin == AttemptOrigin.User
                        ? ConnectionTimeoutSeconds
                        : ReconnectHandshakeTimeoutSeconds;
                    Log.Network.Error(
                        $"conn_timeout reason={(attempt.Origin == AttemptOrigin.User ? "user" : "reconnect_handshake")} " +
                        $"dur_s={Sec(dur)} link_id={ShortLinkId(attempt.LinkId)} gen={attempt.Epoch}");
                    result = EndAttemptLocked(attempt, AttemptState.TimedOut, "no_ack");
                }
            }
            if (parked)
            {
                // Subscribers learn the user attempt is still waiting; it stays Pending.
                InvokeGuarded("handshake_pending", () => OnHandshakePending?.Invoke(attempt.Epoch));
                return;
            }
            FireEnded(attempt, result);
        }
        catch (Exception ex)
        {
            Log.Network.Error($"crash_unhandled source=connection_timeout {LogErrorFields.Fields(ex)}");
        }
    }

    // Caller holds _stateLock. Starts the ping sender and the degraded/lost watchdog.
    private void StartHeartbeatLocked(ConnectionAttempt attempt)
    {
        // Previous timers are disposed first, so an attempt never has two ping or check timers.
        StopHeartbeatLocked();
        _pingSequence = 0;
        _linkDegraded = false;
        // Silence is measured from the ack, not from the last packet before it.
        Interlocked.Exchange(ref _lastInboundActivityTicks, DateTime.UtcNow.Ticks);
        // Both timers capture this attempt; SendPing and CheckLinkState verify it is still the
        // current acknowledged attempt before acting.
        _heartbeatTimer = new Timer(_ => SendPing(attempt), null,
            TimeSpan.FromSeconds(HeartbeatIntervalSeconds), TimeSpan.FromSeconds(HeartbeatIntervalSeconds));
        _linkCheckTimer = new Timer(_ => CheckLinkState(attempt), null,
            TimeSpan.FromSeconds(HeartbeatCheckIntervalSeconds), TimeSpan.FromSeconds(HeartbeatCheckIntervalSeconds));
        Log.Heartbeat.Notice(
            $"hb_start interval_s={Sec(HeartbeatIntervalSeconds)} " +
            $"degraded_s={Sec(LinkDegradedThresholdSeconds)} lost_s={Sec(LinkLostThresholdSeconds)}");
    }

    // Caller holds _stateLock. Returns whether subscribers must hear the degraded state cleared.
    private bool StopHeartbeatLocked()
    {
        // Disposing stops further ticks, though a callback already running can still complete;
        // those callbacks check the attempt before acting.
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
        _linkCheckTimer?.Dispose();
        _linkCheckTimer = null;
        _pingSequence = 0;
        if (_linkDegraded)
        {
            _linkDegraded = false;
            return true;
        }
        return false;
    }

    private bool IsCurrentAcked(ConnectionAttempt attempt) =>
        ReferenceEquals(_current, attempt) && attempt.State == AttemptState.Acked;

    private bool IsCurrentLive(ConnectionAttempt attempt) =>
        ReferenceEquals(_current, attempt) && attempt.IsLive;

    /// <summary>
    /// Runs every second on a timer thread. For the current acknowledged attempt it drives the
    /// periodic stats, then classifies silence since the last inbound datagram: 5s or more ends the
    /// attempt as Lost, 2.5s or more marks the link degraded, less clears it. Exceptions are logged
    /// so the timer keeps running.
    /// </summary>
    private void CheckLinkState(ConnectionAttempt attempt)
    {
        try
        {
            // Only an acknowledged attempt declares loss.
            if (!IsCurrentAcked(attempt)) return;

            // UpdateStats also runs after each media packet; this tick keeps Stats and the
            // stale-drop summary moving during gaps in media.
            UpdateStats();
            ReportStaleStatsIfNeeded();

            // Uses the shared timestamp, which StartHeartbeatLocked set at the ack and the receive
            // loop refreshes on every datagram.
            long ticks = Interlocked.Read(ref _lastInboundActivityTicks);
            double silence = (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds;

            if (silence >= LinkLostThresholdSeconds)
            {
                EndResult result;
                lock (_stateLock)
                {
                    // Re-checked under the lock, since another thread may have ended or replaced
                    // the attempt after the first check.
                    if (!IsCurrentAcked(attempt)) return;
                    Log.Heartbeat.Error($"link_lost silence_ms={(long)(silence * 1000)}");
                    result = EndAttemptLocked(attempt, AttemptState.Lost, "link_lost");
                }
                if (!result.Ended) return;
                Log.Network.Notice($"udp_disconnect reason=link_lost link_id={ShortLinkId(attempt.LinkId)}");
                // The degraded clear and connection-lost events go out before FireEnded, and
                // WithDegradedNotified keeps FireEnded from sending the clear a second time.
                if (result.DegradedCleared)
                    InvokeGuarded("link_degraded_clear", () => OnLinkDegradedChanged?.Invoke(attempt.Epoch, false));
                InvokeGuarded("connection_lost", () => OnConnectionLost?.Invoke(attempt.Epoch));
                FireEnded(attempt, result.WithDegradedNotified());
                return;
            }

            // Video silence is evaluated with linkAlive false once the link counts as degraded.
            bool shouldDegrade = silence >= LinkDegradedThresholdSeconds;
            EvaluateVideoSilence(attempt, linkAlive: !shouldDegrade);
            ReportStreamStatsIfNeeded(attempt);

            bool notifyDegradedChange = false;
            lock (_stateLock)
            {
                if (!IsCurrentAcked(attempt)) return;
                // Only a change from the last reported state notifies, so a steady degraded link
                // raises one event, not one per second.
                if (shouldDegrade != _linkDegraded)
                {
                    _linkDegraded = shouldDegrade;
                    notifyDegradedChange = true;
                }
            }
            if (notifyDegradedChange)
            {
                if (shouldDegrade)
                    Log.Heartbeat.Notice($"link_degraded silence_ms={(long)(silence * 1000)}");
                else
                    Log.Heartbeat.Notice($"link_recovered silence_ms={(long)(silence * 1000)}");
                // Raised directly rather than through InvokeGuarded; a throwing subscriber lands
                // in this method's catch and is logged as link_check.
                OnLinkDegradedChanged?.Invoke(attempt.Epoch, shouldDegrade);
            }
        }
        catch (Exception ex)
        {
            Log.Heartbeat.Error($"crash_unhandled source=link_check {LogErrorFields.Fields(ex)}");
        }
    }

    // Start a new reconnect loop. Returns the new LoopId, 0 when a loop is already running
    // or there is no known endpoint. The caller schedules the first attempt outside the lock.
    private int StartAutoReconnectLocked()
    {
        // One loop at a time, and a known endpoint is required because every try reconnects to
        // _lastHost.
        if (_isAutoReconnecting || _lastHost == null) return 0;
        _isAutoReconnecting = true;
        _reconnectAttempt = 0;
        _reconnectOccupied = false;
        _occupiedRejectStreak = 0;
        _shortcutPending = false;
        _shortcutEndpoint = null;
        _reconnectCause = ReconnectCause.Lost;
        _reconnectOccupiedBy = string.Empty;
        _reconnectNextAtMs = null;
        // The pre-increment makes the id non-zero, which callers use to tell a started loop from
        // 0.
        return ++_reconnectLoopId;
    }

    private void ScheduleReconnectAttempt(int loopId, bool first = false)
    {
        ReconnectSchedule? scheduled;
        lock (_stateLock) scheduled = ScheduleReconnectAttemptLocked(loopId, first);
        NotifyReconnectScheduled(scheduled);
    }

    /// <summary>
    /// A null schedule means the loop was stopped or replaced, so nothing is announced.
    /// </summary>
    private void NotifyReconnectScheduled(ReconnectSchedule? scheduled)
    {
        if (scheduled is not { } s) return;
        InvokeGuarded("reconnect_scheduled", () => OnReconnectScheduled?.Invoke(s.Attempt, s.DelaySeconds, s.Cause));
    }

    // Caller holds _stateLock. Arms the next attempt with jittered exponential backoff and
    // returns the schedule for notification outside the lock.
    private ReconnectSchedule? ScheduleReconnectAttemptLocked(int loopId, bool first)
    {
        // A stopped loop or a stale loop id schedules nothing and returns null.
        if (!_isAutoReconnecting || loopId != _reconnectLoopId) return null;
        if (first && _reconnectOccupied) Log.Network.Notice("reconnect_start reason=occupied");
        else if (first) Log.Network.Notice("reconnect_start");
        _reconnectAttempt++;
        // A non-occupied schedule ends any occupied streak.
        if (!_reconnectOccupied) _occupiedRejectStreak = 0;
        double cap = _reconnectOccupied ? MaxOccupiedReconnectInterval : MaxReconnectInterval;
        // Backoff before jitter: try 1 runs at once, try 2 waits 1s, then 2s, 4s and 8s, where the
        // ordinary cap holds; occupied loops keep doubling up to 60s.
        double rawSecond = _reconnectAttempt <= 1 ? 0 : Math.Min(Math.Pow(2, _reconnectAttempt - 2), cap);
        // Jitter of ±20% spreads retries and the cap is reapplied, so a nominal 8s becomes
        // 6.4–9.6s and is clipped to 8s in an ordinary loop.
        double delay = Math.Min(rawSecond * (0.8 + Random.Shared.NextDouble() * 0.4), cap);
        // A pending rediscovery overrides the backoff with an immediate try; the try count has
        // still advanced.
        if (_shortcutPending)
        {
            _shortcutPending = false;
            delay = 0.0;
            Log.Network.Notice(
                $"reconnect_attempt attempt={_reconnectAttempt} delay_s=0 reason=rediscovery");
        }
        else if (_reconnectOccupied)
            Log.Network.Notice(
                $"reconnect_attempt attempt={_reconnectAttempt} delay_s={Sec(delay)} reason=occupied");
        else
            Log.Network.Notice($"reconnect_attempt attempt={_reconnectAttempt} delay_s={Sec(delay)}");
        // The timer replaces any earlier pending one, and the returned schedule is announced by
        // the caller once the lock is released.
        ArmReconnectTimerLocked(loopId, delay);
        return new ReconnectSchedule(_reconnectAttempt, delay, _reconnectCause);
    }

    // Caller holds _stateLock. One replaceable pending timer: disposing it prevents the callback
    // in normal cases, and the schedule generation makes stale callbacks inert in every case.
    private void ArmReconnectTimerLocked(int loopId, double delaySeconds)
    {
        // Disposing the old timer normally stops its callback; a callback already past that point
        // is stopped by the generation bump below.
        _reconnectTimer?.Dispose();
        // A zero delay leaves the next-fire time null, which CurrentReconnectNotice passes on as
        // null.
        _reconnectNextAtMs = delaySeconds > 0
            ? Environment.TickCount64 + (long)Math.Ceiling(delaySeconds * 1000)
            : null;
        int gen = ++_reconnectScheduleGen;
        // The callback captures both the loop id and this generation; AttemptReconnect checks the
        // generation and then the loop under the lock.
        _reconnectTimer = new Timer(_ => AttemptReconnect(loopId, gen), null,
            TimeSpan.FromSeconds(delaySeconds), Timeout.InfiniteTimeSpan);
    }

    // Validate and capture under the lock, notify outside it, then begin the next attempt
    // unless a live attempt already exists.
    private void AttemptReconnect(int loopId, int scheduleGen)
    {
        string host;
        int port;
        ScopeSource scopeHint = ScopeSource.Manual;
        int attemptNumber;
        lock (_stateLock)
        {
            // A superseded timer that waited on the lock must do nothing.
            if (scheduleGen != _reconnectScheduleGen) return;
            // The timer has fired, so it is disposed and cleared; from now on TryReconnectNow,
            // which reads a non-null timer as a pending wait, defers a rediscovery instead of
            // firing it.
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
            if (!_isAutoReconnecting || loopId != _reconnectLoopId || _lastHost == null) return;
            host = _lastHost;
            port = _lastPort;
            scopeHint = _lastScopeHint;
            // The try count was raised when this try was scheduled, so it matches the number last
            // announced.
            attemptNumber = _reconnectAttempt;
            _reconnectNextAtMs = null;
        }

        // Notify the UI that a reconnect attempt is starting.
        try
        {
            OnReconnectAttempt?.Invoke(attemptNumber);
        }
        catch (Exception ex)
        {
            Log.Network.Error($"crash_unhandled source=reconnect_notify {LogErrorFields.Fields(ex)}");
        }

        // Re-check under the lock, so an attempt that arrived since the capture above wins
        // over this timer.
        ReconnectSchedule? scheduled = null;
        bool handled = false;
        lock (_stateLock)
        {
            // The loop may have been stopped while the notification ran, and rediscovery may have
            // changed the endpoint, so both are read again.
            if (!_isAutoReconnecting || loopId != _reconnectLoopId) return;
            // A live attempt, such as a user connect that started meanwhile, is left alone; the
            // loop schedules its next try instead of superseding it.
            if (_current is { IsLive: true })
            {
                // A live attempt exists: keep the loop going on its backoff.
                _reconnectOccupied = false;
                handled = true;
                scheduled = ScheduleReconnectAttemptLocked(loopId, first: false);
            }
            else
            {
                if (_lastHost == null) return;
                host = _lastHost;
                port = _lastPort;
                scopeHint = _lastScopeHint;
                // Any shortcut is consumed by this try.
                _shortcutPending = false;
            }
        }
        if (handled) { NotifyReconnectScheduled(scheduled); return; }
        try
        {
            // BeginAttempt re-checks that the loop is running and returns 0 if it was stopped in
            // between.
            BeginAttempt(host, port, AttemptOrigin.AutoReconnect, scopeHint);
        }
        catch (Exception ex)
        {
            Log.Network.Error($"crash_unhandled source=reconnect_exec {LogErrorFields.Fields(ex)}");
            // An exception from BeginAttempt would otherwise leave the loop with nothing
            // scheduled, so the next try is armed.
            ScheduleReconnectAttempt(loopId);
        }
    }

    // Epoch-matched endpoint lookup.
    public (string Host, int Port)? AttemptEndpoint(ulong epoch)
    {
        var a = _current;
        return a is not null && a.Epoch == epoch ? (a.Host, a.Port) : null;
    }

    /// <summary>
    /// Null unless the current attempt is acknowledged.
    /// </summary>
    public ulong? AckedEpoch => _current is { State: AttemptState.Acked } a ? a.Epoch : null;

    // False for every non-Acked state of that epoch and for a superseded epoch.
    public bool IsAttemptAcked(ulong epoch) =>
        _current is { Epoch: var currentEpoch } a && currentEpoch == epoch && a.State == AttemptState.Acked;

    // The epoch-scoped twin of PeerSupports(feature).
    public bool? PeerSupports(ulong epoch, string feature) =>
        _current is { Epoch: var currentEpoch } a && currentEpoch == epoch ? a.PeerFeatures?.Contains(feature) : null;

    // Captured peer identity; null if the attempt was superseded or never identified.
    public string? PeerIdOf(ulong epoch) =>
        _current is { Epoch: var currentEpoch } a && currentEpoch == epoch ? a.PeerId : null;
    /// <summary>
    /// Null when the ack carried no non-empty string sessionID.
    /// </summary>
    public string? PeerSessionIdOf(ulong epoch) =>
        _current is { Epoch: var currentEpoch } a && currentEpoch == epoch ? a.PeerSessionId : null;

    // The local host address the peer can use to reach this machine, epoch-matched.
    public string? HostForLoadVideo(ulong epoch)
    {
        // Picks the address the peer should use to reach this machine, in order: the connected
        // socket's own routable IPv4 address, or loopback when the peer is loopback; then the
        // first non-APIPA IPv4 of an up interface; then, for peers supporting remote_source, the
        // socket's IPv6 address in brackets. Null when none applies or the epoch does not match.
        var a = _current;
        if (a is null || a.Epoch != epoch) return null;
        IPAddress? localAddress = null;
        try
        {
            localAddress = (a.Client?.Client.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (ObjectDisposedException)
        {
            // The attempt was superseded between the identity check and this read.
        }
        // A dual-stack socket may report IPv4 as ::ffff:a.b.c.d; mapping back lets it pass the
        // IPv4 check below.
        if (localAddress is { IsIPv4MappedToIPv6: true })
            localAddress = localAddress.MapToIPv4();
        // Prefer the local address of the connected socket when it is a routable IPv4 address,
        // or loopback when the peer itself is on loopback.
        if (localAddress is { AddressFamily: AddressFamily.InterNetwork } && !IPAddress.IsLoopback(localAddress)
            || localAddress is { } loopbackAddress && IPAddress.IsLoopback(loopbackAddress)
             && IsLoopbackPeer(a))
            return localAddress.ToString();

        // Otherwise use a primary non-APIPA IPv4 address when one is assigned.
        if (PrimaryIPv4Address() is { } addr) return addr;

        // Peers that support remote_source get the bracketed IPv6 address without its zone.
        if (PeerSupports(epoch, "remote_source") == true
            && localAddress is { AddressFamily: AddressFamily.InterNetworkV6 } v6)
        {
            // The zone suffix after % only means something on this machine, so it is cut off;
            // fe80::1%12 becomes [fe80::1].
            string text = v6.ToString();
            int zone = text.IndexOf('%');
            if (zone >= 0) text = text[..zone];
            return $"[{text}]";
        }

        return null;
    }

    // True when the socket is connected to a loopback endpoint.
    private static bool IsLoopbackPeer(ConnectionAttempt a)
    {
        static bool IsLoopbackRemote(IPEndPoint? endpoint)
        {
            return endpoint is not null && IPAddress.IsLoopback(endpoint.Address);
        }

        return IsLoopbackRemote(a.Client?.Client.RemoteEndPoint as IPEndPoint);
    }

    // First IPv4 address of an up, non-loopback interface, skipping link-local addresses.
    private static string? PrimaryIPv4Address()
    {
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Down and loopback interfaces are skipped, so the result is an address other
                // hosts can reach.
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in ni.GetIPProperties().UnicastAddresses)
                {
                    var ip = unicast.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                    var b = ip.GetAddressBytes();
                    if (b[0] == 169 && b[1] == 254) continue; // 169.254/16 APIPA is unroutable
                    return ip.ToString();
                }
            }
        }
        catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException or System.Net.Sockets.SocketException)
        {
            // Enumeration failures are logged and treated as having no address.
            Log.Network.Error($"local_ip_fail {LogErrorFields.Fields(ex)}");
        }
        return null;
    }

    // Send source_endpoint to the captured attempt socket. Returns false when that epoch is
    // no longer the acknowledged attempt.
    public bool SendSourceEndpoint(ulong epoch, int httpPort, string? sessionToken, bool isRepeat)
    {
        // _current is read once and its socket captured, so the checks and the send refer to the
        // same attempt; a send racing with teardown throws ObjectDisposedException and returns
        // false.
        var attempt = _current;
        var socket = attempt?.Client;
        if (attempt is null || socket is null || attempt.Epoch != epoch || attempt.State != AttemptState.Acked)
            return false;
        try
        {
            // linkID ties the endpoint to this attempt; session_token is written as null when
            // absent.
            byte[] packet = Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(new
                {
                    type = "source_endpoint",
                    port = httpPort,
                    session_token = sessionToken,
                    linkID = attempt.LinkId,
                }, ControlJsonOptions));
            socket.Send(packet, packet.Length);
        }
        catch (ObjectDisposedException) { return false; }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException)
        {
            Log.Network.Error($"source_endpoint_fail reason=send {LogErrorFields.Fields(ex)}");
            return false;
        }
        // Successful repeats stay silent.
        if (!isRepeat)
            Log.Network.Notice($"source_endpoint_send port={httpPort} link_id={ShortLinkId(attempt.LinkId)}");
        return true;
    }

    // Ask the peer to load a video into the given target. Returns false when the epoch is not
    // the acknowledged attempt or the send fails.
    public bool SendLoadVideo(ulong epoch, string target, string url, string? title)
    {
        ConnectionAttempt? attempt = _current;
        UdpClient? socket = attempt?.Client;
        if (attempt is null || socket is null || attempt.Epoch != epoch || attempt.State != AttemptState.Acked)
        {
            return false;
        }

        byte[] packet;
        try
        {
            // An empty title is left out of the packet; a long one is cut to whole text elements
            // by TruncateDeckText.
            string? truncatedTitle = string.IsNullOrEmpty(title) ? null : TruncateDeckText(title);
            packet = Encoding.UTF8.GetBytes(
                truncatedTitle is null
                    ? JsonSerializer.Serialize(new { type = "load_video", target, url }, ControlJsonOptions)
                    : JsonSerializer.Serialize(
                        new { type = "load_video", target, url, title = truncatedTitle },
                        ControlJsonOptions));
        }
        catch (Exception ex) when (ex is JsonException or EncoderFallbackException)
        {
            Log.Network.Error($"json_build_fail msg=load_video {LogErrorFields.Fields(ex)}");
            return false;
        }
        // Oversized messages are not sent; the configured limit applies after serialization, so
        // escaping counts toward it.
        if (packet.Length > AppConfig.Network.MaxControlJsonBytes)
        {
            Log.Network.Error($"json_build_fail msg=load_video reason=too_long size_b={packet.Length}");
            return false;
        }

        try
        {
            socket.Send(packet, packet.Length);
        }
        catch (ObjectDisposedException)
        {
            // Teardown race: the attempt was superseded after the live check.
            return false;
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException)
        {
            Log.Network.Error($"local_video_send_fail target={Log.Sanitize(target)} {LogErrorFields.Fields(ex)}");
            return false;
        }

        // Only the URL's host is logged, or a dash when it is not an absolute URI.
        string host = Uri.TryCreate(url, UriKind.Absolute, out var parsed) ? parsed.Host : "-";
        Log.Network.Notice($"load_video_send target={Log.Sanitize(target)} host={Log.Sanitize(host)}");
        return true;
    }

    /// <summary>
    /// Sends the tempo for one deck target, with the URL when given, under the same
    /// acknowledged-epoch, size and teardown rules as SendLoadVideo.
    /// </summary>
    public bool SendVideoBpm(ulong epoch, string target, int bpm, string? url)
    {
        ConnectionAttempt? attempt = _current;
        UdpClient? socket = attempt?.Client;
        if (attempt is null || socket is null || attempt.Epoch != epoch || attempt.State != AttemptState.Acked)
        {
            return false;
        }

        byte[] packet;
        try
        {
            packet = Encoding.UTF8.GetBytes(url is null
                ? JsonSerializer.Serialize(new { type = "video_bpm", target, bpm }, ControlJsonOptions)
                : JsonSerializer.Serialize(
                    new { type = "video_bpm", target, bpm, url },
                    ControlJsonOptions));
        }
        catch (Exception ex) when (ex is JsonException or EncoderFallbackException)
        {
            Log.Network.Error($"json_build_fail msg=video_bpm {LogErrorFields.Fields(ex)}");
            return false;
        }
        if (packet.Length > AppConfig.Network.MaxControlJsonBytes)
        {
            Log.Network.Error($"json_build_fail msg=video_bpm reason=too_long size_b={packet.Length}");
            return false;
        }

        try
        {
            socket.Send(packet, packet.Length);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException)
        {
            Log.Network.Error($"video_bpm_send_fail target={Log.Sanitize(target)} {LogErrorFields.Fields(ex)}");
            return false;
        }

        Log.Network.Notice($"video_bpm_send target={Log.Sanitize(target)} bpm={bpm}");
        return true;
    }

    // Result of a Bonjour rediscovery of the remembered endpoint.
    public enum RediscoveryOutcome { NotReconnecting, Remembered, Superseded, Immediate, Deferred, Occupied, Unchanged }

    /// <summary>
    /// Selects which stale-drop array NoteStaleFrameDrop increments.
    /// </summary>
    public enum StaleFrameSource { Display, SpoutLate }

    /// <summary>
    /// Applies an mDNS announcement of the peer. host and port are the announced endpoint,
    /// matchedHost and matchedPort the one the caller matched it to; if the endpoint changed and
    /// the matched one is not the remembered endpoint either, the announcement concerns something
    /// else and nothing changes. Otherwise the remembered endpoint is updated and, during a
    /// reconnect loop, the next try is fired now, deferred to the next schedule, or left to the
    /// backoff while the peer is occupied.
    /// </summary>
    public RediscoveryOutcome TryReconnectNow(string host, int port, string? displayName, string matchedHost, int matchedPort)
    {
        RediscoveryOutcome outcome; ReconnectSchedule? scheduled = null;
        lock (_stateLock)
        {
            // Compared without the zone, so one address announced with and without a scope id
            // counts as the same shortcut.
            string shortcutEndpoint = $"{LinkLocalScope.StripScope(host)}:{port}";
            bool changed = !LinkLocalScope.SameHost(_lastHost, host) || _lastPort != port;
            if (changed && (!LinkLocalScope.SameHost(_lastHost, matchedHost) || _lastPort != matchedPort))
            {
                return RediscoveryOutcome.Superseded;
            }
            // The same endpoint announced with a link-local zone: adopt the zoned host for
            // later attempts.
            if (!changed && _lastHost is not null
                && !string.Equals(_lastHost, host, StringComparison.OrdinalIgnoreCase)
                && IPAddress.TryParse(_lastHost, out var oldHostAddr) && oldHostAddr.ScopeId == 0
                && IPAddress.TryParse(host, out var promotedAddr) && promotedAddr.ScopeId != 0)
            {
                // With a non-zero scope id, later OpenSocket calls skip the interface enumeration
                // that a scope-less link-local address needs.
                _lastHost = host;
                _lastScopeHint = ScopeSource.Mdns;
            }
            // With no loop running only a changed endpoint is remembered; nothing is scheduled.
            if (!_isAutoReconnecting)
            {
                if (_lastHost is null || !changed) return RediscoveryOutcome.NotReconnecting;
                _lastHost = host; _lastPort = port; _lastScopeHint = ScopeSource.Mdns;
                var noLoopEndpoint = IPAddress.TryParse(host, out _) ? $"{host}:{port}" : "-";
                Log.Network.Notice("reconnect_shortcut reason=bonjour_rediscovery result=remember " +
                    $"name={Log.Hash(displayName ?? host)} endpoint={noLoopEndpoint}");
                return RediscoveryOutcome.Remembered;
            }
            // A repeat of the endpoint already used as a shortcut does nothing and logs nothing,
            // so repeated announcements do not retrigger tries.
            if (!changed && string.Equals(_shortcutEndpoint, shortcutEndpoint, StringComparison.Ordinal))
            {
                outcome = RediscoveryOutcome.Unchanged;
            }
            else
            {
                _lastHost = host; _lastPort = port; _lastScopeHint = ScopeSource.Mdns;
                // Three outcomes follow: Occupied leaves the backoff alone; Immediate when a wait
                // is pending and no attempt is live; otherwise Deferred, setting _shortcutPending
                // so the next ScheduleReconnectAttemptLocked uses zero delay.
                var live = _current;
                if (_reconnectOccupied) outcome = RediscoveryOutcome.Occupied;
                else if (_reconnectTimer != null && !(live is { IsLive: true }))
                {
                    // The timer is re-armed at zero delay, so the next try starts now under the
                    // same try number that is announced.
                    ArmReconnectTimerLocked(_reconnectLoopId, 0.0);
                    _shortcutEndpoint = shortcutEndpoint;
                    outcome = RediscoveryOutcome.Immediate;
                    scheduled = new ReconnectSchedule(_reconnectAttempt, 0.0, _reconnectCause);
                }
                else { _shortcutPending = true; _shortcutEndpoint = shortcutEndpoint; outcome = RediscoveryOutcome.Deferred; }
            }
            // The endpoint is logged only when the host is a literal address; a name logs as a
            // dash and appears only through its hash.
            var displayEndpoint = IPAddress.TryParse(host, out _) ? $"{host}:{port}" : "-";
            string shortcutLine = $"result={RediscoveryLabel(outcome)} name={Log.Hash(displayName ?? host)} endpoint={displayEndpoint}";
            if (outcome != RediscoveryOutcome.Unchanged) Log.Network.Notice("reconnect_shortcut reason=bonjour_rediscovery " + shortcutLine);
        }
        NotifyReconnectScheduled(scheduled);
        return outcome;
    }

    private static string RediscoveryLabel(RediscoveryOutcome outcome) => outcome switch
    {
        RediscoveryOutcome.Immediate => "immediate",
        RediscoveryOutcome.Deferred => "deferred",
        RediscoveryOutcome.Occupied => "skip_occupied",
        RediscoveryOutcome.Unchanged => "unchanged",
        RediscoveryOutcome.Remembered => "remember",
        RediscoveryOutcome.Superseded => "superseded",
        _ => "skip",
    };

    // Cancels an attempt that is still opening or awaiting the peer's confirmation.
    public bool AbortPendingConnection()
    {
        ConnectionAttempt attempt;
        EndResult result;
        lock (_stateLock)
        {
            // Only Pending counts; an acknowledged attempt is not aborted here and false is
            // returned.
            if (_current is not { State: AttemptState.Pending } pending) return false;
            attempt = pending;
            // Aborting a loop-owned attempt also stops the loop, so it is not retried right away.
            if (attempt.Origin == AttemptOrigin.AutoReconnect) StopAutoReconnectLocked("search");
            Log.Network.Notice($"udp_disconnect reason=manual link_id={ShortLinkId(attempt.LinkId)}");
            result = EndAttemptLocked(attempt, AttemptState.Cancelled, "search");
        }
        FireEnded(attempt, result);
        return result.Ended;
    }

    // Caller holds _stateLock.
    private void StopAutoReconnectLocked(string? logReason = null)
    {
        // The stop is logged only if a loop was running and a reason was given; an ack passes null
        // to stop the loop quietly.
        if (_isAutoReconnecting && logReason != null)
        {
            Log.Network.Notice($"reconnect_stop reason={logReason} attempt={_reconnectAttempt}");
        }
        _isAutoReconnecting = false;
        _reconnectAttempt = 0;
        _reconnectOccupied = false;
        _occupiedRejectStreak = 0;
        _shortcutPending = false;
        _shortcutEndpoint = null;
        _reconnectOccupiedBy = string.Empty;
        _reconnectNextAtMs = null;
        // Bumping the loop id voids every timer and attempt tagged with the old id.
        _reconnectLoopId++;
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
    }

    public bool IsAutoReconnecting => _isAutoReconnecting;
    public ReconnectNotice? CurrentReconnectNotice
    {
        // Taken under the lock so try number, cause, next-fire time and occupant are consistent;
        // null when no loop runs.
        get{lock(_stateLock){if(!_isAutoReconnecting)return null;return new ReconnectNotice(_reconnectAttempt,_reconnectCause,_reconnectNextAtMs,_reconnectCause==ReconnectCause.Occupied?_reconnectOccupiedBy:string.Empty);}}
    }

    // User-initiated stop of the reconnect loop only. A user-origin attempt is left untouched;
    // a pending attempt owned by the loop is cancelled in place.
    public void StopAutoReconnect(string reason = "stop")
    {
        ConnectionAttempt? sibling = null;
        EndResult siblingEnd = default;
        lock (_stateLock)
        {
            StopAutoReconnectLocked(reason);
            // Only a loop-owned pending attempt is cancelled; a user attempt, or any acknowledged
            // one, keeps running.
            if (_current is { Origin: AttemptOrigin.AutoReconnect } pending
                && pending.State == AttemptState.Pending)
            {
                sibling = pending;
                Log.Network.Notice($"udp_disconnect reason=cancelled link_id={ShortLinkId(pending.LinkId)}");
                siblingEnd = EndAttemptLocked(pending, AttemptState.Cancelled, "reconnect_stop");
            }
        }
        if (sibling != null) FireEnded(sibling, siblingEnd);
    }

    private void SendPing(ConnectionAttempt attempt)
    {
        // A tick after the attempt ended or was replaced sends nothing.
        if (!IsCurrentAcked(attempt)) return;
        var socket = attempt.Client;
        if (socket == null) return;
        try
        {
            int seq = Interlocked.Increment(ref _pingSequence);
            // The send time goes out twice, as whole milliseconds and as seconds with a fraction;
            // 12345 ms gives 12.345.
            long sentNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            double serverTimestamp = sentNow / 1000.0;
            string json = JsonSerializer.Serialize(new
            {
                type = "ping",
                seq,
                serverTimestamp,
                clientTimestampMs = sentNow
            });
            var buffer = Encoding.UTF8.GetBytes(json);
            socket.Send(buffer, buffer.Length);
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            Log.Heartbeat.Error($"ping_send_fail {LogErrorFields.Fields(ex)}");
        }
    }

    public void Stop()
    {
        ConnectionAttempt? ended = null;
        EndResult result = default;
        Thread? receiveThread = null;
        lock (_stateLock)
        {
            // Ends only a live attempt; the reconnect loop is stopped in every case.
            if (_current is { IsLive: true } attempt)
            {
                Log.Network.Notice($"udp_disconnect reason=manual link_id={ShortLinkId(attempt.LinkId)}");
                result = EndAttemptLocked(attempt, AttemptState.Cancelled, "stop");
                ended = attempt;
                // The thread is captured under the lock because _current may be replaced once the
                // lock is released.
                receiveThread = attempt.ReceiveThread;
            }
            StopAutoReconnectLocked("stop");
        }
        if (ended != null) FireEnded(ended, result);
        if (receiveThread == null) return;

        // Join the attempt's own receive thread. The socket is closed in EndAttemptLocked,
        // so the blocked Receive() wakes quickly.
        bool exited = receiveThread.Join(TimeSpan.FromSeconds(2));
        if (ended != null)
        {
            // Clears fragments the receive thread may have added between the end and its exit.
            ended.Reassembly.Clear();
        }
        if (!exited)
            Log.Network.Notice("disconnect_cleanup_done result=join_timeout dur_s=2");
    }

    // Latest-wins datagram carrying the local deck state.
    public void SendDeckState(DeckState deckState)
    {
        // Reads the shared socket without the lock; if it closes meanwhile, the send throws
        // ObjectDisposedException, which is ignored.
        var socket = _udpClient;
        if (socket == null || !_running) return;

        // Drop rather than queue when a send is already in flight; only the latest state matters.
        if (Interlocked.CompareExchange(ref _deckStatesInFlight, MaxDeckStatesInFlight, 0) != 0)
        {
            // The throttle only counts the dropped update; its result is discarded.
            _ = LogThrottle.Gate("deckstate_drop", 120);
            return;
        }
        try
        {
            string title = TruncateDeckText(deckState.MusicTitle);
            string artist = TruncateDeckText(deckState.MusicArtist);

            // A local function so the payload can be rebuilt from the trimmed title and artist.
            string Build() => JsonSerializer.Serialize(new
            {
                type = "deck_state",
                deck = deckState.DeckNumber,
                playing = deckState.IsPlaying,
                onAir = deckState.IsOnAir,
                bpm = deckState.MusicBPM,
                title,
                artist,
                durationSeconds = deckState.Duration,
            }, DeckStateJsonOptions);

            var datagram = Build();
            var data = Encoding.UTF8.GetBytes(datagram);
            // Trim the longer text field one text element at a time until the datagram fits.
            while (data.Length > AppConfig.Network.MaxControlJsonBytes && (title.Length > 0 || artist.Length > 0))
            {
                // Trims whichever field costs more encoded bytes, artist on a tie; a 150-byte
                // artist and 80-byte title lose artist elements until the artist is no longer the
                // larger. The loop also stops once both fields are empty and then sends whatever
                // size remains.
                if (EncodedFieldBytes(artist) >= EncodedFieldBytes(title)) artist = RemoveLastTextElement(artist);
                else title = RemoveLastTextElement(title);
                datagram = Build();
                data = Encoding.UTF8.GetBytes(datagram);
            }
            socket.Send(data, data.Length);
            // A success after logged failures logs the recovery with the count the throttle
            // returns.
            if (LogThrottle.Reset("deckstate_send_fail") is { } recoveredAfter)
            {
                Log.Network.Notice($"deckstate_send_recovered after={recoveredAfter}");
            }
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            if (LogThrottle.Gate("deckstate_send_fail", 60) is { } occurrences)
            {
                Log.Network.Error($"deckstate_send_fail {LogErrorFields.Fields(ex)} occurrences={occurrences}");
            }
        }
        finally
        {
            // Releasing the slot in finally means a failed or throwing send never blocks later
            // updates.
            Interlocked.Exchange(ref _deckStatesInFlight, 0);
        }
    }

    // Caps text at 64 text elements and 192 UTF-8 bytes, taking whole text elements only.
    internal static string TruncateDeckText(string? s)
    {
        // Null becomes empty; an empty string is returned as is.
        if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
        const int StopAt = 64;
        var elements = new List<string>(StopAt);
        var enumerator = StringInfo.GetTextElementEnumerator(s);
        // Stops after 64 text elements; a text element is one user-perceived character, so an
        // emoji with modifiers or a letter with combining marks counts once and is never split.
        while (elements.Count < StopAt && enumerator.MoveNext())
            elements.Add((string)enumerator.Current!);
        int budget = 0;
        foreach (var e in elements) budget += Encoding.UTF8.GetByteCount(e);
        // Then drops whole elements from the end until the UTF-8 size fits the configured byte
        // cap; with a 192-byte cap, 64 four-byte emoji (256 bytes) lose 16 and keep 48.
        while (elements.Count > 0 && budget > AppConfig.Network.DeckStateTextMaxBytes)
        {
            budget -= Encoding.UTF8.GetByteCount(elements[^1]);
            elements.RemoveAt(elements.Count - 1);
        }
        return string.Concat(elements);
    }

    // Encoded JSON length of one string field.
    private static int EncodedFieldBytes(string s) =>
        s.Length == 0 ? 0 : JsonEncodedText.Encode(s, DeckStateJsonOptions.Encoder).EncodedUtf8Bytes.Length;

    /// <summary>
    /// Removes the final text element, so "cafe" followed by a combining accent loses the whole
    /// accented e and becomes "caf".
    /// </summary>
    private static string RemoveLastTextElement(string s)
    {
        if (s.Length == 0) return s;
        int lastStart = 0;
        var enumerator = StringInfo.GetTextElementEnumerator(s);
        // ElementIndex is the char offset of each element, so after the loop lastStart points at
        // the start of the last one.
        while (enumerator.MoveNext())
            lastStart = enumerator.ElementIndex;
        return s[..lastStart];
    }

    /// <summary>
    /// The relaxed encoder leaves characters such as &amp; and &lt; and non-ASCII text unescaped,
    /// which keeps payloads smaller for the size checks.
    /// </summary>
    private static readonly JsonSerializerOptions ControlJsonOptions = new()
    {
        // URLs are control data, not HTML; markup escapes are noise.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Same encoder as control messages; EncodedFieldBytes measures fields with it so its estimate
    /// matches the serialized size.
    /// </summary>
    private static readonly JsonSerializerOptions DeckStateJsonOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Runs on the attempt's own thread until the attempt stops. Each datagram refreshes both
    /// inbound timestamps and is routed as JSON or media; socket errors are counted, logged through
    /// a throttle and slow the loop when repeated, and the socket close in EndAttemptLocked breaks
    /// it out.
    /// </summary>
    private void ReceiveLoop(ConnectionAttempt attempt)
    {
        var socket = attempt.Client;
        if (socket == null) return;
        // Wildcard endpoint of the socket's family; Receive overwrites it with each sender.
        var remoteEndPoint = new IPEndPoint(
            socket.Client.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? IPAddress.IPv6Any : IPAddress.Any, 0);
        int consecutiveRecvErrors = 0;

        while (attempt.Running)
        {
            try
            {
                var data = socket.Receive(ref remoteEndPoint);
                // A datagram that arrived just as the attempt ended is counted as stale and not
                // processed.
                if (!attempt.Running) { NoteStaleRecvDrop(attempt); break; }

                Interlocked.Add(ref _bytesReceived, data.Length);
                // The first successful receive after errors resets the streak and logs the
                // recovery once.
                if (consecutiveRecvErrors > 0)
                {
                    consecutiveRecvErrors = 0;
                    if (LogThrottle.Reset("udp_recv_fail") is { } recoveredAfter)
                    {
                        Log.Network.Notice($"udp_recv_recovered after={recoveredAfter}");
                    }
                }

                // Both clocks move on any datagram: the shared one drives heartbeat silence, the
                // attempt's own drives HasFreshInbound.
                long now = DateTime.UtcNow.Ticks;
                Interlocked.Exchange(ref _lastInboundActivityTicks, now);
                Interlocked.Exchange(ref attempt.LastInboundTicks, now);

                // A payload starting with `{` is a JSON control message; binary frames start
                // with the packet header.
                if (data.Length > 0 && data[0] == (byte)'{')
                {
                    // JSON messages skip UpdateStats, which runs only after media packets and on
                    // the link check tick.
                    HandleJsonMessage(data, attempt);
                    continue;
                }

                ProcessPacket(data, attempt);
                UpdateStats();
            }
            catch (SocketException) when (!attempt.Running)
            {
                // Errors raised by closing the socket during shutdown end the loop quietly.
                break;
            }
            catch (SocketException ex)
            {
                Interlocked.Increment(ref _receiveErrorCount);
                if (LogThrottle.Gate("udp_recv_fail", 60) is { } occurrences)
                {
                    Log.Network.Error(
                        $"udp_recv_fail {LogErrorFields.Fields(ex)} os_status={(int)ex.SocketErrorCode} " +
                        $"occurrences={occurrences}");
                }
                // The streak is capped at 100; from the third consecutive error the loop sleeps
                // 15ms, then 20ms, reaching 50ms from the tenth on, so a failing socket does not
                // spin.
                if (consecutiveRecvErrors < 100) consecutiveRecvErrors++;
                if (consecutiveRecvErrors >= 3 && attempt.Running)
                    Thread.Sleep(Math.Min(50, consecutiveRecvErrors * 5));
            }
            catch (ObjectDisposedException)
            {
                // A disposed socket means the attempt ended, so the loop exits.
                break;
            }
            catch (Exception ex)
            {
                // Any other exception is logged through the throttle and the loop keeps receiving.
                if (LogThrottle.Gate("recv_loop_unexpected", 60) is { } occurrences)
                {
                    Log.Network.Error(
                        $"udp_recv_fail reason=unexpected {LogErrorFields.Fields(ex)} occurrences={occurrences}");
                }
            }
        }
    }

    // Aggregated stale-epoch accounting instead of a log line per packet.
    private void NoteStaleJsonDrop(ConnectionAttempt attempt, string? type)
    {
        // Counted for the periodic stale_epoch_stats summary.
        Interlocked.Increment(ref _staleJsonDrops);
        _ = LogThrottle.Gate("json_drop_stale_generation", 30);
    }

    // A message for a current attempt in the wrong state is a genuine drop; anything else is stale.
    private void NoteJsonDrop(ConnectionAttempt attempt, string? type)
    {
        // A message for a superseded or ended attempt counts as stale; one for the current live
        // attempt in a state that cannot take it is only tallied by the throttle.
        if (!ReferenceEquals(_current, attempt) || attempt.IsTerminal)
        {
            NoteStaleJsonDrop(attempt, type);
            return;
        }
        _ = LogThrottle.Gate("json_drop_wrong_state", 30);
    }

    private void NoteStaleRecvDrop(ConnectionAttempt attempt)
    {
        Interlocked.Increment(ref _staleRecvDrops);
        _ = LogThrottle.Gate("recv_drop_stale_generation", 30);
    }

    // The decoder worker counts display drops; the output actor counts late output drops.
    // Separate arrays keep the two threads from sharing counters.
    public void NoteStaleFrameDrop(StaleFrameSource source, byte streamId)
    {
        // Ids of 3 and above have no slot and are ignored.
        if (streamId >= 3) return;
        // Picks the array by source, then increments that stream's slot atomically.
        Interlocked.Increment(ref (source == StaleFrameSource.Display
            ? _staleDisplayDrops : _staleSpoutLateDrops)[streamId]);
        ReportStaleStatsIfNeeded();
    }

    // Rate-limited stale stats flush.
    private void ReportStaleStatsIfNeeded()
    {
        long now = DateTime.UtcNow.Ticks;
        long last = Interlocked.Read(ref _lastStaleStatsReportTicks);
        // Ten seconds between flushes: drops at 0s, 4s and 11s after the last flush trigger a
        // flush only at 11s.
        if (now - last < TimeSpan.FromSeconds(StaleStatsIntervalSeconds).Ticks) return;
        // If another thread moved the timestamp first, this one leaves the flush to it.
        if (Interlocked.CompareExchange(ref _lastStaleStatsReportTicks, now, last) != last) return;
        FlushStaleStatsCore();
    }

    // Unconditional flush on attempt end so the ending epoch never loses its tally.
    private void FlushStaleStats()
    {
        // Restarting the window prevents a periodic flush right after the end-of-attempt one.
        Interlocked.Exchange(ref _lastStaleStatsReportTicks, DateTime.UtcNow.Ticks);
        FlushStaleStatsCore();
    }

    private void FlushStaleStatsCore()
    {
        // Each counter is swapped to zero as it is read, so increments racing with the flush land
        // in the next summary rather than being lost.
        long jsonDrops = Interlocked.Exchange(ref _staleJsonDrops, 0);
        long recvDrops = Interlocked.Exchange(ref _staleRecvDrops, 0);
        if (jsonDrops > 0) Log.Network.Notice($"stale_epoch_stats source=json dropped={jsonDrops}");
        if (recvDrops > 0) Log.Network.Notice($"stale_epoch_stats source=recv dropped={recvDrops}");
        for (byte streamId = 0; streamId < 3; streamId++)
        {
            long dropped = Interlocked.Exchange(ref _staleDisplayDrops[streamId], 0);
            if (dropped > 0)
                Log.Video.Notice($"stale_epoch_stats source=display stream={streamId} dropped={dropped}");
            long late = Interlocked.Exchange(ref _staleSpoutLateDrops[streamId], 0);
            if (late > 0)
                Log.Spout.Notice($"stale_epoch_stats source=syphon_late stream={streamId} dropped={late}");
        }
    }

    // Per-stream silence tracking, run off the CheckLinkState tick. One line per silence start.
    private void EvaluateVideoSilence(ConnectionAttempt attempt, bool linkAlive)
    {
        // When Evaluate reports a change, each listed stream gets one video_silence line and
        // subscribers get one event for the whole tick; otherwise nothing happens.
        var changedStreams = new List<(byte Stream, long DurationMilliseconds)>(2);
        if (!attempt.Liveness.Evaluate(Environment.TickCount64, linkAlive, changedStreams))
            return;
        foreach (var stream in changedStreams)
        {
            Log.Video.Error($"video_silence stream={stream.Stream} silence_ms={stream.DurationMilliseconds}");
        }
        InvokeGuarded("video_silence", () => OnVideoSilenceChanged?.Invoke(attempt.Epoch));
    }

    // Seed one stream's silence clock from an arriving fragment.
    private static void SeedVideoLiveness(ConnectionAttempt attempt, byte streamId, long livenessGeneration)
    {
        // A non-negative return is logged as stream_stop_clear with that many milliseconds; a
        // negative one logs nothing.
        long stopCleared = attempt.Liveness.Seed(streamId, Environment.TickCount64, livenessGeneration);
        if (stopCleared >= 0) Log.Video.Notice($"stream_stop_clear stream={streamId} after_ms={stopCleared}");
    }

    // Epoch-gated; logs and notifies only when a stream resumes after a silence.
    public void NoteFrameDelivered(ulong epoch, byte streamId)
    {
        // Called after a frame is decoded for the given epoch; it counts the decode for the
        // attempt, and NoteDelivered returns a non-negative duration only when the stream comes
        // back from silence.
        ConnectionAttempt? attempt = _current;
        if (attempt is null || attempt.Epoch != epoch || !attempt.IsLive) return;
        if (streamId < attempt.StatDecoded.Length) Interlocked.Increment(ref attempt.StatDecoded[streamId]);
        long resumedAfter = attempt.Liveness.NoteDelivered(streamId, Environment.TickCount64);
        if (resumedAfter < 0) return;
        Log.Video.Notice($"video_resumed stream={streamId} after_ms={resumedAfter}");
        InvokeGuarded("video_resumed", () => OnVideoSilenceChanged?.Invoke(attempt.Epoch));
    }

    // Called by the output actor: a decoded frame was either output or superseded.
    public void NoteFrameOutput(ulong epoch, byte streamId) => CountForLiveAttempt(epoch, streamId, output: true);
    public void NoteFrameSuperseded(ulong epoch, byte streamId) => CountForLiveAttempt(epoch, streamId, output: false);

    private void CountForLiveAttempt(ulong epoch, byte streamId, bool output)
    {
        // Ignored unless the epoch is the current live attempt and the stream id has a slot.
        ConnectionAttempt? attempt = _current;
        if (attempt is null || attempt.Epoch != epoch || !attempt.IsLive
            || streamId >= attempt.StatOutput.Length) return;
        Interlocked.Increment(ref (output ? attempt.StatOutput : attempt.StatSuperseded)[streamId]);
    }

    // Rate-limited stream_stats flush.
    private void ReportStreamStatsIfNeeded(ConnectionAttempt attempt)
    {
        // The window opens at the ack and reopens with each flush; the compare-exchange makes
        // exactly one caller emit per 10s window.
        long windowStart = Interlocked.Read(ref attempt.StatsWindowStartMs);
        if (windowStart == 0) return;  // not acked yet: the window has not opened
        long now = Environment.TickCount64;
        if (now - windowStart < StreamStatsIntervalMs) return;
        if (Interlocked.CompareExchange(ref attempt.StatsWindowStartMs, now, windowStart) != windowStart) return;
        EmitStreamStats(attempt, includeTracked: true);
    }

    // Unconditional flush; restarts the window only when asked and the attempt is still acked.
    private static void FlushStreamStats(ConnectionAttempt attempt, bool restartWindow)
    {
        // A mode switch restarts the window for an acknowledged attempt; an ending or still
        // pending attempt gets 0, which closes the window so the periodic flush stops.
        long windowStart = restartWindow && attempt.State == AttemptState.Acked ? Environment.TickCount64 : 0;
        Interlocked.Exchange(ref attempt.StatsWindowStartMs, windowStart);
        EmitStreamStats(attempt, includeTracked: false);
    }

    // One line per stream with activity in the window (or tracked, when asked).
    private static void EmitStreamStats(ConnectionAttempt attempt, bool includeTracked)
    {
        // Every counter is swapped to zero whether or not a line is written, so the next window
        // starts clean.
        for (byte i = 0; i < attempt.StatFrames.Length; i++)
        {
            long frames = Interlocked.Exchange(ref attempt.StatFrames[i], 0);
            long dropped = Interlocked.Exchange(ref attempt.StatDropped[i], 0);
            long dropQueue = Interlocked.Exchange(ref attempt.StatDroppedQueue[i], 0);
            long decoded = Interlocked.Exchange(ref attempt.StatDecoded[i], 0);
            long output = Interlocked.Exchange(ref attempt.StatOutput[i], 0);
            long superseded = Interlocked.Exchange(ref attempt.StatSuperseded[i], 0);
            // Streams with no activity are skipped, except that the periodic flush still logs
            // streams liveness is tracking, so a stalled stream shows up with zeros. dropped_queue
            // needs no check here because it only rises together with dropped.
            if (frames == 0 && dropped == 0 && decoded == 0 && output == 0 && superseded == 0
                && !(includeTracked && attempt.Liveness.IsTracked(i)))
                continue;
            Log.Video.Notice($"stream_stats stream={i} frames={frames} dropped={dropped} " +
                             $"decoded={decoded} dropped_queue={dropQueue} " +
                             $"output={output} superseded={superseded}");
        }
    }

    // The peer confirms it stopped these streams, which clears their silence records at once.
    private void HandleStreamStop(JsonElement root, ConnectionAttempt attempt)
    {
        // Accepted for the current live attempt, pending or acknowledged.
        if (!IsCurrentLive(attempt)) { NoteJsonDrop(attempt, "stream_stop"); return; }
        if (!root.TryGetProperty("streams", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            Log.Network.Error("stream_stop_parse_fail reason=missing_streams");
            return;
        }
        var streams = new List<byte>();
        int wellFormed = 0;
        foreach (var el in arr.EnumerateArray())
        {
            // Every element is counted, valid or not; the message is rejected unless all are
            // integers 0–255 and at least one is present, so [1,2] passes while [] and [1,"x"]
            // fail.
            wellFormed++;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int id) && id is >= 0 and <= 255)
                streams.Add((byte)id);
        }
        if (streams.Count == 0 || streams.Count != wellFormed)
        {
            Log.Network.Error("stream_stop_parse_fail reason=bad_streams");
            return;
        }
        string reason = "-";
        if (root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String)
        {
            string v = r.GetString()!;
            // Reasons outside the known set are logged as other, keeping peer-supplied text out of
            // the log.
            reason = v is "mode_change" or "background" or "user" ? v : "other";
        }
        attempt.Liveness.Stop(streams, Environment.TickCount64);
        Log.Video.Notice($"stream_stop_recv streams={string.Join(",", streams)} reason={reason}");
        InvokeGuarded("video_silence", () => OnVideoSilenceChanged?.Invoke(attempt.Epoch));
    }

    private void HandleJsonMessage(byte[] data, ConnectionAttempt attempt)
    {
        try
        {
            // The attempt may have ended between receive and parse.
            if (!attempt.Running) { NoteStaleJsonDrop(attempt, null); return; }
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            // A missing or non-string type throws and is handled by the catch below as a parse
            // failure.
            var type = root.GetProperty("type").GetString();

            switch (type)
            {
                case "handshake_ack":
                    HandleHandshakeAck(root, attempt);
                    break;
                case "mode_change_request":
                    HandleModeChangeRequest(root, attempt);
                    break;
                case "ping":
                    if (!IsCurrentLive(attempt)) { NoteJsonDrop(attempt, type); break; }

                    var peerPingAttempt = attempt;
                    // A ping while the version is unresolved means our handshake ack went missing.
                    ResendHandshakeIfVersionUnresolved(peerPingAttempt);

                    // Once acknowledged, pings carry the peer's current mode.
                    if (peerPingAttempt.State == AttemptState.Acked)
                    {
                        if (root.TryGetProperty("mode", out var peerPingModeElement)
                            && peerPingModeElement.ValueKind == JsonValueKind.String)
                        {
                            // Pings do not count an unknown mode as Mix; only the handshake does.
                            HandlePeerModeIndication(peerPingAttempt, peerPingModeElement.GetString(), treatUnknownAsMix: false);
                        }
                    }
                    // Every ping of the current live attempt is answered, pending or acknowledged.
                    SendPong(peerPingAttempt, root);
                    break;
                case "handshake_reject":
                    HandleHandshakeReject(root, attempt);
                    break;
                case "stream_stop":
                    HandleStreamStop(root, attempt);
                    break;
                case "load_video_ack":
                    HandleLoadVideoAck(root, attempt);
                    break;
                case "pong":
                    // Heartbeat responses need no action.
                    break;
                default:
                    // Unknown types are logged with their sanitized name as far as the throttle
                    // allows.
                    if (LogThrottle.Gate("json_unknown_type", 60) is { } occurrences)
                    {
                        Log.Network.Notice(
                            $"json_unknown_type type={Log.Sanitize(type)} occurrences={occurrences}");
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // Malformed JSON, missing fields and handler exceptions all end here, throttled.
            if (LogThrottle.Gate("json_parse_fail", 60) is { } occurrences)
            {
                Log.Network.Error(
                    $"json_parse_fail size_b={data.Length} {LogErrorFields.Fields(ex)} occurrences={occurrences}");
            }
        }
    }

    // Only the current attempt with an echoed seq inside its sent range can succeed.
    // A linkID mismatch is logged but does not reject the ack.
    private void HandleHandshakeAck(JsonElement root, ConnectionAttempt attempt)
    {
        // device falls back to Unknown only when the property is absent.
        string? device = root.TryGetProperty("device", out var d) ? d.GetString() : "Unknown";
        int seq = ReadIntProperty(root, "seq");
        string? respondedLink = null;
        if (root.TryGetProperty("linkID", out var echo) && echo.ValueKind == JsonValueKind.String)
            respondedLink = echo.GetString();
        // The responder may identify its primary interface.
        string? ifaceName = null;
        string? ifaceType = null;
        if (root.TryGetProperty("interface", out var iface) && iface.ValueKind == JsonValueKind.Object)
        {
            if (iface.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                ifaceName = n.GetString();
            if (iface.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
                ifaceType = t.GetString();
        }
        // Optional peer mode
        string? handshakeMode = root.TryGetProperty("mode", out var hm) && hm.ValueKind == JsonValueKind.String
            ? hm.GetString() : null;

        // The outcome is decided under the lock into these flags, and every log line and event is
        // produced after it; the handshake's mode indication is applied last, with unknown values
        // taken as Mix.
        bool ackNotCurrent = false, ackInvalidSeq = false, ackFresh = false;
        PeerVersionInfo? pendingPeerVersion = null;
        bool pendingGateArmed = false;
        int attemptSeqFloor = 0, attemptLastSeq = 0;
        lock (_stateLock)
        {
            attemptSeqFloor = attempt.HandshakeSeqFloor;
            attemptLastSeq = attempt.LastHandshakeSeq;
            if (!ReferenceEquals(_current, attempt))
            {
                ackNotCurrent = true;   // superseded attempt's late ack
            }
            else if (seq < attemptSeqFloor || seq > attemptLastSeq)
            {
                ackInvalidSeq = true;   // seq this attempt never sent
            }
            else if (attempt.State == AttemptState.Pending)
            {
                // First valid ack: the attempt is acknowledged, its timeout cancelled and the
                // reconnect loop stopped quietly since the link is back; the acknowledged endpoint
                // becomes the one later reconnects use.
                attempt.SetStateLocked(AttemptState.Acked);
                attempt.HandshakeTimeout?.Dispose();
                attempt.HandshakeTimeout = null;
                StopAutoReconnectLocked(null);
                _lastHost = attempt.Host;
                _lastPort = attempt.Port;
                _lastScopeHint = attempt.ScopeHint;
                // Silence tracking and the stats window start at the ack.
                attempt.Liveness.Reset();
                Volatile.Write(ref attempt.StatsWindowStartMs, Environment.TickCount64);
                ackFresh = true;
            }
            else if (attempt.State != AttemptState.Acked)
            {
                // A closed or rejected attempt cannot be revived by a late ack.
                ackNotCurrent = true;
            }

            // Peer identity and version are refreshed on every valid ack, duplicates included.
            if (!ackNotCurrent && !ackInvalidSeq)
            {
                // Captured on every valid ack of the current attempt.
                attempt.PeerId = ReadStringProperty(root, "peerID");
                attempt.PeerSessionId = ReadStringProperty(root, "sessionID");
                pendingPeerVersion = EvaluatePeerVersionLocked(attempt, root, out pendingGateArmed);
                // When the verdict first blocks video, channels are reset so media already queued
                // from the peer is discarded.
                if (pendingGateArmed)
                    ResetChannelsLocked(CurrentStreamMode);
                // The heartbeat starts only on the first ack; duplicates leave running timers
                // alone.
                if (ackFresh)
                    StartHeartbeatLocked(attempt);
            }
        }
        if (ackNotCurrent)
        {
            NoteJsonDrop(attempt, "handshake_ack");
            return;
        }
        // An out-of-range seq is dropped without a log.
        if (ackInvalidSeq)
            return;
        // A mismatched echo is only logged; the ack still stands.
        if (respondedLink != null && !string.Equals(respondedLink, attempt.LinkId, StringComparison.OrdinalIgnoreCase))
            Log.Session.Error(
                $"link_id_invalid reason=echo_mismatch link_id={ShortLinkId(attempt.LinkId)}");

        Log.Session.Notice(
            $"handshake_ack_recv seq={seq} device={Log.Hash(device)} " +
            $"link_id={ShortLinkId(attempt.LinkId)} gen={attempt.Epoch}");

        // Subscribers run outside the lock, and only for the ack that acknowledged the attempt.
        if (ackFresh)
        {
            InvokeGuarded("handshake_ack", () => OnHandshakeAckReceived?.Invoke(attempt.Epoch,device??"Unknown"));
            InvokeGuarded("peer_interface",()=>OnPeerInterfaceReceived?.Invoke(attempt.Epoch,new HandshakeAckInfo(device??"Unknown",ifaceName,ifaceType)));
            string? establishedPeerId = attempt.PeerId;
            InvokeGuarded("peer_established", () => OnPeerEstablished?.Invoke(attempt.Epoch, establishedPeerId));
        }
        // The version is logged and announced on every valid ack, not only the first.
        if (pendingPeerVersion != null)
        {
            LogPeerVersion(pendingPeerVersion, attempt.Epoch);
            var info = pendingPeerVersion;
            InvokeGuarded("peer_version", () => OnPeerVersionResolved?.Invoke(attempt.Epoch, info));
        }
        if (pendingGateArmed)
        {
            Log.Video.Notice($"frag_drop reason=version_gate result=armed gen={attempt.Epoch}");
            InvokeGuarded("version_gate_armed", () => OnVideoVersionGateArmed?.Invoke(attempt.Epoch));
        }
        // A mode mismatch in the handshake response is surfaced to the UI, not forced.
        HandlePeerModeIndication(attempt, handshakeMode, treatUnknownAsMix: true);
    }

    // The peer's answer to a load_video request.
    private void HandleLoadVideoAck(JsonElement root, ConnectionAttempt attempt)
    {
        if (!IsCurrentAcked(attempt))
        {
            NoteJsonDrop(attempt, "load_video_ack");
            return;
        }
        string? target = ReadStringProperty(root, "target");
        // Only deck targets A and B are accepted.
        if (target != "A" && target != "B")
        {
            Log.Network.Error("load_video_ack_parse_fail reason=bad_target");
            return;
        }
        string? url = ReadStringProperty(root, "url");
        if (url == null)
        {
            Log.Network.Error("load_video_ack_parse_fail reason=missing_url target=" + target);
            return;
        }
        if (!LoadVideoAck.TryParseStatus(ReadStringProperty(root, "status"), out var status))
        {
            Log.Network.Error("load_video_ack_parse_fail reason=bad_status target=" + target);
            return;
        }
        string? reason = ReadStringProperty(root, "reason");
        Log.Network.Notice($"load_video_ack_recv target={target} ack={LoadVideoAck.ToWire(status)} " +
                           $"reason={LoadVideoAck.PublicReason(reason)}");
        var ack = new LoadVideoAck(target, url, status, reason);
        InvokeGuarded("load_video_ack", () => OnLoadVideoAck?.Invoke(attempt.Epoch, ack));
    }

    // A reject only ends the pending attempt when it echoes the latest handshake seq.
    private void HandleHandshakeReject(JsonElement root, ConnectionAttempt attempt)
    {
        string? occupiedBy = null;
        if (root.TryGetProperty("occupiedBy", out var occupant) && occupant.ValueKind == JsonValueKind.String)
            occupiedBy = occupant.GetString();
        int seq = ReadIntProperty(root, "seq");
        string? rejectReason = root.TryGetProperty("reason", out var reasonEl)
                               && reasonEl.ValueKind == JsonValueKind.String ? reasonEl.GetString() : null;
        // Only reason occupied makes the rejection retryable; any other string logs as other and a
        // missing reason as unknown.
        bool occupied = rejectReason == "occupied";
        string reason = occupied ? "occupied" : rejectReason == null ? "unknown" : "other";
        EndResult end;
        bool correlationMismatch = false;
        bool rejectRetried = false;
        int lastRejectSeq = 0;
        lock (_stateLock)
        {
            lastRejectSeq = attempt.LastHandshakeSeq;
            // A reject for a superseded or no longer pending attempt leaves end at its default, so
            // it is tallied as a drop below.
            if (!ReferenceEquals(_current, attempt) || attempt.State != AttemptState.Pending)
                end = default;
            else if (seq != lastRejectSeq)
            {
                correlationMismatch = true;    // unrelated/stale reject cannot void this probe
                end = default;
            }
            else
            {
                // Stored on the attempt so StartLoopForEndLocked and ScheduleAfterEnd can
                // recognise an occupied rejection and report the occupant.
                attempt.RejectedAsOccupied = occupied;
                attempt.RejectOccupiedBy = occupiedBy ?? string.Empty;
                // A non-occupied rejection stops the owning loop before the end, so the loop does
                // not retry a peer that refused for another reason.
                if (!occupied && attempt.Origin == AttemptOrigin.AutoReconnect && _isAutoReconnecting
                    && attempt.LoopId == _reconnectLoopId)
                    StopAutoReconnectLocked("rejected");
                end = EndAttemptLocked(attempt, AttemptState.Rejected, occupied ? "occupied" : "rejected");
                rejectRetried = WillRetryAfterRejectLocked(attempt, end);
            }
        }
        // A reject for an older handshake seq is ignored without a log or drop tally.
        if (correlationMismatch)
        {
            return;
        }
        if (!end.Ended)
        {
            NoteJsonDrop(attempt, "handshake_reject");
            return;
        }
        Log.Session.Error($"conn_rejected reason={reason} occupied_by={Log.Hash(occupiedBy)} " +
                                  $"link_id={ShortLinkId(attempt.LinkId)} gen={attempt.Epoch}");
        // Same order as a lost link: degraded clear, then the rejection event with whether a retry
        // follows, then the generic end.
        if (end.DegradedCleared)
            InvokeGuarded("link_degraded_clear", () => OnLinkDegradedChanged?.Invoke(attempt.Epoch, false));
        InvokeGuarded("handshake_rejected", () => OnHandshakeRejected?.Invoke(attempt.Epoch, occupiedBy ?? "", rejectRetried));
        FireEnded(attempt, end.WithDegradedNotified());
    }

    private void HandleModeChangeRequest(JsonElement root, ConnectionAttempt attempt)
    {
        // Mode change requests are handled only for the current acknowledged attempt.
        if (!IsCurrentAcked(attempt))
        {
            NoteJsonDrop(attempt, "mode_change_request");
            return;
        }
        string? modeWire = root.TryGetProperty("mode", out var modeEl) && modeEl.ValueKind == JsonValueKind.String
            ? modeEl.GetString() : null;
        if (!StreamModeExtensions.TryParseWire(modeWire, out var requestedMode))
        {
            Log.Session.Error("mode_change_parse_fail reason=unknown_mode");
            return;
        }

        Log.Session.Notice($"mode_change_request from={CurrentStreamMode.ToWireString()} " +
                           $"to={requestedMode.ToWireString()} source=peer");
        // While the version gate blocks video the request is refused at once and nothing is
        // recorded.
        if (attempt.IsVideoBlockedByVersion)
        {
            Log.Session.Notice("mode_change_response result=rejected reason=peer_version_blocked to=" + requestedMode.ToWireString());
            SendModeChangeResponseInternal(attempt, accepted: false);
            return;
        }

        // The requested mode is recorded as the peer's indication before any local switch happens.
        Volatile.Write(ref attempt.LastIndicatedPeerModeValue, (int)requestedMode);
        Volatile.Write(ref attempt.HasPeerModeIndicationValue, 1);

        // Already in that mode: approved at once. Otherwise subscribers decide, with the notice
        // flag set, and answer later through SendModeChangeResponse.
        if (requestedMode == CurrentStreamMode)
        {
            SendModeChangeResponseInternal(attempt, accepted: true);
        }
        else
        {
            InvokeGuarded("peer_mode_mismatch", () => OnPeerModeMismatch?.Invoke(attempt.Epoch, requestedMode, true));
        }
    }

    // Records the peer's indicated mode and raises a rate-limited mismatch event.
    // Unknown values count as Mix only for the handshake.
    private void HandlePeerModeIndication(ConnectionAttempt attempt, string? peerModeWire, bool treatUnknownAsMix)
    {
        // Unparsable modes from pings are ignored; from the handshake they are taken as Mix.
        if (!StreamModeExtensions.TryParseWire(peerModeWire, out var peerMode))
        {
            if (!treatUnknownAsMix) return;
            peerMode = StreamMode.Mix;
        }

        Volatile.Write(ref attempt.LastIndicatedPeerModeValue, (int)peerMode);
        Volatile.Write(ref attempt.HasPeerModeIndicationValue, 1);

        // A matching mode records the indication and raises nothing.
        if (peerMode == CurrentStreamMode) return;

        DateTime now = DateTime.UtcNow;
        var sinceLastRaise = now - attempt.LastModeMismatchRaised;
        // LastModeMismatchRaised starts at MinValue, so the first mismatch raises; pings reporting
        // a mismatch every second raise at 0s, 2s, 4s and so on.
        if (sinceLastRaise.TotalSeconds < ModeMismatchRaiseIntervalSeconds) return;

        attempt.LastModeMismatchRaised = now;
        Log.Session.Notice($"mode_mismatch source={(treatUnknownAsMix ? "handshake" : "ping")} " +
                           $"local={CurrentStreamMode.ToWireString()} peer={peerMode.ToWireString()}");
        InvokeGuarded("peer_mode_mismatch", () => OnPeerModeMismatch?.Invoke(attempt.Epoch, peerMode, false));
    }

    // Caller holds _stateLock. Records the peer's protocol version, app version and features.
    private static PeerVersionInfo? EvaluatePeerVersionLocked(ConnectionAttempt attempt, JsonElement root, out bool gateArmed)
    {
        // Reads the version fields the ack may carry; values of the wrong kind count as missing,
        // and features keep only non-empty strings.
        int? peerPV = null;
        if (root.TryGetProperty("protocolVersion", out var pvEl)
            && pvEl.ValueKind == JsonValueKind.Number && pvEl.TryGetInt32(out int pv))
            peerPV = pv;
        string? peerApp = null;
        if (root.TryGetProperty("appVersion", out var appEl) && appEl.ValueKind == JsonValueKind.String)
            peerApp = appEl.GetString();
        IReadOnlyList<string>? peerFeatures = null;
        if (root.TryGetProperty("features", out var featEl) && featEl.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            foreach (var e in featEl.EnumerateArray())
            {
                if (e.ValueKind == JsonValueKind.String)
                {
                    string? t = e.GetString();
                    if (!string.IsNullOrEmpty(t)) list.Add(t!);
                }
            }
            peerFeatures = list;
        }
        // The version field is absent for legacy peers.
        VersionCompatibility compat = peerPV == null ? VersionCompatibility.Legacy
            : peerPV.Value == AppConfig.Versioning.ProtocolVersion
                ? VersionCompatibility.Match
                : VersionCompatibility.Mismatch;
        // No protocolVersion means Legacy, an equal number Match, any other number Mismatch;
        // Legacy and Mismatch both block video.
        bool wasBlocked = attempt.IsVideoBlockedByVersion;
        attempt.SetPeerCompatibility(compat);
        attempt.PeerFeatures = peerFeatures;
        attempt.PeerAppVersion = peerApp;
        // -1 records absence, which CurrentPeerVersionInfo reports as unknown.
        Volatile.Write(ref attempt.PeerProtocolVersionValue, peerPV ?? -1);
        // True only on the change from unblocked to blocked, so a repeat ack with the same verdict
        // does not reset channels again.
        gateArmed = !wasBlocked && attempt.IsVideoBlockedByVersion;
        return new PeerVersionInfo(compat, peerPV, peerApp, peerFeatures ?? Array.Empty<string>());
    }

    private static void LogPeerVersion(PeerVersionInfo info, ulong epoch)
    {
        // An empty feature list logs as unknown.
        string features = info.Features.Count == 0 ? "unknown" : string.Join(",", info.Features);
        switch (info.Compatibility)
        {
            case VersionCompatibility.Match:
                Log.Session.Notice($"version_match pv={info.ProtocolVersion} peer_app={Log.Sanitize(info.AppVersion)} " +
                                           $"features={features} gen={epoch}");
                break;
            case VersionCompatibility.Mismatch:
                Log.Session.Error(
                    $"version_mismatch local={AppConfig.Versioning.ProtocolVersion} peer={info.ProtocolVersion} " +
                    $"peer_app={Log.Sanitize(info.AppVersion)} features={features} gen={epoch}");
                break;
            default:
                Log.Session.Error($"legacy_peer peer_app={Log.Sanitize(info.AppVersion)} gen={epoch}");
                break;
        }
    }

    // Exact-epoch response only; a late answer cannot apply to a replacement attempt.
    public void SendModeChangeResponse(bool accepted, ulong epoch)
    {
        var attempt = _current;
        if (attempt == null || attempt.Epoch != epoch || !attempt.IsLive)
        {
            Log.Session.Notice(
                $"mode_change_response_skip reason=stale_generation accepted={accepted} " +
                $"gen={epoch} current_gen={CurrentEpoch}");
            return;
        }
        SendModeChangeResponseInternal(attempt, accepted);
    }

    private void SendModeChangeResponseInternal(ConnectionAttempt attempt, bool accepted)
    {
        // The response reports the local mode at send time, not the mode requested.
        var socket = attempt.Client;
        if (socket == null) return;
        string mode = CurrentStreamMode.ToWireString();
        try
        {
            string json = JsonSerializer.Serialize(new
            {
                type = "mode_change_response",
                accepted,
                mode,
            });
            var data = Encoding.UTF8.GetBytes(json);
            socket.Send(data, data.Length);
            Log.Session.Notice(
                $"mode_change_response result={(accepted ? "approved" : "rejected")} mode={mode}");
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            Log.Session.Error($"mode_change_send_fail {LogErrorFields.Fields(ex)}");
        }
    }

    private void SendPong(ConnectionAttempt attempt, JsonElement pingElement)
    {
        var socket = attempt.Client;
        if (socket == null) return;
        try
        {
            // Echoes the ping's seq, or 0 when it is missing or not an int.
            int seq = pingElement.TryGetProperty("seq", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out int n)
                ? n
                : 0;
            long sentNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            double serverTimestamp = sentNow / 1000.0;
            string json = JsonSerializer.Serialize(new
            {
                type = "pong",
                seq,
                serverTimestamp,
                clientTimestampMs = sentNow
            });
            var buffer = Encoding.UTF8.GetBytes(json);
            socket.Send(buffer, buffer.Length);
        }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            Log.Heartbeat.Error($"pong_send_fail {LogErrorFields.Fields(ex)}");
        }
    }

    // Parse one binary media packet, reassemble fragments and deliver whole NAL units.
    // The channel set and liveness generation are captured under _stateLock for this attempt.
    private void ProcessPacket(byte[] data, ConnectionAttempt attempt)
    {
        // Media handling order: drop for an ended attempt, version gate, header parse, identity
        // check under the lock, active stream check, size check, framing and sequence checks, then
        // direct delivery of a single-fragment unit or reassembly.
        if (!attempt.Running) { NoteStaleRecvDrop(attempt); return; }
        VersionCompatibility? peerCompat = attempt.PeerCompatibility;
        // Media from a peer whose version is Mismatch or Legacy is discarded; before any verdict,
        // media is accepted.
        if (peerCompat == VersionCompatibility.Mismatch || peerCompat == VersionCompatibility.Legacy)
        {
            _ = LogThrottle.Gate("frag_drop_version_gate", 300);
            return;
        }
        if (peerCompat == null) ResendHandshakeIfVersionUnresolved(attempt);   // ack-loss fallback
        // Too-short packets are logged through the throttle and dropped.
        if (!StreamPacketHeader.TryParse(data, out var header))
        {
            if (LogThrottle.Gate("frag_invalid_too_short", 120) is { } occurrences)
                Log.Video.Error($"frag_invalid reason=too_short size_b={data.Length} occurrences={occurrences}");
            return;
        }
        Dictionary<byte, Channel<NalItem>> channels;
        long attemptLivenessGeneration;
        lock (_stateLock)
        {
            if (!ReferenceEquals(_current, attempt) || !attempt.Running)
            {
                NoteStaleRecvDrop(attempt);
                return;
            }
            // The channel set is captured with the identity check, so the unit goes to the set
            // that was current for this attempt even if a mode switch replaces it right after.
            channels = _nalChannels!;
            attemptLivenessGeneration = attempt.Liveness.Generation;
        }
        // Streams outside the active mode are dropped and only counted by the throttle.
        if (!channels.ContainsKey(header.StreamId))
        {
            _ = LogThrottle.Gate($"frag_drop_inactive_{header.StreamId}", 300);
            return;
        }
        int payloadLength = data.Length - StreamPacketHeader.HeaderSize;
        // Payloads above the configured fragment limit are rejected before any state changes.
        if (payloadLength > AppConfig.Network.MaxFragmentPayloadBytes)
        {
            if (LogThrottle.Gate($"frag_invalid_payload_{header.StreamId}", 120) is { } occurrences)
                Log.Video.Error($"frag_invalid reason=payload_too_large stream={header.StreamId} seq={header.Sequence} " +
                                 $"size_b={payloadLength} occurrences={occurrences}");
            return;
        }

        var payload = data.AsSpan(StreamPacketHeader.HeaderSize, payloadLength);
        // A fragment is well framed when its index is below a non-zero total and, for a
        // one-fragment unit, its index is 0 and the declared NAL length equals the payload; total
        // 3 with index 2 passes, total 1 with NalLength 1000 and 900 payload bytes fails.
        bool fragmentFramingValid = header.TotalFragments != 0
            && header.FragmentIndex < header.TotalFragments
            && (header.TotalFragments != 1
                || (header.FragmentIndex == 0 && header.NalLength == payloadLength));
        // Only well-framed fragments may advance the sequence window.
        if (fragmentFramingValid
            && attempt.SeqWindow.Accept(header.StreamId, header.Sequence, out var highWaterSequence)
                == FragmentSequenceWindow.Verdict.StaleSeq)
        {
            LogStaleSeqDrop(header.StreamId, header.Sequence, highWaterSequence);
            return;
        }
        // Only well-framed fragments that passed the window count as video activity.
        if (fragmentFramingValid)
            SeedVideoLiveness(attempt, header.StreamId, attemptLivenessGeneration);

        if (header.TotalFragments == 1)
        {
            // Badly framed single-fragment packets get here because the framing check kept them
            // out of the window; they are logged and charged as drops.
            if (header.FragmentIndex != 0 || header.NalLength != payloadLength)
            {
                if (LogThrottle.Gate($"frag_invalid_single_{header.StreamId}", 120) is { } occurrences)
                    Log.Video.Error($"frag_invalid reason=bad_index stream={header.StreamId} seq={header.Sequence} " +
                                     $"idx={header.FragmentIndex} nal_b={header.NalLength} size_b={payloadLength} " +
                                     $"occurrences={occurrences}");
                OnChannelItemDropped(header.StreamId);
                return;
            }
            // A single fragment is the whole unit; it is copied out of the datagram buffer and
            // committed.
            CommitAndDeliver(attempt, channels, header.StreamId, header.Sequence, payload.ToArray());
            return;
        }

        // Multi-fragment units go through the attempt's reassembly buffer; a non-empty result is a
        // complete unit to commit, and null or empty means nothing to deliver yet.
        var nalData = attempt.Reassembly.AddFragment(
            header.StreamId, header.Sequence, header.FragmentIndex,
            header.TotalFragments, header.NalLength, payload);

        if (nalData != null && nalData.Length > 0)
        {
            CommitAndDeliver(attempt, channels, header.StreamId, header.Sequence, nalData);
        }
    }

    // Stale-sequence drops are only counted by the throttle.
    private static void LogStaleSeqDrop(byte streamId, ulong sequence, ulong highWater)
    {
        // Only the throttle counter moves; the sequence values are not logged.
        if (!LogThrottle.Gate($"frag_drop_stale_seq_{streamId}", 120).HasValue) return;
    }

    // Commit the sequence, log a resync on a jump, then deliver; stale units are dropped.
    private void CommitAndDeliver(ConnectionAttempt attempt,
        Dictionary<byte, Channel<NalItem>> channels,
        byte streamId, ulong sequence, byte[] nalData)
    {
        // If Commit refuses the sequence, the unit is treated as stale and not delivered.
        if (!attempt.SeqWindow.Commit(streamId, sequence, out var highWaterSequence, out var jumped))
        {
            LogStaleSeqDrop(streamId, sequence, highWaterSequence);
            return;
        }
        // jumped marks a sequence jump, logged with the previous high-water mark.
        if (jumped)
            Log.Video.Notice($"frag_seq_resync stream={streamId} from={highWaterSequence} to={sequence} gen={attempt.Epoch}");

        DeliverNalUnit(attempt, channels, streamId, sequence, nalData);
    }

    private void DeliverNalUnit(ConnectionAttempt attempt,
        Dictionary<byte, Channel<NalItem>> channels,
        byte streamId, ulong sequence, byte[] nalData)
    {
        // The unit counts as a frame before the write, so a unit then dropped counts in both
        // frames and drops.
        Interlocked.Increment(ref _frameCount);
        if (streamId < attempt.StatFrames.Length) Interlocked.Increment(ref attempt.StatFrames[streamId]);
        _streamCounters.TryGetValue(streamId, out var counters);
        if (counters != null)
        {
            Interlocked.Increment(ref counters.Frames);
            Interlocked.Add(ref counters.Bytes, nalData.Length);
        }
        // Each item carries the attempt's epoch so consumers can discard units from a superseded
        // attempt.
        var item = new NalItem(attempt.Epoch, new Memory<byte>(nalData));
        // With DropOldest a full channel still takes the write by evicting its oldest item, which
        // the eviction callback counts; TryWrite fails when the channel is completed or the stream
        // has no channel, and that failure is counted here.
        if (!channels.TryGetValue(streamId, out var channel) || !channel.Writer.TryWrite(item))
        {
            Interlocked.Increment(ref _dropCount);
            if (counters != null) Interlocked.Increment(ref counters.Drops);
            if (streamId < attempt.StatDropped.Length)
            {
                Interlocked.Increment(ref attempt.StatDropped[streamId]);
                Interlocked.Increment(ref attempt.StatDroppedQueue[streamId]);
            }
        }
    }

    public ChannelReader<NalItem> GetChannelReader(byte streamId)
    {
        // Throws for a stream id the current mode lacks; a reader obtained here ends when its
        // channel set is replaced.
        if (!_nalChannels!.TryGetValue(streamId, out var channel))
            throw new ArgumentException($"streamID {streamId} is not active in mode '{CurrentStreamMode.ToWireString()}'", nameof(streamId));
        return channel.Reader;
    }

    // Drop rate clamped to 0.0...1.0; drops without frames count as 1.0.
    private static double DropRateOf(long frames, long drops) => frames > 0
        ? Math.Min(1.0, (double)drops / frames)
        : (drops > 0 ? 1.0 : 0.0);

    private void UpdateStats()
    {
        // A concurrent caller skips rather than blocks.
        if (Interlocked.CompareExchange(ref _statsUpdating, 1, 0) != 0) return;
        try
        {
        // Intervals under a second are skipped so counters keep accumulating; 300 frames and
        // 3,000,000 bytes over 1.5s give 200 frames/s and 2,000,000 bytes/s.
        double elapsed = (DateTime.UtcNow - _statsStart).TotalSeconds;
        if (elapsed < 1.0) return;

        int frames = Interlocked.Exchange(ref _frameCount, 0);
        int drops = Interlocked.Exchange(ref _dropCount, 0);
        long bytes = Interlocked.Exchange(ref _bytesReceived, 0);

        // Drop rate is drops over frames, capped at 1.0, so 20 drops over 200 frames gives 0.1.
        Stats = new FrameStats(frames / elapsed, bytes / elapsed, DropRateOf(frames, drops));

        // The counter set is read once; a concurrent mode switch leaves its fresh counters for the
        // next interval.
        var counters = _streamCounters;
        var perStreamStats = new Dictionary<byte, FrameStats>(counters.Count);
        foreach (var (id, c) in counters)
        {
            int sFrames = Interlocked.Exchange(ref c.Frames, 0);
            int sDrops = Interlocked.Exchange(ref c.Drops, 0);
            long sBytes = Interlocked.Exchange(ref c.Bytes, 0);
            perStreamStats[id] = new FrameStats(sFrames / elapsed, sBytes / elapsed, DropRateOf(sFrames, sDrops));
        }
        // Published as one new dictionary so StatsFor never sees a half-filled map.
        _streamStats = perStreamStats;
        _statsStart = DateTime.UtcNow;
        }
        finally
        {
            Volatile.Write(ref _statsUpdating, 0);
        }
    }

    /// <summary>
    /// Unknown or inactive streams report zeros.
    /// </summary>
    public FrameStats StatsFor(byte streamId) =>
        _streamStats.TryGetValue(streamId, out var stats) ? stats : new FrameStats(0, 0, 0);

    public void Dispose()
    {
        // Stop ends any live attempt and the loop; completing the current channel set afterwards
        // also ends readers when no attempt was live.
        Stop();
        CompleteAllChannels(_nalChannels!);
    }

    // One connection attempt: its socket, receive thread, lifecycle state and per-attempt stats.
    private sealed class ConnectionAttempt
    {
        /// <summary>
        /// Identity fields fixed at creation; Host and Port are what the attempt connects to, and
        /// LinkId travels in its handshake.
        /// </summary>
        public readonly ulong Epoch;
        public readonly string LinkId;
        public readonly AttemptOrigin Origin;
        public readonly string Host;
        public readonly int Port;
        public readonly ScopeSource ScopeHint;
        /// <summary>
        /// Set once the socket opens; null while DNS resolution is pending.
        /// </summary>
        public UdpClient? Client;
        public Thread? ReceiveThread;
        /// <summary>
        /// Ticks of this attempt's last datagram; 0 until the first arrives.
        /// </summary>
        public long LastInboundTicks;
        /// <summary>
        /// Reconnect loop that created the attempt; 0 for user attempts.
        /// </summary>
        public int LoopId;
        /// <summary>
        /// Start of the stream_stats window in TickCount64 milliseconds; 0 means closed, as before
        /// the ack or after the end.
        /// </summary>
        public long StatsWindowStartMs;
        /// <summary>
        /// Cleared at end so the receive loop stops and late packets count as stale.
        /// </summary>
        public volatile bool Running;
        /// <summary>
        /// AttemptState stored as an int so it can be read without the lock through Volatile.Read.
        /// </summary>
        private int _state;
        public string? EndReason;
        public Timer? HandshakeTimeout;
        /// <summary>
        /// First and latest handshake seq this attempt sent; acks must echo a value between them,
        /// rejects the latest one.
        /// </summary>
        public int HandshakeSeqFloor;
        public int LastHandshakeSeq;
        /// <summary>
        /// Set under the lock by HandleHandshakeReject just before the attempt ends.
        /// </summary>
        public bool RejectedAsOccupied;
        // 0 = no verdict yet, otherwise the compatibility value + 1
        private int _peerCompatibilityValue;
        /// <summary>
        /// Set under the lock from each valid ack and read without it by the public getters.
        /// </summary>
        public volatile IReadOnlyList<string>? PeerFeatures;
        public volatile string? PeerAppVersion;
        public volatile string? PeerId;
        public volatile string? PeerSessionId;
        /// <summary>
        /// Peer protocol version, -1 when the ack had none.
        /// </summary>
        public int PeerProtocolVersionValue;
        /// <summary>
        /// Mode values and the 0/1 indication flag are ints for Volatile reads and writes.
        /// </summary>
        public int LastIndicatedPeerModeValue;
        public int HasPeerModeIndicationValue;

        /// <summary>
        /// Reassembly, sequence window and silence tracking are per attempt, so a new attempt
        /// starts with none of the old peer's state.
        /// </summary>
        public readonly ReassemblyBuffer Reassembly = new();
        public readonly FragmentSequenceWindow SeqWindow = new();
        public readonly VideoLiveness Liveness = new(AppConfig.Network.VideoSilenceThresholdSeconds, AppConfig.Network.StreamStopGraceSeconds);
        /// <summary>
        /// Per-stream window counters indexed by stream id 0–2, swapped to zero by EmitStreamStats.
        /// </summary>
        public readonly long[] StatFrames = new long[3];
        public readonly long[] StatDropped = new long[3];
        public readonly long[] StatDroppedQueue = new long[3];
        public readonly long[] StatDecoded = new long[3];
        public readonly long[] StatOutput = new long[3];
        public readonly long[] StatSuperseded = new long[3];
        public string RejectOccupiedBy = string.Empty;
        /// <summary>
        /// MinValue lets the first mismatch raise and the first version resend go out immediately.
        /// </summary>
        public DateTime LastModeMismatchRaised = DateTime.MinValue;
        public DateTime LastVersionHandshakeResend = DateTime.MinValue;

        public ConnectionAttempt(ulong epoch, string linkId, AttemptOrigin origin, string host, int port, ScopeSource scopeHint)
        {
            Epoch = epoch;
            LinkId = linkId;
            Origin = origin;
            Host = host;
            Port = port;
            ScopeHint = scopeHint;
            // Units the reassembly buffer drops count as dropped but not as queue drops.
            Reassembly.FrameDropped = streamId =>
            {
                if (streamId < StatDropped.Length)
                    Interlocked.Increment(ref StatDropped[streamId]);
            };
        }

        public AttemptState State => (AttemptState)Volatile.Read(ref _state);

        public void SetStateLocked(AttemptState state) => Volatile.Write(ref _state, (int)state);

        /// <summary>
        /// Pending and Acked are the live states; every other state is terminal and is never
        /// changed back to live.
        /// </summary>
        public bool IsLive => State is AttemptState.Pending or AttemptState.Acked;

        public bool IsTerminal => !IsLive;

        public VersionCompatibility? PeerCompatibility
        {
            get
            {
                // 0 means no verdict; otherwise the enum value is stored plus one, so a stored 1
                // reads back as the value 0.
                int value = Volatile.Read(ref _peerCompatibilityValue);
                return value == 0 ? null : (VersionCompatibility)(value - 1);
            }
        }

        public void SetPeerCompatibility(VersionCompatibility compatibility) =>
            Volatile.Write(ref _peerCompatibilityValue, (int)compatibility + 1);

        public bool IsVideoBlockedByVersion =>
            PeerCompatibility is VersionCompatibility.Mismatch or VersionCompatibility.Legacy;
    }

    /// <summary>
    /// Counters for one stream's stats interval, updated with Interlocked and swapped to zero by
    /// UpdateStats.
    /// </summary>
    private sealed class StreamCounters
    {
        public int Frames;
        public int Drops;
        public long Bytes;
    }

    /// <summary>
    /// Result of EndAttemptLocked carried out of the lock: whether this call ended the attempt,
    /// whether a degraded state must be reported cleared, the terminal state and reason, and the id
    /// of a reconnect loop it started, or 0.
    /// </summary>
    private readonly struct EndResult
    {
        public readonly bool Ended;
        public readonly bool DegradedCleared;
        public readonly AttemptState State;
        private readonly string? _reason;
        public readonly int StartedLoopId;

        /// <summary>
        /// A null reason reads as a dash.
        /// </summary>
        public string Reason => _reason ?? "-";

        public EndResult(bool ended, bool degradedCleared, AttemptState state, string? reason, int startedLoopId = 0)
        {
            Ended = ended;
            DegradedCleared = degradedCleared;
            State = state;
            _reason = reason;
            StartedLoopId = startedLoopId;
        }

        // Same result after the caller has already reported the degraded clear itself.
        public EndResult WithDegradedNotified() => new(Ended, false, State, Reason, StartedLoopId);
    }

    /// <summary>
    /// What was scheduled, announced through OnReconnectScheduled after the lock is released.
    /// </summary>
    private readonly record struct ReconnectSchedule(int Attempt, double DelaySeconds, ReconnectCause Cause);
}
