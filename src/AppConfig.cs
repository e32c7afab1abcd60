namespace StreamMixDisplay;

/// <summary>
/// Central configuration constants for the application.
/// All hardcoded values should be defined here for easy maintenance and documentation.
/// </summary>
public static class AppConfig
{
    /// <summary>
    /// Network and connection settings for SM5 communication.
    /// </summary>
    public static class Network
    {
        /// <summary>
        /// This is volatile because the Lazy factory may set it on one thread while another reads
        /// it.
        /// </summary>
        private static volatile bool _peerIdIsEphemeral;

        /// <summary>
        /// Stable per-installation identity for receiver_hello. Persisted in LocalApplicationData
        /// (survives restarts and updates); random fallback only if unwritable.
        /// </summary>
        public static string PeerId => _peerId.Value;

        /// <summary>True when the random fallback was used this launch.</summary>
        public static bool PeerIdIsEphemeral => _peerIdIsEphemeral;

        /// <summary>
        /// Lazy caches the value, so every caller in a process sees the same id even if the file
        /// later changes.
        /// </summary>
        private static readonly Lazy<string> _peerId = new(() =>
        {
            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "StreamMixDisplay");
                // The folder must exist before the write. Any failure here falls through to the
                // ephemeral id.
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "peer-id.txt");
                if (File.Exists(path))
                {
                    var existing = File.ReadAllText(path).Trim();
                    // An empty or whitespace-only file is treated as absent and a new id is
                    // written over it.
                    if (existing.Length > 0)
                        return existing;
                }
                var created = Guid.NewGuid().ToString().ToUpperInvariant();
                // The id is written to a temp file and then moved into place, so a crash mid-write
                // cannot leave a truncated peer-id.txt that would later be read as the id.
                var tempPath = path + ".tmp";
                File.WriteAllText(tempPath, created);
                File.Move(tempPath, path, true);
                return created;
            }
            catch (Exception)
            {
                // The flag is set before the value is returned, so callers can report that this id
                // will not survive a restart.
                _peerIdIsEphemeral = true;
                return Guid.NewGuid().ToString().ToUpperInvariant();
            }
        });

        /// <summary>Random UUID per process.</summary>
        public static readonly string SessionId = Guid.NewGuid().ToString().ToUpperInvariant();

        /// <summary>
        /// The degraded and lost thresholds below assume this interval. At 2 s, 2.5 s means one
        /// missed beat and 5 s means about two.
        /// </summary>
        public const double HeartbeatIntervalSeconds = 2.0;
        public const double HeartbeatCheckIntervalSeconds = 1.0;
        /// <summary>No heartbeat for this long → link considered DEGRADED (UI only, not a reconnect trigger).</summary>
        public const double LinkDegradedThresholdSeconds = 2.5;
        /// <summary>
        /// Must stay above LinkDegradedThresholdSeconds, so that degraded is always shown before
        /// lost.
        /// </summary>
        public const double LinkLostThresholdSeconds = 5.0;
        public const double MaxReconnectIntervalSeconds = 8.0;
        /// <summary>
        /// Occupied peers are retried at most once a minute, much less often than the 8 s cap for
        /// other causes.
        /// </summary>
        public const double MaxOccupiedReconnectIntervalSeconds = 60.0;
        public const double VideoSilenceThresholdSeconds = 3.0;
        /// <summary>Upper bound after which a closed stream epoch without stream_stop is forcibly restored.</summary>
        public const double StreamStopGraceSeconds = 1.0;
        /// <summary>Wall-clock time from handshake start to ACK before the session is treated as lost.</summary>
        public const double ConnectionTimeoutSeconds = 15.0;
        /// <summary>
        /// Shorter than ConnectionTimeoutSeconds, so reconnect attempts fail fast.
        /// </summary>
        public const double ReconnectHandshakeTimeoutSeconds = 5.0;
        /// <summary>Sender ack timeout for LOAD_VIDEO; no response treated as load unconfirmed.</summary>
        public const double LoadVideoAckTimeoutSeconds = 30.0;

        /// <summary>
        /// Maximum deck_state datagrams in flight to a sender.
        /// </summary>
        public const int MaxDeckStatesInFlight = 1;

        /// <summary>Display text limits per deck.</summary>
        public const int DeckStateTextMaxChars = 64;
        /// <summary>
        /// This is 3 bytes for each of the 64 chars, which allows 64 chars of up to 3 UTF-8 bytes
        /// each.
        /// </summary>
        public const int DeckStateTextMaxBytes = 192;

        /// <summary>
        /// Maximum UDP datagram size this build emits. Larger media NALs are fragmented instead.
        /// </summary>
        public const int MaxDatagramBytes = 1280;
        /// <summary>Budget for any complete HELLO/control JSON datagram.</summary>
        public const int MaxControlJsonBytes = 1280;
        /// <summary>Media NAL payload per fragment: 1280 − 13B fragment header − 2B short-packet prefix.</summary>
        public const int MaxFragmentPayloadBytes = 1265;
        /// <summary>
        /// Reassembly is bounded by sequence count and by total bytes. Past either limit, partial
        /// NALs cannot accumulate without bound.
        /// </summary>
        public const int MaxReassemblySequences = 32;
        public const int MaxReassemblyBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Incomplete fragments older than 3 s are dropped. The sweep runs every 1 s, so one can
        /// live up to about 4 s.
        /// </summary>
        public const double FragmentReassemblyTtlSeconds = 3.0;
        public const double FragmentSweepIntervalSeconds = 1.0;
    }

    /// <summary>
    /// Receiver HTTP API and remote-source workflow bounds.
    /// </summary>
    public static class ReceiverApi
    {
        /// <summary>Local video search, metadata, and BPM bounds.</summary>
        public const int LocalSearchMaxFiles = 5000;
        /// <summary>
        /// Only matching results are capped here. The scan itself is bounded by
        /// LocalSearchMaxFiles, LocalSearchMaxVisited and LocalSearchScanSeconds.
        /// </summary>
        public const int LocalSearchMaxResults = 50;
        public const double LocalBpmWaitSeconds = 2.0;
        public const int LocalMetadataConcurrency = 4;
        public const double LocalMetadataTimeoutSeconds = 5.0;
        /// <summary>Total metadata deadline.</summary>
        public const double LocalMetadataDeadlineSeconds = 20.0;
        public const double LocalBpmPollSeconds = 20.0;
        public const int LocalSearchMaxVisited = 200_000;
        public const double LocalSearchScanSeconds = 10.0;
        public const double LocalRequestDeadlineSeconds = 15.0;
        public const int LocalThumbnailMaxAgeDays = 30;
        public const int LocalThumbnailMaxCount = 2_000;
        public const int LocalThumbnailPurgeEvery = 200;
        public const double LocalBpmAnalysisTimeoutSeconds = 120.0;
        /// <summary>
        /// At most one timed-out analysis may keep running in the background.
        /// </summary>
        public const int LocalBpmMaxAbandoned = 1;
        public const int LocalProbeConcurrency = 2;
        public const int LocalMetadataGlobalConcurrency = 8;
        public const int LocalBpmRememberedIds = 64;
        public const int LocalBpmResultLimit = 2000;
        public const int LocalScanConcurrencyPerVolume = 1;
        public const int LocalScanGlobalConcurrency = 4;
        public const int LocalKnownFolders = 4;
        public const int LocalProbeGlobalConcurrency = 8;
        /// <summary>
        /// Matching against these extensions includes the leading dot.
        /// </summary>
        public static readonly string[] LocalVideoExtensions = [".mp4", ".m4v", ".mov"];
        /// <summary>
        /// Local ids carry this prefix, so they can be told apart from remote video ids.
        /// </summary>
        public const string LocalIdPrefix = "file-";

        /// <summary>iPad source settings keys and values.</summary>
        public const string IPadSearchSourceSettingKey = "ipadSearchSource";
        public const string IPadSearchFolderSettingKey = "ipadSearchFolder";
        public const string SendToIPadTabSettingKey = "sendToIPadTab";
        public const string IPadSearchSourceYoutube = "youtube";
        public const string IPadSearchSourceLocalFiles = "localFiles";
        /// <summary>
        /// This has the same string as IPadSearchSourceYoutube but is a different setting's value,
        /// so keep both.
        /// </summary>
        public const string SendToIPadTabYoutube = "youtube";
        public const string SendToIPadTabLocalFile = "localFile";

        /// <summary>Bounded operational limits for search/resolve.</summary>
        public const int MaxQueryLength = 200;
        /// <summary>
        /// This many recent searches are retained. ResolveRetention of 6 is two decks times
        /// ResolveRetentionPerDeck of 3.
        /// </summary>
        public const int SearchRetention = 3;
        public const int ResolveRetention = 6;
        public const int ResolveRetentionPerDeck = 3;
        public const double UiThumbnailTimeoutSeconds = 10.0;
        /// <summary>
        /// 2,097,152 bytes is 2 MiB per thumbnail.
        /// </summary>
        public const int UiThumbnailMaxBytes = 2_097_152;
    }

    /// <summary>
    /// Invidious configuration paths.
    /// </summary>
    public static class Invidious
    {
        public const string SettingsFileName = "invidious.json";
        public static readonly string[] DefaultHosts = ["invidious.niaris.net", "invidious-edge.niaris.net"];
    }

    /// <summary>
    /// Protocol and compatibility
    /// </summary>
    public static class Versioning
    {
        /// <summary>
        /// Bump this together with SupportedFeatures when wire behaviour changes.
        /// </summary>
        public const int ProtocolVersion = 3;

        /// <summary>
        /// Feature names are exchanged with the peer and must match its spelling exactly.
        /// </summary>
        public static readonly string[] SupportedFeatures =
        [
            "raw_mode",
            "load_video",
            "video_bpm",
            "session_takeover",
            "remote_source",
            "load_video_ack",
            "stream_stop"
        ];

        /// <summary>
        /// App version from the InformationalVersion (any "+metadata" suffix stripped).
        /// Falls back to the exe's Win32 file version, then Assembly.GetName().Version, then "unknown".
        /// </summary>
        public static string AppVersion
        {
            get
            {
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();

                    var info = System.Reflection.CustomAttributeExtensions
                        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(assembly)?
                        .InformationalVersion;
                    if (!string.IsNullOrWhiteSpace(info))
                    {
                        // The build metadata after '+' is dropped. Example: "1.2.3+abc" becomes
                        // "1.2.3".
                        var plus = info.IndexOf('+');
                        return plus >= 0 ? info.Substring(0, plus) : info;
                    }

                    // Also try the Win32 file version of the exe.
                    var location = assembly.Location;
                    // Location can be empty for a single-file published app, in which case this
                    // step is skipped.
                    if (!string.IsNullOrEmpty(location))
                    {
                        var fileVersion = System.Diagnostics.FileVersionInfo
                            .GetVersionInfo(location)
                            .FileVersion;
                        if (!string.IsNullOrWhiteSpace(fileVersion))
                        {
                            return fileVersion;
                        }
                    }

                    var version = assembly.GetName().Version;
                    if (version != null)
                    {
                        return version.ToString();
                    }
                }
                catch
                {
                    // Fall through to unknown; never throw from a diagnostics getter.
                }
                // This is reached when every source is missing or an exception occurred.
                return "unknown";
            }
        }
    }

    /// <summary>
    /// Invidious API timeouts.
    /// </summary>
    public static class Api
    {
        /// <summary>
        /// This is the same as SearchTimeoutSeconds, so one slow host can use a whole search
        /// budget.
        /// </summary>
        public const double InvidiousRequestTimeoutSeconds = 5.0;
        public const double InvidiousHealthCheckTimeoutSeconds = 3.0;
        /// <summary>How long a failed/unreachable Invidious host stays unchecked before the next probe.</summary>
        public const double InvidiousHealthCheckCooldownSeconds = 30.0;
        public const double SearchTimeoutSeconds = 5.0;
    }

    /// <summary>
    /// BPM Analysis settings.
    /// </summary>
    public static class BpmAnalysis
    {
        public const float PreferredMinBpm = 90.0f;
        public const float PreferredMaxBpm = 180.0f;
        /// <summary>
        /// Hop 512 at 44100 Hz is about 11.6 ms per frame, with 75% overlap for FFT 2048.
        /// </summary>
        public const int FftSize = 2048;
        public const int HopSize = 512;
        /// <summary>
        /// MinBpm and MaxBpm bound detection. The Preferred range of 90–180 is narrower and lies
        /// inside it.
        /// </summary>
        public const float MinBpm = 60.0f;
        public const float MaxBpm = 200.0f;
        /// <summary>
        /// Analysis reads at most 60 s of audio.
        /// </summary>
        public const double AnalysisDurationSeconds = 60.0;
        public const int AnalysisSampleRate = 44100;

        /// <summary>
        /// Ranged prefix of remote audio fetched through the relay for analysis.
        /// </summary>
        public const int RemoteAudioPrefixBytes = 2 * 1024 * 1024;

        /// <summary>
        /// Maximum size of a muxed container adopted as a whole file for audio analysis.
        /// </summary>
        public const long RemoteMuxedMaxBytes = 256L * 1024 * 1024;
    }

    /// <summary>
    /// Decoder behavior and policy.
    /// </summary>
    public static class Decode
    {
        /// <summary>
        /// Keep this false. Production decoding is meant to use no Media Foundation fallback.
        /// </summary>
        public static readonly bool AllowMediaFoundationFallback = false; // Must be false in production

        /// <summary>
        /// Initial delay before the first decoder re-attempt after an init or flush
        /// failure. Doubles per consecutive failure up to the cap.
        /// </summary>
        public const double DecoderRetryInitialSeconds = 1.0;
        /// <summary>
        /// Doubling from 1 s reaches the 30 s cap after five failures: 1, 2, 4, 8, 16, 30.
        /// </summary>
        public const double DecoderRetryMaxSeconds = 30.0;

        /// <summary>
        /// GPU-surface texture pool size: frames in flight between decode and Spout.
        /// </summary>
        public const int TexturePoolSize = 4;
    }

    /// <summary>
    /// GPU-loss recovery policy.
    /// </summary>
    public static class Gpu
    {
        public const double RecoveryRetryInitialSeconds = 1.0;
        public const double RecoveryRetryMaxSeconds = 30.0;

        /// <summary>
        /// Retry cap for GPU-loss recovery attempts.
        /// </summary>
        public const int RecoveryMaxAttempts = 8;
    }

    /// <summary>
    /// Diagnostic log storage: bounded disk buffer (size management, not age management).
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// Bump this when the set of log event names changes.
        /// </summary>
        public const int VocabVersion = 4;
        public const double FlushIntervalSeconds = 30.0;
        public const double ErrorFlushDebounceSeconds = 5.0;
        public const double ErrorFlushDelaySeconds = 1.0;
        /// <summary>
        /// Five launches of at most 10 MiB each equal the 50 MiB total cap.
        /// </summary>
        public const int PerLaunchCapBytes = 10 * 1024 * 1024;
        public const int TotalCapBytes = 50 * 1024 * 1024;
        public const int KeepLaunches = 5;
        public const int PendingFlushThresholdBytes = 256 * 1024;
        public const int ExportRecentLaunches = 3;
    }

    /// <summary>
    /// Spout configuration.
    /// </summary>
    public static class Spout
    {
        /// <summary>
        /// Other apps find this feed by this name. Changing it breaks their saved bindings.
        /// </summary>
        public const string DefaultSenderName = "StreamMix Display";
    }

    /// <summary>
    /// OSC-SET validation ranges.
    /// </summary>
    public static class Osc
    {
        /// <summary>
        /// The bounds are inclusive limits for OSC-SET values, and values outside them are
        /// rejected.
        /// </summary>
        public const float BpmMin = 0f;
        public const float BpmMax = 1000f;
        public const float PitchMultiplierMin = 0f;
        public const float PitchMultiplierMax = 4f;
        public const float DurationMin = 0f;
        /// <summary>
        /// 86400 s is one day.
        /// </summary>
        public const float DurationMax = 86400f; // 24h
        public const int RatingMin = 0;
        public const int RatingMax = 5;
    }

    /// <summary>
    /// Output worker settings.
    /// </summary>
    public static class Output
    {
        public const double WorkerStopTimeoutSeconds = 2.0;
        /// <summary>
        /// A stall is flagged after 3 s without output.
        /// </summary>
        public const double StallThresholdSeconds = 3.0;
    }

    /// <summary>
    /// Relay: per-video localhost byte proxy (receiver side of remote source)
    /// </summary>
    public static class Relay
    {
        /// <summary>
        /// Above 32 connections the relay reports Busy.
        /// </summary>
        public const int MaxConnections = 32;
        public const double HeaderReceiveTimeoutSeconds = 10.0;
        public const double SendIdleTimeoutSeconds = 15.0;
        public const double ListenerRestartDelaySeconds = 1.0;
        public const double SourceEndpointRefreshIntervalSeconds = 10.0;

        /// <summary>Bytes fetched to locate the sidx index.</summary>
        public const int SidxFetchBytes = 64 * 1024;
        /// <summary>
        /// This caps the references parsed from one sidx, so a hostile count cannot drive
        /// allocation.
        /// </summary>
        public const int SidxMaxReferenceCount = 8192;

        /// <summary>Loopback /video request deadline.</summary>
        public const double LoopbackRequestTimeoutSeconds = 90.0;

        /// <summary>Local file request I/O limits.</summary>
        public const int LocalFileIoMaxInFlight = 16;
        public const int LocalFileIoMaxPerVolume = 8;

        public const int MaxHeaderBytes = 64 * 1024;
        public const int SendChunkBytes = 256 * 1024;
        public const double StatsIntervalSeconds = 10.0;

        /// <summary>Byte-range page size.</summary>
        public const long ChunkSize = 2 * 1024 * 1024;
        public const long MemoryCacheBytes = 32 * 1024 * 1024; // serve-path LRU (≈ a few chunks)
        public const double UpstreamRequestTimeoutSeconds = 15.0;     // per-byte stall
        /// <summary>
        /// The 15 s limit restarts on progress. The 30 s limit bounds the whole resource
        /// regardless.
        /// </summary>
        public const double UpstreamResourceTimeoutSeconds = 30.0;    // per full-resource wall clock
        public const int MaxConcurrentUpstream = 6;
        public const int MaxPendingChunks = 24;

        /// <summary>Stream resolve timeout.</summary>
        public const double ResolveTimeoutSeconds = 5.0;

        /// <summary>Upstream connect timeout.</summary>
        public const double UpstreamConnectTimeoutSeconds = 10.0;

        /// <summary>Per-attempt upstream connect deadline.</summary>
        public const double UpstreamConnectAttemptSeconds = 3.0;

        /// <summary>Redirect cap for upstream requests.</summary>
        public const int MaxUpstreamRedirects = 16;

        /// <summary>Client-side pooled-connection lifetime.</summary>
        public const double UpstreamPooledConnectionLifetimeSeconds = 120.0;

        /// <summary>Cache settings.</summary>
        public const int CacheDefaultLimitGB = 20;
        public const int CacheLimitMinGB = 5;
        public const int CacheLimitMaxGB = 100;
        /// <summary>
        /// 10,000,000,000 bytes is about 9.3 GiB of free space that caching must leave on the disk.
        /// </summary>
        public const long CacheMinFreeBytes = 10_000_000_000; // minimum free disk space kept
        /// <summary>
        /// Prefetch is throttled to about 1 MiB/s and waits 0.5 s while foreground fills run.
        /// </summary>
        public const double PrefetchBytesPerSecond = 1_048_576; // ~1 MB/s background budget
        public const double PrefetchIdleWaitSeconds = 0.5;      // defer while foreground fills happen
        /// <summary>Consecutive upstream failures that abandon a prefetch target for the session.</summary>
        public const int PrefetchMaxFailures = 3;
        /// <summary>
        /// When more than 8 writes are queued, new chunks are served without being cached.
        /// </summary>
        public const int MaxPendingCacheWrites = 8;  // serve path drops new writes beyond this

        /// <summary>Local cache directory name.</summary>
        public const string CacheDirectoryName = "RelayCache";

        public const string CacheEnabledSettingKey = "relayCacheEnabled";
        /// <summary>
        /// The stored value is in GB and is expected within CacheLimitMinGB..CacheLimitMaxGB
        /// (5..100).
        /// </summary>
        public const string CacheLimitSettingKey = "relayCacheLimitGB";
    }
}
