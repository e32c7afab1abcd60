using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using StreamMixDisplay.Decode;
using StreamMixDisplay.Interfaces;
using StreamMixDisplay.Models;
using StreamMixDisplay.Network;
using StreamMixDisplay.Services;
using StreamMixDisplay.Services.RemoteSource;
using StreamMixDisplay.Spout;
using StreamMixDisplay.Utilities;
using StreamMixDisplay.ViewModels;
using StreamMixDisplay.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.System.Display;

namespace StreamMixDisplay;

public partial class App : Application
{
    // ── GPU デバイス消失からの復旧 ──

    private int _gpuPhase;
    /// <summary>
    /// Device generation that the running recovery was started for. BeginGpuRecovery compares
    /// against it before putting the phase back to Healthy, so a late call for an older loss cannot
    /// undo a newer recovery.
    /// </summary>
    private long _gpuLostGeneration;
    /// <summary>
    /// Count of rebuild attempts in the current run of losses. It is carried over into a new loss
    /// that happens within GpuRecoveryForgetSeconds of the last success, so a device that keeps
    /// failing soon after each rebuild reaches GpuRecoveryMaxAttempts and recovery is given up.
    /// </summary>
    private int _gpuRecoveryAttempts;
    /// <summary>
    /// TickCount64 at the moment the loss was accepted; the recovered log reports the time from
    /// here to completion as dur_ms.
    /// </summary>
    private long _gpuRecoveryStartedAtMs;
    /// <summary>
    /// TickCount64 of the last successful install. A value of 0 means recovery has never succeeded,
    /// and ReportGpuDeviceSuspect then always starts counting attempts from zero.
    /// </summary>
    private long _gpuLastRecoveredAtMs;
    /// <summary>
    /// One-shot timer for a delayed rebuild. _gpuRecoveryTimerGen is advanced on each schedule and
    /// at shutdown, so a callback from an older timer finds a different generation and returns.
    /// </summary>
    private Timer? _gpuRecoveryTimer;
    private int _gpuRecoveryTimerGen;
    /// <summary>
    /// Frames rejected by PassesOutputGuards while output is suspended or carries an old device
    /// generation. The count is reset when a loss is accepted and reported as dropped= when
    /// recovery completes.
    /// </summary>
    private long _gpuDroppedFrames;
    /// <summary>
    /// Adapter index read from settings at launch and reused for every replacement device, so a
    /// change to the GPU setting does not move recovery to another adapter.
    /// </summary>
    private int _gpuAdapterIndex;
    /// <summary>
    /// Minimum gap per stream between GPU checks triggered by Spout send failures, so a stream
    /// failing on every frame runs at most about four checks a second.
    /// </summary>
    private const long SpoutGpuCheckMinIntervalMs = 250L;
    /// <summary>
    /// Count of recovery runs touching the GPU. Shutdown waits for it to reach zero before
    /// releasing the device.
    /// </summary>
    private int _gpuRecoveryBusy;
    private readonly object _gpuLock = new object();
    /// <summary>
    /// Last Spout-triggered check time for stream ids 0 to 2, updated by compare-exchange in
    /// ShouldCheckGpuAfterSpoutFailure.
    /// </summary>
    private readonly long[] _lastSpoutGpuCheckMs = new long[3];

    /// <summary>
    /// Both backoffs double from one second up to a 30 second cap: a GPU retry after attempt 1
    /// waits 1s, after 3 waits 4s, after 6 would be 32s and is cut to 30s.
    /// </summary>
    private const int GpuRecoveryMaxAttempts = 8;
    private const long GpuRecoveryForgetSeconds = 30;
    private const double GpuRecoveryInitialDelaySeconds = 1d;
    private const double GpuRecoveryMaxDelaySeconds = 30d;
    private const double DecoderRetryInitialDelaySeconds = 1d;
    private const double DecoderRetryMaxDelaySeconds = 30d;

    // DXGI_ERROR_DEVICE_REMOVED / DXGI_ERROR_DEVICE_RESET
    private const int HrDeviceRemoved = unchecked((int)0x887A0005);
    private const int HrDeviceReset = unchecked((int)0x887A0007);

    /// <summary>
    /// Sequence numbers for output health updates. Each computed result gets the next number and
    /// the UI thread applies a result only if its number is higher than the last applied, so
    /// results enqueued out of order cannot overwrite a newer state.
    /// </summary>
    private long _outputHealthSeq;
    private long _outputHealthApplied;
    /// <summary>
    /// Decoder creation retry timer, created once and re-armed with Change. _decoderRetryScheduled
    /// prevents double arming and _decoderRetryFailures sets the next delay.
    /// </summary>
    private Timer? _decoderRetryTimer;
    private bool _decoderRetryScheduled;
    private int _decoderRetryFailures;
    /// <summary>
    /// Set under _pipelineLock at shutdown. Background recovery, retry and rebuild paths check it
    /// so that nothing new is built after teardown has begun.
    /// </summary>
    private bool _shuttingDown;
    private MdnsDiscovery? _mdnsDiscovery;
    private UdpReceiver? _udpReceiver;
    private MainWindow? _mainWindow;
    /// <summary>
    /// Cached IsAttemptLive delegate, passed to SpoutSender.SendFrame on every frame without
    /// creating a new delegate each time.
    /// </summary>
    private Func<ulong, bool>? _isAttemptLive;
    /// <summary>
    /// Current StreamMode stored as an int so that frame threads can read it with Volatile.Read
    /// without taking _pipelineLock.
    /// </summary>
    private int _streamModeValue;
    /// <summary>
    /// Caps on the lists of decoders and output workers that could not be stopped. Past the decoder
    /// cap further decoders are only counted in _orphanedDecodersDropped, and a non-zero count
    /// makes later device installs report an unclean state.
    /// </summary>
    private const int MaxOrphanedDecoders = 8;
    private int _orphanedDecodersDropped;
    private const int MaxAbandonedOutputs = 8;
    private OscServerService? _oscServer;
    private OscViewModel? _oscViewModel;
    private SettingsViewModel? _settingsViewModel;
    private string? _currentHost;
    private DiscoveredSender? _lastConnectedSender;
    /// <summary>
    /// True when the remembered sender name came from discovery or from the peer's handshake; a
    /// handshake device name then no longer replaces it.
    /// </summary>
    private bool _lastSenderNameFromDiscovery;
    private DisplayRequest? _displayRequest;
    private bool _sleepPrevented;
    private const int DiscoveryTimeoutSeconds = 30;
    private Timer? _discoveryTimeoutTimer;
    /// <summary>
    /// Incremented to cancel a pending "not found" notice; a timeout callback compares its captured
    /// value and does nothing if it changed.
    /// </summary>
    private int _discoveryGeneration;
    /// <summary>
    /// Named mutex held for the lifetime of the process to keep a second instance from running;
    /// released in Shutdown.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    private DispatcherQueueTimer? _statsPollTimer;
    private LocalVideoBroadcaster? _localVideo;
    private InvidiousInstanceManager? _invidious;
    private InvidiousVideoSource? _remoteSource;
    private Task? _firewallGuideTask;
    private const double StatsPollIntervalSeconds = 1d;
    private int _configSnapshotRev;
    /// <summary>
    /// Set when the user disconnects or cancels so auto-discovery stops browsing until the user
    /// searches again; reconnect browsing still ignores it.
    /// </summary>
    private bool _browseSuspendedByUser;
    /// <summary>
    /// Number of consecutive frame processing failures on one stream that triggers a decoder
    /// rebuild.
    /// </summary>
    private const int FrameErrorStreakBeforeRecreate = 30;
    /// <summary>
    /// One prebuilt delegate per stream id so that PublishOutputStats, which runs for every output
    /// frame, enqueues a cached delegate instead of allocating a closure.
    /// </summary>
    private readonly Action[] _applyOutputStats;
    /// <summary>
    /// Volatile because it is set on the receiver's thread in OnPeerModeMismatch and cleared on the
    /// UI thread when the dialog workflow ends.
    /// </summary>
    private volatile bool _modeDialogShowing;
    private ContentDialog? _modeDialog;
    private ulong _modeDialogEpoch;
    /// <summary>
    /// Set just before CloseSessionDialogs hides the mode dialog, so that closing it in code is not
    /// treated as the user declining.
    /// </summary>
    private bool _modeDialogForcedClose;
    /// <summary>
    /// UTC ticks and mode of the last explicit decline; automatic repeats of the same mode request
    /// within ModeDeclineSuppressSeconds are ignored.
    /// </summary>
    private long _lastDeclinedAtTicks;
    private const double ModeDeclineSuppressSeconds = 5d;
    private bool _mismatchDialogShowing;
    private bool _legacyDialogShowing;
    /// <summary>
    /// Epochs for which the user already dismissed a version dialog, and the epochs the open
    /// dialogs belong to, so each attempt shows a warning at most once and closing an attempt
    /// closes only its own dialogs.
    /// </summary>
    private ulong _versionMismatchNotifiedEpoch;
    private ulong _legacyNotifiedEpoch;
    private ulong _versionDialogEpoch;
    private ulong _legacyDialogEpoch;
    private ContentDialog? _versionMismatchDialog;
    private ContentDialog? _legacyDialog;
    /// <summary>
    /// Last Spout error text and its time, used to show the same error dialog at most once every 10
    /// seconds.
    /// </summary>
    private string? _lastSpoutErrorMessage;
    /// <summary>
    /// Holds a Spout error raised before the main window existed; OnLaunched moves it into the view
    /// model once the window is created.
    /// </summary>
    private string? _pendingSpoutError;

    /// <summary>
    /// Replaced as a whole rather than edited after it is published, so OutputFrame and
    /// OnSettingsApplied can read it without _pipelineLock and always see a complete map.
    /// </summary>
    private volatile Dictionary<byte, SpoutSender> _spoutSenders = new Dictionary<byte, SpoutSender>();
    private readonly Dictionary<byte, StreamPipeline> _pipelines = new Dictionary<byte, StreamPipeline>();
    private readonly object _pipelineLock = new object();
    /// <summary>
    /// Decoders that could not be disposed because their decode worker did not stop in time, kept
    /// with that worker's task and disposed once the task has completed.
    /// </summary>
    private readonly List<(IVideoDecoder Decoder, Task? WorkerTask)> _orphanedDecoders = new List<(IVideoDecoder Decoder, Task? WorkerTask)>();
    /// <summary>
    /// Output workers that did not stop within OutputWorkerStopTimeout. They are dropped from the
    /// list once their Completion task finishes, and Shutdown waits on the rest before releasing
    /// the device.
    /// </summary>
    private readonly List<FrameOutputWorker> _abandonedOutputs = new List<FrameOutputWorker>();
    private readonly object _firewallGuideLock = new object();
    /// <summary>
    /// Epoch of the frame last presented on each stream, 0 when the stream shows a placeholder.
    /// ClearStaleDisplayedFrame compares these with the live epoch.
    /// </summary>
    private readonly long[] _displayedEpochByStream = new long[3];
    /// <summary>
    /// Last output size per stream packed as width in the high 32 bits and height in the low 32
    /// bits, so one volatile long carries both values.
    /// </summary>
    private readonly long[] _outputResolution = new long[3];
    /// <summary>
    /// Per-stream flag set while an ApplyOutputStats call is queued on the UI thread, so frames
    /// arriving in between do not queue more.
    /// </summary>
    private readonly int[] _outputStatsScheduled = new int[3];
    /// <summary>
    /// UI-thread cache of the last packed size and its text, so the size string is only rebuilt
    /// when the resolution changes.
    /// </summary>
    private readonly long[] _appliedResolution = new long[3];
    private readonly string[] _appliedResolutionText = new string[] { "–", "–", "–" };
    /// <summary>
    /// Tail of the dialog queue, read and replaced only on the UI thread by RunDialogWorkflowOnUi.
    /// </summary>
    private Task _dialogChain = Task.CompletedTask;
    /// <summary>
    /// -1 means no mode has been declined yet, which never equals a StreamMode value.
    /// </summary>
    private int _lastDeclinedModeValue = -1;
    private DateTime _lastSpoutErrorAt = DateTime.MinValue;

    /// <summary>
    /// OutputWorkerStopTimeout bounds each wait for an output worker to stop; OutputStallThreshold
    /// is the time without progress after which a worker reports itself stalled.
    /// </summary>
    private static readonly TimeSpan OutputWorkerStopTimeout = TimeSpan.FromSeconds(2d);
    private static readonly TimeSpan OutputStallThreshold = TimeSpan.FromSeconds(3d);

    public App()
    {
        // Subscribing to the XAML, AppDomain and unobserved-task events in the constructor means
        // failures during OnLaunched are logged as well.
        InitializeComponent();
        UnhandledException += OnUnhandledException;
        // Stream ids 0, 1 and 2 index this array directly, matching the other per-stream arrays.
        _applyOutputStats = new Action[]
        {
            () => ApplyOutputStats(0),
            () => ApplyOutputStats(1),
            () => ApplyOutputStats(2),
        };
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    /// <summary>ログに出す loss 検知元の表記。</summary>
    private static string ToLogValue(GpuLossSource source) => source switch
    {
        GpuLossSource.Present => "present",
        GpuLossSource.Spout   => "spout",
        _                     => "poll",
    };

    /// <summary>
    /// True in Recovering, RetryWait and GaveUp, so after giving up outputs stay suspended until
    /// restart.
    /// </summary>
    private bool IsGpuOutputSuspended => Volatile.Read(ref _gpuPhase) != (int)GpuRecoveryPhase.Healthy;

    /// <summary>
    /// Spout 送信失敗を受けて GPU の確認をしてよいか（per-stream スロットル）。
    /// 失敗の連発による確認バーストを防ぐ。
    /// </summary>
    private bool ShouldCheckGpuAfterSpoutFailure(byte streamId)
    {
        // Ids outside the per-stream table are never throttled.
        if (streamId >= _lastSpoutGpuCheckMs.Length) return true;
        long now = Environment.TickCount64;
        long prev = Volatile.Read(ref _lastSpoutGpuCheckMs[streamId]);
        if (now - prev < SpoutGpuCheckMinIntervalMs) return false;
        // The compare-exchange lets only one of several failing threads win a slot. Example: last
        // check at 800 ms, failure at 1000 ms gives 200 < 250 and is skipped; a failure at 1100 ms
        // stores 1100 and checks.
        return Interlocked.CompareExchange(ref _lastSpoutGpuCheckMs[streamId], now, prev) == prev;
    }

    /// <summary>
    /// 低頻度の GPU ヘルス確認（1 秒ごと）。各プレビューの Present 失敗報告を拾い、
    /// 無ければ現世代のデバイスについて device removed を確認する。
    /// </summary>
    private void PollGpuDevice()
    {
        try
        {
            // No check runs before the device exists or while a recovery is already in progress.
            if (!D3D11DeviceManager.IsInitialized || IsGpuOutputSuspended) return;

            var mainWindow = _mainWindow;
            if (mainWindow is not null)
            {
                // The first panel that reports a lost device wins and the poll stops there,
                // because one accepted loss is enough to start recovery.
                foreach (var (panel, streamId) in new (PreviewPanel Panel, byte StreamId)[]
                {
                    (mainWindow.Preview, 0),
                    (mainWindow.PreviewA, 1),
                    (mainWindow.PreviewB, 2),
                })
                {
                    if (panel.TryGetGpuDeviceLost(out long g, out int hr))
                    {
                        ReportGpuDeviceSuspect(GpuLossSource.Present, g, streamId, hr);
                        return;
                    }
                }
            }
            // With no panel report, probe the current generation; ReportGpuDeviceSuspect returns
            // unless CheckDeviceRemoved returns a non-zero HRESULT.
            ReportGpuDeviceSuspect(GpuLossSource.Poll, D3D11DeviceManager.Generation);
        }
        catch (Exception ex)
        {
            Log.App.Error($"crash_unhandled source=gpu_device_poll {LogErrorFields.Fields(ex)}");
        }
    }

    /// <summary>GPU デバイス消失の疑いを受けて、device removed を確認し復旧状態へ遷移する。</summary>
    private void ReportGpuDeviceSuspect(GpuLossSource source,
        long deviceGeneration, byte? streamId = null, int observedHr = 0)
    {
        try
        {
            // Generation 0 means no device has been installed.
            if (deviceGeneration == 0 || IsGpuOutputSuspended
                || Volatile.Read(ref _shuttingDown)) return;
            int removedHr = D3D11DeviceManager.CheckDeviceRemoved(out long checkGen);
            // The device was replaced after the report was raised, so the report refers to a
            // generation that is already gone.
            if (checkGen != deviceGeneration) return;  // 置き換え済みの世代
            // 消失の確定は device removed か、報告された HRESULT が removed/reset のときのみ
            if (removedHr == 0
                && observedHr != HrDeviceRemoved
                && observedHr != HrDeviceReset)
            {
                return;
            }

            // Taken before the lock so the same timestamp is used for the forget-window test and
            // for _gpuRecoveryStartedAtMs.
            long now = Environment.TickCount64;
            int carried;
            lock (_gpuLock)
            {
                // 復旧中・猶予中の再検知では復旧を並行させない
                if ((GpuRecoveryPhase)_gpuPhase != GpuRecoveryPhase.Healthy) return;
                // Rechecked under the lock because an install can finish between the unlocked
                // check and taking _gpuLock.
                if (D3D11DeviceManager.Generation != deviceGeneration) return;

                // 連続失敗回数の持ち越し。成功から一定時間経っていれば回数を忘れる
                if (_gpuLastRecoveredAtMs == 0
                    || now - _gpuLastRecoveredAtMs > GpuRecoveryForgetSeconds * 1000)
                {
                    // Example: recovered at 10,000 ms and lost again at 25,000 ms gives 15 s,
                    // which is within 30 s, so the count is kept and carried is 1; lost at 50,000
                    // ms instead gives 40 s and the count restarts at 0.
                    _gpuRecoveryAttempts = 0;
                }
                carried = _gpuRecoveryAttempts;

                _gpuLostGeneration = deviceGeneration;
                _gpuRecoveryStartedAtMs = now;
                Interlocked.Exchange(ref _gpuDroppedFrames, 0);
                // Publishing the phase here makes IsGpuOutputSuspended true, so frame guards start
                // dropping frames before any output is detached.
                Volatile.Write(ref _gpuPhase, (int)GpuRecoveryPhase.Recovering);
            }
            // Prefer the device's own removed reason and fall back to the HRESULT the reporter
            // saw.
            int hr = removedHr != 0 ? removedHr : observedHr;
            Log.Video.Fault($"gpu_device_removed source={ToLogValue(source)}"
                + (streamId is byte sid ? $" stream={sid}" : string.Empty)
                + $" removed_hr=0x{hr:X8} device_gen={deviceGeneration}"
                + (carried > 0 ? $" attempt_carried={carried}" : string.Empty));
            // 復旧はスレッドプールで行う（終了処理は _gpuRecoveryBusy が 0 になるまで待つ）
            Interlocked.Increment(ref _gpuRecoveryBusy);
            // Recovery waits for workers to stop and creates a device, so it runs off the calling
            // thread, which may be a frame or UI thread.
            Task.Run(() => BeginGpuRecoveryGuarded(deviceGeneration, carried));
        }
        catch (Exception ex)
        {
            Log.App.Error($"crash_unhandled source=gpu_device_check {LogErrorFields.Fields(ex)}");
        }
    }

    /// <summary>
    /// 消失発覚直後の復旧開始。出力を畳んでから、新規消失（carried == 0）は即時に作り直し、
    /// 再消失では待ってから作り直し、上限回数に達していれば復旧を断念する
    /// （<see cref="GiveUpGpuRecovery"/>）。
    /// </summary>
    private void BeginGpuRecovery(long lostGen, int carried)
    {
        double delaySeconds;
        try
        {
            // 状態遷移を UI に反映
            PublishOutputHealth();

            // A false result means the generation was already replaced, so there is nothing to
            // detach for this loss.
            if (!DetachOutputsForGpuLoss(lostGen))
            {
                // 出力を畳めない（置き換え済みの世代）。健常状態へ戻し、出力が無ければ組み直す
                lock (_pipelineLock)
                {
                    lock (_gpuLock)
                    {
                        if ((GpuRecoveryPhase)_gpuPhase == GpuRecoveryPhase.Recovering
                            && _gpuLostGeneration == lostGen)
                        {
                            Volatile.Write(ref _gpuPhase, (int)GpuRecoveryPhase.Healthy);
                        }
                    }
                    // Outputs are rebuilt only if none exist; a replacement installed by another
                    // path normally built its own.
                    if (!IsGpuOutputSuspended && _pipelines.Count == 0 && !_shuttingDown)
                    {
                        BuildOutputsLocked(CurrentPipelineMode);
                        StartWorkersLocked();
                    }
                }
                PublishOutputHealth();
                return;
            }

            // プレビューは消失したデバイスから切り離し、プレースホルダへ
            _ = EnqueueOnUi(() =>
            {
                MainWindow? mw = _mainWindow;
                if (mw is null) return;
                mw.Preview.DetachForDeviceLoss(lostGen);
                mw.PreviewA.DetachForDeviceLoss(lostGen);
                mw.PreviewB.DetachForDeviceLoss(lostGen);
                mw.ViewModel.ResetVideoStats();
                // hideSameEpoch: true puts placeholders in place even for the current epoch, because the
                // frames on screen belong to the lost device.
                mw.ShowPreviewPlaceholders(_udpReceiver?.CurrentEpoch ?? 0, hideSameEpoch: true);
            });
        }
        catch (Exception ex)
        {
            Log.App.Error($"crash_unhandled source=gpu_recovery_detach {LogErrorFields.Fields(ex)}");
        }

        // A fresh loss rebuilds right away on this thread; RunGpuRecovery schedules retries or
        // gives up on its own failures.
        if (carried <= 0)
        {
            // 即時試行: 失敗は RunGpuRecovery 内で再スケジュール/断念される
            RunGpuRecovery();
            return;
        }
        // A loss arriving with the attempt count already at the cap gives up without trying again.
        if (carried >= GpuRecoveryMaxAttempts)
        {
            GiveUpGpuRecovery(carried, lostGen, null, "repeated_loss");
            return;
        }

        // 再消失: 待ってから作り直す
        delaySeconds = GpuRecoveryRetryDelaySeconds(carried);
        lock (_gpuLock)
        {
            // Shutdown or a concurrent phase change between detaching and scheduling cancels the
            // retry.
            if ((GpuRecoveryPhase)_gpuPhase != GpuRecoveryPhase.Recovering || _shuttingDown) return;
            ScheduleGpuRecoveryRetryLocked(delaySeconds);
        }
        Log.Video.Notice($"gpu_device_recovery_retry attempt={carried + 1}/{GpuRecoveryMaxAttempts} "
            + $"delay_s={delaySeconds:0.###} cause=repeated_loss");
        PublishOutputHealth();
    }

    /// <summary>
    /// Max(0, n - 1) makes 0 and 1 failed attempts both wait 1 s; 2 waits 2 s, 5 waits 16 s and 6
    /// or more wait the 30 s cap.
    /// </summary>
    private static double GpuRecoveryRetryDelaySeconds(int failedAttempts)
        => Math.Min(GpuRecoveryInitialDelaySeconds
            * Math.Pow(2, Math.Max(0, failedAttempts - 1)), GpuRecoveryMaxDelaySeconds);

    /// <summary>
    /// 作り直しの再試行をタイマーに積む。呼び出しは <see cref="_gpuLock"/> 取得中。
    /// タイマー世代を進め、古いタイマーからの実行は無視される。
    /// </summary>
    private void ScheduleGpuRecoveryRetryLocked(double delaySeconds)
    {
        // RetryWait is also what makes a later timer-driven RunGpuRecovery eligible to run.
        Volatile.Write(ref _gpuPhase, (int)GpuRecoveryPhase.RetryWait);
        // The captured generation lets a late callback from an earlier timer recognise itself as
        // stale.
        int gen = ++_gpuRecoveryTimerGen;
        _gpuRecoveryTimer?.Dispose();
        _gpuRecoveryTimer = new Timer(_ => RunGpuRecoveryGuarded(gen), null,
            TimeSpan.FromSeconds(delaySeconds), Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// 消失からの復旧を断念する。状態は <see cref="GpuRecoveryPhase.GaveUp"/> となり、
    /// 以後 GPU への出力は再開しない。
    /// </summary>
    private void GiveUpGpuRecovery(int attempt, long lostGen,
        Exception? failure = null, string? cause = null)
    {
        lock (_gpuLock)
        {
            // Written under _gpuLock like every other phase change, so a concurrent RunGpuRecovery
            // cannot move the phase back afterwards.
            Volatile.Write(ref _gpuPhase, (int)GpuRecoveryPhase.GaveUp);
        }

        Log.Video.Fault($"gpu_device_fail reason=recovery_giveup attempt={attempt}/{GpuRecoveryMaxAttempts} "
            + $"device_gen={lostGen}"
            + (cause != null ? " cause=" + cause : string.Empty)
            + (failure != null ? " " + LogErrorFields.Fields(failure) : string.Empty));
        PublishOutputHealth();
    }

    /// <summary>
    /// デバイスを作り直し、出力を組み直す。timerGen が現在のタイマー世代と
    /// 異なる場合や復旧中でない場合は何もしない。失敗時は再試行を予約するか断念する。
    /// </summary>
    private void RunGpuRecovery(int? timerGen = null)
    {
        int attempt;
        long lostGen;
        lock (_gpuLock)
        {
            // A callback from a superseded timer does nothing.
            if (timerGen is int gen && gen != _gpuRecoveryTimerGen) return;
            var phase = (GpuRecoveryPhase)_gpuPhase;
            if (phase != GpuRecoveryPhase.Recovering && phase != GpuRecoveryPhase.RetryWait) return;
            // A timer-driven run only proceeds from RetryWait; in Recovering another run already
            // owns the attempt.
            if (phase == GpuRecoveryPhase.Recovering && timerGen != null) return;

            Volatile.Write(ref _gpuPhase, (int)GpuRecoveryPhase.Recovering);
            // The attempt is counted under the lock before any work, so the UI text and give-up
            // check see it even if creation throws.
            attempt = ++_gpuRecoveryAttempts;
            lostGen = _gpuLostGeneration;
        }

        long newGen = 0;
        Exception? failure = null;
        D3D11DeviceManager.DeviceCandidate? candidate = null;
        try
        {
            Log.Video.Notice($"gpu_device_recovery_start attempt={attempt}/{GpuRecoveryMaxAttempts} "
                + $"device_gen={lostGen}");
            // The replacement is created before _pipelineLock is taken, so frame and UI work is
            // not blocked while the device is made; only the install and rebuild happen under the
            // lock.
            candidate = D3D11DeviceManager.CreateReplacement(_gpuAdapterIndex);
            lock (_pipelineLock)
            {
                // 終了処理が割り込んでいれば新しいデバイスは導入しない（finally で破棄）
                if (_shuttingDown)
                {
                    // Returns with newGen still 0 and no failure, which the code after the try
                    // reads as an interrupted run; finally disposes the unused candidate.
                    return;
                }
                // 旧デバイスの残骸が残っていないかを導入時に伝える
                ReclaimAbandonedOutputsLocked();
                // The install is reported clean only when no orphaned decoder, dropped orphan,
                // leaked Spout handle or stuck output from the old device remains.
                bool clean = _orphanedDecoders.Count == 0
                    && _orphanedDecodersDropped == 0
                    && SpoutSender.LeakedHandleCount == 0
                    && _abandonedOutputs.Count == 0;
                newGen = D3D11DeviceManager.Install(candidate, clean);
                candidate = null;  // 所有権移転済み
                lock (_gpuLock)
                {
                    // Recording the success time starts the window in which a new loss carries the
                    // attempt count forward.
                    _gpuLastRecoveredAtMs = Environment.TickCount64;
                    Volatile.Write(ref _gpuPhase, (int)GpuRecoveryPhase.Healthy);
                }
                // Outputs are rebuilt for the current mode, including a mode change that
                // ConfigureVideoPipelines deferred during recovery.
                BuildOutputsLocked(CurrentPipelineMode);
                StartWorkersLocked();
            }
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        finally
        {
            candidate?.Dispose();
        }

        // A non-zero generation means the new device is installed and the phase is Healthy, even
        // if the rebuild that followed threw, so this still counts as recovered.
        if (newGen != 0)
        {
            if (failure != null)
            {
                // Install 後の出力の組み直しで落ちた場合
                Log.App.Error($"crash_unhandled source=gpu_recovery_rebuild {LogErrorFields.Fields(failure)}");
            }
            long detachedAt;
            lock (_gpuLock)
            {
                detachedAt = _gpuRecoveryStartedAtMs;
            }
            // Reads and resets the drop counter in one step, so frames dropped after this line
            // count toward the next report.
            long dropped = Interlocked.Exchange(ref _gpuDroppedFrames, 0);
            Log.Video.Notice($"gpu_device_recovered device_gen={newGen} attempt={attempt}/{GpuRecoveryMaxAttempts} "
                + $"dur_ms={Environment.TickCount64 - detachedAt} dropped={dropped}");
            PublishOutputHealth();
            return;
        }

        // Neither installed nor failed means shutdown interrupted the run, and the phase is left
        // as it is.
        if (failure == null)
        {
            return; // 終了処理による中断 — 状態は触らない
        }

        // Example: attempt 8 failing gives up, since 8 >= 8; attempt 7 failing waits 2^6 = 64 s,
        // capped to 30 s, before attempt 8.
        if (attempt >= GpuRecoveryMaxAttempts)
        {
            GiveUpGpuRecovery(attempt, lostGen, failure);
            return;
        }

        double delaySeconds = GpuRecoveryRetryDelaySeconds(attempt);
        lock (_gpuLock)
        {
            if (_shuttingDown) return;
            ScheduleGpuRecoveryRetryLocked(delaySeconds);
        }
        Log.Video.Error($"gpu_device_fail reason=recovery attempt={attempt}/{GpuRecoveryMaxAttempts} "
            + $"device_gen={lostGen} {LogErrorFields.Fields(failure)}");
        Log.Video.Notice($"gpu_device_recovery_retry attempt={attempt + 1}/{GpuRecoveryMaxAttempts} "
            + $"delay_s={delaySeconds:0.###}");
        PublishOutputHealth();
    }

    /// <summary>消失発覚直後の復旧開始（<see cref="BeginGpuRecovery"/> の非同期ラッパー）。</summary>
    private void BeginGpuRecoveryGuarded(long lostGen, int carried)
    {
        // The busy counter was incremented by ReportGpuDeviceSuspect before Task.Run, so Shutdown
        // sees the work even before it starts; this wrapper only decrements it.
        try
        {
            BeginGpuRecovery(lostGen, carried);
        }
        catch (Exception ex)
        {
            Log.App.Error($"crash_unhandled source=gpu_recovery {LogErrorFields.Fields(ex)}");
        }
        finally
        {
            Interlocked.Decrement(ref _gpuRecoveryBusy);
        }
    }

    /// <summary>再試行タイマー由来の作り直し（<see cref="RunGpuRecovery(int?)"/> の実行ラッパー）。</summary>
    private void RunGpuRecoveryGuarded(int? timerGen)
    {
        // Timer callbacks have no caller to increment the busy counter, so this wrapper increments
        // it itself.
        Interlocked.Increment(ref _gpuRecoveryBusy);
        try
        {
            RunGpuRecovery(timerGen);
        }
        catch (Exception ex)
        {
            Log.App.Error($"crash_unhandled source=gpu_recovery {LogErrorFields.Fields(ex)}");
        }
        finally
        {
            Interlocked.Decrement(ref _gpuRecoveryBusy);
        }
    }

    /// <summary>
    /// 消失したデバイスに載った出力を畳む。<see cref="_pipelineLock"/> の下では
    /// パイプラインと送信者を取り外して停止指示するだけに留め、待ちを伴う破棄はロック外で行う。
    /// デバイスが既に置き換わっていれば何もせず false を返す。
    /// </summary>
    private bool DetachOutputsForGpuLoss(long lostGeneration)
    {
        // 外す
        List<StreamPipeline> taken;
        Dictionary<byte, SpoutSender> takenSpout;
        lock (_pipelineLock)
        {
            // Checked under the same lock that rebuilds outputs, so detaching cannot remove
            // outputs that already belong to a newer device.
            long current = D3D11DeviceManager.Generation;
            if (current != lostGeneration)
            {
                Log.Video.Notice($"pipeline_configure action=detach_skip reason=device_replaced device_gen={lostGeneration} "
                    + $"current_gen={current}");
                return false;
            }
            // Nothing to detach still counts as success so that the caller goes on to rebuild.
            if (_pipelines.Count == 0 && _spoutSenders.Count == 0)
            {
                return true;
            }
            // Removal and stop requests happen under the lock so no other path can see or restart
            // these pipelines; the blocking waits come later without the lock.
            taken = _pipelines.Values.ToList();
            _pipelines.Clear();
            foreach (var p in taken)
            {
                p.Worker?.RequestStop();
                p.Output?.RequestStop();
            }
            // The old map is swapped out and the senders disposed later; OutputFrame reading the
            // new empty map simply skips Spout.
            takenSpout = _spoutSenders;
            _spoutSenders = new Dictionary<byte, SpoutSender>();
        }

        // 消す
        foreach (var p in taken)
        {
            // デコードワーカーを先に止める
            var worker = p.Worker;
            // True when there was no worker, so the decoder can be disposed right away.
            bool decodeStopped = true;
            if (worker is not null)
            {
                decodeStopped = worker.DisposeAndWait(TimeSpan.FromSeconds(5));
                p.Worker = null;
            }

            // 出力ワーカーを畳む。止まらなければ残骸台帳へ
            var output = p.Output;
            p.Output = null;
            if (output is not null)
            {
                long outputWaitStart = Environment.TickCount64;
                // Waits at most OutputWorkerStopTimeout; a worker still running is recorded so
                // that Shutdown can wait for it before releasing the device.
                if (!output.StopAndWait(OutputWorkerStopTimeout))
                {
                    long waited = Environment.TickCount64 - outputWaitStart;
                    // The lock is held only long enough to record the worker, since this loop
                    // otherwise runs without it.
                    lock (_pipelineLock) AbandonOutputLocked(output, "gpu_device_lost", waited);
                }
            }

            var decoder = p.Decoder;
            p.Decoder = null;
            if (decoder is not null)
            {
                // Unsubscribing before dispose keeps a late decoded frame from reaching
                // OnFrameDecoded for a pipeline already removed from _pipelines.
                if (p.FrameHandler is not null) decoder.OnFrameDecoded -= p.FrameHandler;
                if (decodeStopped)
                {
                    try { decoder.Dispose(); }
                    catch (Exception ex)
                    {
                        Log.Video.Error($"decoder_reset result=fail stream={p.StreamId} reason=gpu_device_lost {LogErrorFields.Fields(ex)}");
                    }
                }
                else
                {
                    // デコードスレッドがまだ使っているかもしれないため、破棄せず台帳へ
                    Log.Video.Error($"decoder_orphaned stream={p.StreamId} reason=worker_stuck action=gpu_device_lost");
                    lock (_pipelineLock) RememberOrphanedDecoderLocked(decoder, worker?.WorkerTask);
                }
                p.FrameHandler = null;
            }
        }

        // ライブ送信者を破棄する（ロック外）
        foreach (var sender in takenSpout.Values)
        {
            // Unsubscribed first so errors raised while disposing are not shown as new Spout
            // failures.
            sender.ErrorOccurred -= OnSpoutError;
            try { sender.Dispose(); }
            catch (Exception ex)
            {
                Log.Spout.Error(
                    $"syphon_stop result=fail reason=gpu_device_lost {LogErrorFields.Fields(ex)}");
            }
        }

        Log.Video.Notice("pipeline_configure action=detach reason=gpu_device_lost "
            + $"streams={string.Join(",", taken.Select(p => p.StreamId).OrderBy(id => id))} device_gen={lostGeneration}");
        return true;
    }

    /// <summary>出力の健常性を算出し、連番付きで UI へ反映を依頼する。</summary>
    private void PublishOutputHealth()
    {
        long seq;
        bool healthy;
        string text;
        OutputRecoveryState recovery;
        lock (_pipelineLock)
        {
            // Health is computed and numbered under one lock, so a higher sequence number always
            // belongs to a later state.
            healthy = ComputeOutputHealthLocked(CurrentPipelineMode, out text, out recovery);
            seq = ++_outputHealthSeq;
        }
        EnqueueOnUi(() => ApplyOutputHealth(seq, healthy, text, recovery));
    }

    /// <summary>
    /// 出力の健常性を UI に反映する（UI スレッド）。連番より古い結果は捨てる。
    /// </summary>
    private void ApplyOutputHealth(long seq, bool healthy, string text,
        OutputRecoveryState recovery)
    {
        // Example: if update 5 has been applied and update 4 arrives late from another thread, 4
        // is dropped.
        if (seq <= _outputHealthApplied)
        {
            return;
        }
        _outputHealthApplied = seq;
        MainViewModel? viewModel = _mainWindow?.ViewModel;
        if (viewModel is null)
        {
            return;
        }
        viewModel.IsSpoutActive = healthy;
        viewModel.OutputStatusText = text;
        viewModel.OutputRecovery = recovery;
    }

    /// <summary>
    /// デコーダーの作成失敗を受けて、再試行をタイマーに予約する。
    /// 呼び出しは <see cref="_pipelineLock"/> 取得中。待ち時間は連続失敗回数に応じて伸びる。
    /// </summary>
    private void ScheduleDecoderRetryLocked()
    {
        // Returns if a retry is already armed, shutdown has begun or the GPU is recovering;
        // recovery builds new decoders itself.
        if (_shuttingDown || _decoderRetryScheduled || IsGpuOutputSuspended)
        {
            return;
        }
        // With every pipeline holding a decoder there is nothing to retry.
        if (!_pipelines.Values.Any(p => p.Decoder is null))
        {
            return;
        }
        // With no failures recorded the delay is 0 and the retry runs at once.
        double delay = DecoderRetryDelaySeconds(_decoderRetryFailures);
        _decoderRetryScheduled = true;
        // Created once and reused; Change re-arms it as a single shot.
        _decoderRetryTimer ??= new Timer(
            _ => RunDecoderRetry(), null, Timeout.Infinite, Timeout.Infinite);
        _decoderRetryTimer.Change(TimeSpan.FromSeconds(delay), Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// 連続失敗回数から見た次の待ち秒数（失敗なしは即時、以後倍々で上限まで）。
    /// </summary>
    private static double DecoderRetryDelaySeconds(int failures)
        => failures <= 0 ? 0
            : Math.Min(DecoderRetryInitialDelaySeconds
                * Math.Pow(2, failures - 1), DecoderRetryMaxDelaySeconds);

    /// <summary>
    /// デコーダーの無いパイプラインについて作成を再試行する。
    /// 失敗があれば次の再試行を予約し、成功したらワーカーを起動する。
    /// </summary>
    private void RunDecoderRetry()
    {
        bool publishHealth = false;
        try
        {
            bool recovered = false;
            lock (_pipelineLock)
            {
                // Cleared first so that ScheduleDecoderRetryLocked below, or any other caller, can
                // arm the next retry.
                _decoderRetryScheduled = false;

                // ロック待ち中に終了・消失した
                if (_shuttingDown || IsGpuOutputSuspended) return;

                // Decoders orphaned in an earlier session are disposed here once their workers
                // have ended.
                ReclaimOrphanedDecodersLocked();

                var empty = _pipelines.Values.Where(p => p.Decoder is null).ToList();
                if (empty.Count == 0)
                {
                    // ロック待ち中に別経路で作成済み
                    _decoderRetryFailures = 0;
                    return;
                }
                // From here on pipelines may change, so health is published in finally even if an
                // exception follows.
                publishHealth = true;

                // The attempt number shown in logs: one more than the failures counted so far.
                int attempt = _decoderRetryFailures + 1;

                var stillNull = new List<(StreamPipeline Pipeline, Exception Error)>();

                foreach (var pipeline in empty)
                {
                    if (TryCreateDecoderLocked(pipeline, out var error))
                    {
                        recovered = true;
                        Interlocked.Exchange(ref pipeline.FrameErrorStreak, 0);

                        Log.Video.Notice($"decoder_create stream={pipeline.StreamId} reason=retry attempt={attempt}");
                        // Clears the throttle key for this stream's failure log; a returned count
                        // triggers a recovered notice with that count.
                        var resetOccurrences = LogThrottle.Reset($"decoder_retry_fail_{pipeline.StreamId}");
                        if (resetOccurrences is long occurrences)
                        {
                            Log.Video.Notice($"decoder_create_recovered stream={pipeline.StreamId} after={occurrences}");
                        }
                    }
                    else
                    {
                        stillNull.Add((pipeline, error!));
                    }
                }

                if (stillNull.Count > 0)
                {
                    // Example: two earlier failures and another now gives failures = 3, so the
                    // next delay is 1 × 2^2 = 4 s.
                    _decoderRetryFailures++;
                    double nextDelay = DecoderRetryDelaySeconds(_decoderRetryFailures);
                    foreach (var (pipeline, error) in stillNull)
                    {
                        // Failure logs for each stream pass through the throttle gate, which
                        // limits how often they are written while retries keep failing.
                        var occurrences = LogThrottle.Gate($"decoder_retry_fail_{pipeline.StreamId}", 10);
                        if (occurrences is long seen)
                        {
                            Log.Video.Fault($"decoder_create_fail stream={pipeline.StreamId} reason=retry attempt={attempt} "
                                + $"delay_s={nextDelay:0.###} {LogErrorFields.Fields(error)} occurrences={seen}");
                        }
                    }
                    ScheduleDecoderRetryLocked();
                }
                else
                {
                    _decoderRetryFailures = 0;
                }

                if (recovered)
                {
                    // New decoders only run once a decode worker exists for them;
                    // StartWorkersLocked creates workers for pipelines that have a decoder but
                    // none.
                    StartWorkersLocked();
                }
            }
        }
        catch (Exception ex)
        {
            Log.App.Error($"crash_unhandled source=decoder_retry {LogErrorFields.Fields(ex)}");
        }
        finally
        {
            if (publishHealth)
            {
                PublishOutputHealth();
            }
        }
    }

    /// <summary>
    /// Binds a new decoder to the current device and subscribes a handler that closes over this
    /// pipeline, storing the handler so teardown can unsubscribe it. On failure the pipeline is
    /// left unchanged and the exception is returned.
    /// </summary>
    private bool TryCreateDecoderLocked(StreamPipeline pipeline, out Exception? error)
    {
        try
        {
            var decoder = DecoderFactory.Create(D3D11DeviceManager.Device);
            pipeline.Decoder = decoder;
            pipeline.FrameHandler = frame => OnFrameDecoded(pipeline, frame);
            decoder.OnFrameDecoded += pipeline.FrameHandler;
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex;
            return false;
        }
    }

    /// <summary>
    /// Read without a lock from frame threads, so a frame can be checked against a mode that
    /// changes just after the read.
    /// </summary>
    private StreamMode CurrentPipelineMode =>
        (StreamMode)Volatile.Read(ref _streamModeValue);

    /// <summary>
    /// The null-forgiving accessors assume OnLaunched has created the broadcaster.
    /// </summary>
    internal LocalVideoBroadcaster LocalVideo => _localVideo!;

    internal LocalVideoHttpServer HttpServer => LocalVideo.Server;

    internal InvidiousInstanceManager? Invidious => _invidious;

    internal InvidiousVideoSource? RemoteSource => _remoteSource;

    internal RemoteVideoPreparer? RemotePreparer => LocalVideo.RemotePreparer;

    // ── 起動 ──

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        FileLog.Shared.Start();
        // A named mutex in the Local namespace; createdNew false means another instance in the
        // same session already holds it.
        _singleInstanceMutex = new Mutex(false, "Local\\StreamMixDisplay.SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            Log.App.Notice("lifecycle event=launch_abort action=exit reason=single_instance");
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            // Flushes the log before exiting, since Shutdown never runs for this instance.
            FileLog.Shared.FlushBeforeExit();
            Exit();
            return;
        }

        _settingsViewModel = new SettingsViewModel();
        try
        {
            // A load failure is logged and launch continues with whatever the view model holds.
            _settingsViewModel.LoadFromStorage();
        }
        catch (Exception ex)
        {
            Log.App.Error("config_load_fail " + LogErrorFields.Fields(ex));
        }

        // Cache preparation runs on the pool; the continuation only logs, and only when the
        // preparation task faulted.
        Task.Run(() => RelayDiskCache.Shared.Prepare()).ContinueWith(
            t => Log.LocalVideo.Error("relay_cache_fail stage=prepare "
                + LogErrorFields.Fields(t.Exception?.GetBaseException()) + " occurrences=1"),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

        try
        {
            _gpuAdapterIndex = _settingsViewModel?.GpuIndex ?? 0;
            // On failure launch continues without a device; PollGpuDevice checks IsInitialized and
            // does nothing until one exists.
            D3D11DeviceManager.Initialize(_gpuAdapterIndex);
        }
        catch (Exception ex)
        {
            Log.Video.Fault("gpu_device_fail reason=create " + LogErrorFields.Fields(ex));
        }

        // Runs before the receiver exists, so the receiver mode update is skipped and
        // StartWorkersLocked returns early; decode workers start once an attempt is under way.
        ConfigureVideoPipelines(StreamMode.Mix, null);

        _mdnsDiscovery = new MdnsDiscovery();
        _mdnsDiscovery.SenderDiscovered += OnSenderDiscovered;
        _mdnsDiscovery.SenderLost += OnSenderLost;

        _udpReceiver = new UdpReceiver();
        // Cached once so SpoutSender.SendFrame can be given the same delegate for every frame.
        _isAttemptLive = _udpReceiver.IsAttemptLive;
        _udpReceiver.OnAttemptStarted += OnAttemptStarted;
        _udpReceiver.OnHandshakeAckReceived += OnHandshakeAckReceived;
        _udpReceiver.OnPeerInterfaceReceived += OnPeerInterfaceReceived;
        _udpReceiver.OnHandshakePending += OnHandshakePending;
        _udpReceiver.OnConnectionLost += OnConnectionLost;
        _udpReceiver.OnReconnectAttempt += OnReconnectAttempt;
        _udpReceiver.OnReconnectScheduled += OnReconnectScheduled;
        _udpReceiver.OnPeerModeMismatch += OnPeerModeMismatch;
        _udpReceiver.OnPeerVersionResolved += OnPeerVersionResolved;
        _udpReceiver.OnVideoVersionGateArmed += OnVideoVersionGateArmed;
        _udpReceiver.OnHandshakeRejected += OnHandshakeRejected;
        _udpReceiver.OnAttemptEnded += OnAttemptEnded;
        _udpReceiver.OnLinkDegradedChanged += OnLinkDegradedChanged;
        _udpReceiver.OnVideoSilenceChanged += OnVideoSilenceChanged;

        _invidious = new InvidiousInstanceManager(null, null);
        _remoteSource = new InvidiousVideoSource(_invidious, null);
        // The factory is handed to the broadcaster, which calls it with its HTTP server and
        // session tokens to build the API service and the preparer for remote video.
        _localVideo = new LocalVideoBroadcaster(_udpReceiver, EnqueueOnUi, ShowHttpFirewallGuideOnceAsync,
            (server, sessionTokens) =>
            {
                var preparer = new RemoteVideoPreparer(server, _remoteSource);
                return (new ReceiverApiService(server, preparer, sessionTokens, _remoteSource, _invidious), preparer);
            });

        _oscServer = new OscServerService();
        _oscViewModel = new OscViewModel(_oscServer, _udpReceiver);

        _mainWindow = new MainWindow();
        _mainWindow.Settings = _settingsViewModel;
        _mainWindow.SettingsApplied += OnSettingsApplied;
        _mainWindow.SettingsDialogRequested += OnSettingsDialogRequested;
        _mainWindow.ViewModel.Dispatcher = _mainWindow.DispatcherQueue;
        _mainWindow.SenderPanel.Initialize(_localVideo, _mainWindow.WindowHandle, _remoteSource, _invidious, _settingsViewModel);
        // Each panel's events are tied to a fixed stream id: Preview is 0, PreviewA is 1, PreviewB
        // is 2.
        _mainWindow.Preview.FramePresented += e => NoteFramePresented(0, e);
        _mainWindow.PreviewA.FramePresented += e => NoteFramePresented(1, e);
        _mainWindow.PreviewB.FramePresented += e => NoteFramePresented(2, e);
        _mainWindow.Preview.GpuDeviceLost += (hr, gen) => ReportGpuDeviceSuspect(GpuLossSource.Present, gen, 0, hr);
        _mainWindow.PreviewA.GpuDeviceLost += (hr, gen) => ReportGpuDeviceSuspect(GpuLossSource.Present, gen, 1, hr);
        _mainWindow.PreviewB.GpuDeviceLost += (hr, gen) => ReportGpuDeviceSuspect(GpuLossSource.Present, gen, 2, hr);

        // Moves a Spout error raised during the earlier pipeline setup into the view model now
        // that it exists.
        string? pendingError = _pendingSpoutError;
        if (pendingError != null)
        {
            _mainWindow.ViewModel.SetSpoutError(pendingError);
            _pendingSpoutError = null;
        }

        WireViewModelEvents(_mainWindow.ViewModel);
        // Closing the window is the only path into Shutdown.
        _mainWindow.Closed += (_, _) => Shutdown();
        _mainWindow.Activate();

        if (TermsOfServiceDialog.NeedsAcceptance())
        {
            RunDialogWorkflowOnUi(async () =>
            {
                if (_mainWindow?.Content?.XamlRoot is null) return;
                var result = await new TermsOfServiceDialog { XamlRoot = _mainWindow.Content.XamlRoot }.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    TermsOfServiceDialog.MarkAccepted();
                }
            });
        }

        // When no pipeline has a decoder after setup, a dialog points to the missing decoder
        // libraries; retries keep running regardless.
        bool anyDecoder;
        lock (_pipelineLock)
        {
            anyDecoder = _pipelines.Values.Any(p => p.Decoder is not null);
        }
        if (!anyDecoder)
        {
            RunDialogWorkflowOnUi(async () =>
            {
                if (_mainWindow?.Content?.XamlRoot is null) return;
                var dialog = new ContentDialog
                {
                    Title = "H.265デコーダーを初期化できません",
                    Content = "FFmpeg の HEVC デコーダーを初期化できませんでした。接続はできても映像は表示されません。\n\nNative フォルダに FFmpeg 7.x の DLL 4本（avcodec-61 / avutil-59 / swscale-8 / swresample-5、同一ビルド）が揃っているか確認してください。詳細は README の「Get FFmpeg DLLs」を参照してください。\n\n初期化は自動で再試行を続けますが、DLL を置いた・入れ替えた後に映像が戻らなければアプリを再起動してください。",
                    CloseButtonText = "OK",
                    XamlRoot = _mainWindow.Content.XamlRoot,
                };
                await dialog.ShowAsync();
            });
        }

        if (_oscViewModel is not null)
        {
            _oscViewModel.Dispatcher = _mainWindow.DispatcherQueue;
            _oscServer.StateChanged += OnOscStateChanged;
            string host = string.IsNullOrWhiteSpace(_settingsViewModel?.OscHost) ? "127.0.0.1" : _settingsViewModel.OscHost;
            int? oscPort = _settingsViewModel?.OscPort;
            // A port outside 1 to 65535 falls back to 8000, and a blank host falls back to
            // 127.0.0.1.
            ushort port = oscPort is > 0 and <= 65535 ? (ushort)_settingsViewModel!.OscPort : (ushort)8000;
            _oscViewModel.StartServer(new ServerConfiguration(port, host));
        }

        PublishOutputHealth();

        // The one-second UI-thread timer also drives the GPU health poll, so device loss without a
        // present or Spout failure is noticed within about a second.
        _statsPollTimer = _mainWindow.DispatcherQueue.CreateTimer();
        _statsPollTimer.Interval = TimeSpan.FromSeconds(StatsPollIntervalSeconds);
        _statsPollTimer.IsRepeating = true;
        _statsPollTimer.Tick += (_, _) => PollStreamStats();
        _statsPollTimer.Start();

        LogConfigSnapshot();
        ReconcileDiscovery("launch");
        Log.App.Notice("app_configured mode=" + StreamModeExtensions.ToWireString(CurrentPipelineMode));
    }

    private void LogConfigSnapshot()
    {
        // Each snapshot gets a new revision number, and host names, sender names and ids are
        // written through Log.Hash instead of in clear text.
        int rev = ++_configSnapshotRev;
        SettingsViewModel? settings = _settingsViewModel;
        string oscHost = string.IsNullOrWhiteSpace(settings?.OscHost) ? "127.0.0.1" : settings.OscHost;
        int? configuredPort = settings?.OscPort;
        int oscPort = configuredPort is > 0 and <= 65535 ? settings!.OscPort : 8000;
        Log.Osc.Notice($"config_snapshot snapshot_rev={rev} host={oscHost} port={oscPort}");
        Log.Spout.Notice($"config_snapshot snapshot_rev={rev} name={Log.Hash(CurrentSpoutBaseName)} "
            + $"mode={StreamModeExtensions.ToWireString(CurrentPipelineMode)}");

        bool autoDiscover = settings?.AutoDiscover ?? true;
        string manualIp = settings?.ManualIp ?? string.Empty;
        string peer = Log.Hash(AppConfig.Network.PeerId);
        bool peerEphemeral = AppConfig.Network.PeerIdIsEphemeral;
        Log.Network.Notice($"config_snapshot snapshot_rev={rev} auto_discover={autoDiscover} "
            + $"manual_ip_set={!string.IsNullOrWhiteSpace(manualIp)} manual_port={settings?.ManualPort ?? 0} "
            + $"gpu_index={settings?.GpuIndex ?? 0} pv={AppConfig.Versioning.ProtocolVersion} "
            + $"features={string.Join(",", AppConfig.Versioning.SupportedFeatures)} "
            + $"app_version={Log.Sanitize(AppConfig.Versioning.AppVersion, 160)} "
            + $"peer={peer} peer_ephemeral={peerEphemeral} "
            + $"session={Log.Hash(AppConfig.Network.SessionId)}");
    }

    private void WireViewModelEvents(MainViewModel viewModel)
    {
        viewModel.DiscoveryStartRequested += () =>
        {
            // A search first drops any pending attempt and stops auto-reconnect, then clears the
            // user's browse suspension.
            _udpReceiver?.AbortPendingConnection();
            _udpReceiver?.StopAutoReconnect("search");
            _browseSuspendedByUser = false;
            SettingsViewModel? settings = _settingsViewModel;
            // With auto-discovery off, a search connects straight to the manual IP and port; an
            // empty or unparseable IP fails without starting an attempt.
            if (settings is not null && !settings.AutoDiscover)
            {
                CancelSearchNotice();
                ReconcileDiscovery("user_search");
                string ip = settings.ManualIp?.Trim() ?? string.Empty;
                if (ip.Length == 0 || !IPAddress.TryParse(ip, out _))
                {
                    Log.Network.Error("udp_connect_fail reason=manual_ip_invalid");
                    _mainWindow?.ViewModel.OnConnectionFailed("接続先 IP アドレスが未設定または不正です。設定画面で正しい IP アドレスを入力するか、自動検索を有効にしてください");
                    return;
                }
                Log.App.Notice($"lifecycle event=connect_request action=start reason=manual "
                    + $"endpoint={ip}:{settings.ManualPort}");
                _mainWindow?.ViewModel.SetManualSenderName(ip);
                StartStreaming(ip, settings.ManualPort, null, ScopeSource.Manual);
                return;
            }
            // A false result means browsing could not be started, typically because multicast is
            // blocked, so the user is told instead of waiting for the timeout.
            if (!ReconcileDiscovery("user_search"))
            {
                CancelSearchNotice();
                _mainWindow?.ViewModel.OnConnectionFailed("ネットワーク探索を開始できませんでした。ファイアウォールやネットワーク設定でマルチキャスト(mDNS)がブロックされている可能性があります。設定画面で手動 IP 接続に切り替えることもできます");
                return;
            }
            // Requery asks an already running browser to look again, then the 30 second notice is
            // armed.
            _mdnsDiscovery?.Requery();
            ArmSearchNotice();
            Log.App.Notice($"lifecycle event=discovery_request action=search timeout_s={DiscoveryTimeoutSeconds}");
        };

        viewModel.DisconnectRequested += () =>
        {
            // Stops without the view model's disconnect handling and suspends browsing; the
            // placeholders use the epoch after the current one, as the other teardown paths do.
            StopStreaming(false, "user_disconnect");
            _browseSuspendedByUser = true;
            CancelSearchNotice();
            ReconcileDiscovery("user_disconnect");
            _mainWindow?.ShowPreviewPlaceholders((_udpReceiver?.CurrentEpoch ?? 0) + 1, false);
            Log.App.Notice("lifecycle event=disconnect_request action=completed reason=user");
        };

        viewModel.CancelRequested += () =>
        {
            StopStreaming(false, "user_cancel");
            _browseSuspendedByUser = true;
            CancelSearchNotice();
            ReconcileDiscovery("user_cancel");
            _mainWindow?.ShowPreviewPlaceholders((_udpReceiver?.CurrentEpoch ?? 0) + 1, false);
            Log.App.Notice("lifecycle event=connect_request action=none reason=cancelled");
        };

        viewModel.ConnectRequested += sender =>
        {
            _udpReceiver?.StopAutoReconnect("user_connect");
            CancelSearchNotice();
            // Discovery-driven connects pass the sender's name so it is remembered as coming from
            // discovery.
            StartStreaming(sender.Host, sender.Port, sender.Name, ScopeSource.Mdns);
            ReconcileDiscovery("user_connect");
        };
    }

    /// <summary>自動検索・再接続の状態に合わせて mDNS 探索を開始/停止する。探索中なら true。</summary>
    private bool ReconcileDiscovery(string reason)
    {
        MdnsDiscovery? discovery = _mdnsDiscovery;
        if (discovery is null)
        {
            return false;
        }
        bool autoDiscover = _settingsViewModel?.AutoDiscover ?? true;
        bool reconnecting = _udpReceiver?.IsAutoReconnecting ?? false;
        // Browsing runs while reconnecting regardless of settings, otherwise only with
        // auto-discovery on and not suspended by the user. Example: auto off and reconnecting
        // browses; auto on but suspended and not reconnecting stops.
        bool shouldBrowse = reconnecting || (autoDiscover && !_browseSuspendedByUser);
        if (reason == "reconnect")
        {
            // The generic reconnect reason is narrowed for the log, so the log shows whether
            // browsing started or stopped because of reconnecting.
            reason = reconnecting ? "reconnect_start" : "reconnect_stop";
        }
        if (shouldBrowse)
        {
            if (discovery.IsBrowsing)
            {
                return true;
            }
            Log.App.Notice($"lifecycle event=discovery_request action=start reason={reason} "
                + $"reconnecting={reconnecting} auto_discover={autoDiscover}");
            if (discovery.Start())
            {
                return true;
            }
            Log.Network.Error("browse_fail reason=start_failed");
            return false;
        }
        // Returns false whenever browsing should not run, which callers read as "not searching".
        if (discovery.IsBrowsing)
        {
            discovery.Stop(reason);
        }
        return false;
    }

    private void OnSettingsDialogRequested()
    {
        if (_settingsViewModel is null)
        {
            return;
        }
        RunDialogWorkflowOnUi(async () =>
        {
            if (_mainWindow?.Content?.XamlRoot is null) return;
            var dialog = new SettingsDialog(_settingsViewModel, _mainWindow.WindowHandle, _invidious)
            {
                XamlRoot = _mainWindow.Content.XamlRoot,
            };
            // Only the primary button applies the settings; any other close leaves everything as
            // it was.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                OnSettingsApplied();
                ApplyInvidiousSettings(dialog);
            }
        });
    }

    private void ApplyInvidiousSettings(SettingsDialog dialog)
    {
        InvidiousInstanceManager? manager = _invidious;
        if (manager is null)
        {
            return;
        }
        // No instance list from the dialog means the Invidious settings are left untouched.
        var instances = dialog.InvidiousUserInstances;
        if (instances is null)
        {
            return;
        }
        bool fallback = dialog.InvidiousFallbackEnabled;
        // Applying may do network or disk work, so it runs on the pool and only logs failures.
        Task.Run(async () =>
        {
            try
            {
                await manager.ApplyAsync(instances, fallback, true, true).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log.App.Error("config_save_fail reason=invidious_apply " + LogErrorFields.Fields(ex));
            }
        });
    }

    private static string FirewallGuideMarkPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamMixDisplay", "httpFirewallGuideShown.txt");

    /// <summary>ファイアウォール許可の案内を初回だけ表示する。表示済みなら完了済みタスクを返す。</summary>
    private Task ShowHttpFirewallGuideOnceAsync()
    {
        lock (_firewallGuideLock)
        {
            // The first call's task is kept, so concurrent and later callers await the same dialog
            // and it appears at most once per run.
            if (_firewallGuideTask != null)
            {
                return _firewallGuideTask;
            }
            bool shown;
            try
            {
                shown = File.Exists(FirewallGuideMarkPath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.App.Error("config_load_fail reason=firewall_guide " + LogErrorFields.Fields(ex));
                // An unreadable marker is treated as already shown so that a storage error does
                // not prompt on every run.
                shown = true;
            }
            if (shown)
            {
                return _firewallGuideTask = Task.CompletedTask;
            }

            var done = new TaskCompletionSource();
            _firewallGuideTask = done.Task;
            // If the dialog cannot be queued, for example before the window exists, the task is
            // completed at once so callers do not wait forever.
            if (!RunDialogWorkflowOnUi(async () =>
            {
                try
                {
                    if (_mainWindow?.Content?.XamlRoot is null) return;
                    var text = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text = "iPad へローカル動画を送るために、この PC は iPad からの接続（TCP）を受け付けます。このあと Windows が「ファイアウォールの許可」を求めたら、許可してください。\n\niPad と有線で直接つないでいる場合、Windows はそのネットワークを「パブリック」として扱うことがあります。その場合は警告で「パブリック ネットワーク」にもチェックを入れて許可してください。許可しないと、iPad とはつながっていても動画が届きません（「iPad から応答がありません」と表示されます）。\n\nあとから変えるには、Windows セキュリティ → ファイアウォールとネットワーク保護 → 「ファイアウォールによるアプリケーションの許可」で、StreamMix Display を探してください。",
                    };
                    var dialog = new ContentDialog
                    {
                        Title = "ネットワークの許可について",
                        Content = text,
                        PrimaryButtonText = "OK",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = _mainWindow.Content.XamlRoot,
                    };
                    await dialog.ShowAsync();
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(FirewallGuideMarkPath)!);
                        // The marker is written only after the dialog closes; a failed write is
                        // logged and the guide is shown again on a later launch.
                        File.WriteAllText(FirewallGuideMarkPath, "1");
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Log.App.Error("config_save_fail reason=firewall_guide " + LogErrorFields.Fields(ex));
                    }
                    Log.App.Notice("lifecycle event=firewall_guide action=shown");
                }
                finally
                {
                    // Completed in finally so callers resume even if showing the dialog throws or
                    // the window has no XamlRoot.
                    done.TrySetResult();
                }
            }))
            {
                done.TrySetResult();
            }
            return done.Task;
        }
    }

    private void OnSettingsApplied()
    {
        if (_settingsViewModel is null)
        {
            return;
        }
        string baseName = CurrentSpoutBaseName;
        // Live senders are renamed in place rather than rebuilt, so streaming continues across a
        // name change.
        foreach (var (streamId, sender) in _spoutSenders)
        {
            sender.UpdateSenderName(SpoutSenderNameFor(streamId, baseName));
        }
        if (_oscViewModel is not null)
        {
            string host = string.IsNullOrWhiteSpace(_settingsViewModel.OscHost) ? "127.0.0.1" : _settingsViewModel.OscHost;
            int configuredPort = _settingsViewModel.OscPort;
            ushort port = configuredPort > 0 && configuredPort <= 65535 ? (ushort)_settingsViewModel.OscPort : (ushort)8000;
            try
            {
                // The OSC server is restarted with the new endpoint even if it did not change.
                _oscViewModel.StopServer();
                _oscViewModel.StartServer(new ServerConfiguration(port, host));
                Log.Osc.Notice($"config_change key=osc_endpoint to={host}:{port}");
            }
            catch (Exception ex)
            {
                Log.Osc.Error("osc_server_fail reason=restart " + LogErrorFields.Fields(ex));
            }
        }
        LogConfigSnapshot();
        // If browsing is no longer wanted, the pending notice is cancelled and the view model is
        // told the search stopped.
        if (!ReconcileDiscovery("settings"))
        {
            CancelSearchNotice();
            _mainWindow?.ViewModel.OnSearchStopped();
        }
    }

    // ── 接続 ──

    private void StartStreaming(string host, int port, string? senderName = null, ScopeSource scopeHint = ScopeSource.Manual)
    {
        Log.App.Notice($"lifecycle event=connect_request action=start name={Log.Hash(host)} port={port}");
        if (_udpReceiver is null)
        {
            return;
        }
        CancelSearchNotice();
        // Remembered so discovery can recognise the same sender later and reconnect to it; a
        // missing name falls back to the view model's current name, then "Unknown".
        _lastConnectedSender = new DiscoveredSender(senderName ?? _mainWindow?.ViewModel.SenderName ?? "Unknown", host, port, "");
        _lastSenderNameFromDiscovery = senderName != null;
        _currentHost = host;
        _mainWindow?.ViewModel.SetConnecting();
        try
        {
            _udpReceiver.BeginAttempt(host, port, AttemptOrigin.User, scopeHint);
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=start_streaming " + LogErrorFields.Fields(ex));
            // A failure to begin the attempt is cleaned up as an ordinary stop, then reported with
            // the endpoint and message.
            StopStreaming(false, "stop");
            _mainWindow?.ViewModel.OnConnectionFailed($"{host}:{port} への接続開始に失敗しました: {ex.Message}");
        }
    }

    private void OnAttemptStarted(ulong epoch)
    {
        try
        {
            lock (_pipelineLock)
            {
                // The attempt may already be superseded by the time this runs; in that case its
                // workers are left alone.
                if (_udpReceiver?.IsAttemptLive(epoch) != true)
                {
                    return;
                }
                // Workers are bound to the receiver's channels, so they are restarted for each new
                // attempt.
                DisposeWorkersLocked();
                StartWorkersLocked();
            }
            ClearStaleDisplayedFrame(epoch, "superseded");
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=attempt_started " + LogErrorFields.Fields(ex));
        }
    }

    private void NoteFramePresented(byte streamId, ulong epoch)
    {
        if (streamId >= _displayedEpochByStream.Length)
        {
            return;
        }
        // Frames from dead attempts and frames presented during GPU recovery do not count as
        // displayed.
        if (_udpReceiver?.IsAttemptLive(epoch) != true)
        {
            return;
        }
        if (IsGpuOutputSuspended)
        {
            return;
        }
        Interlocked.Exchange(ref _displayedEpochByStream[streamId], (long)epoch);
        // Checked here and again on the UI thread, since the attempt can end between enqueue and
        // run.
        if (_mainWindow?.ViewModel.IsReceivingVideo == false)
        {
            EnqueueOnUi(() =>
            {
                if (_udpReceiver?.IsAttemptLive(epoch) != true)
                {
                    return;
                }
                if (_mainWindow?.ViewModel.IsReceivingVideo == false)
                {
                    _mainWindow.ViewModel.IsReceivingVideo = true;
                }
            });
        }
    }

    /// <summary>liveEpoch より古い世代のフレームを表示中のプレビューをプレースホルダへ戻す。</summary>
    private void ClearStaleDisplayedFrame(ulong liveEpoch, string reason)
    {
        EnqueueOnUi(() =>
        {
            bool anyLive = false;
            // Each stream is either still showing a frame at or after liveEpoch, empty, or showing
            // an older frame that is cleared to a placeholder. Example: liveEpoch 7, stream 0
            // shows 6 and gets a placeholder, stream 1 shows 7 and counts as live.
            for (byte id = 0; id < _displayedEpochByStream.Length; id++)
            {
                ulong shown = (ulong)Volatile.Read(ref _displayedEpochByStream[id]);
                if (shown != 0 && shown >= liveEpoch)
                {
                    anyLive = true;
                }
                else if (shown != 0
                    && Interlocked.CompareExchange(ref _displayedEpochByStream[id], 0L, (long)shown) != (long)shown)
                {
                    anyLive = true;
                }
                else
                {
                    _mainWindow?.ShowPreviewPlaceholder(id, liveEpoch);
                }
            }
            if (anyLive)
            {
                return;
            }
            // Stats are reset only when no stream is still showing a live frame.
            _mainWindow?.ViewModel.ResetVideoStats();
            // The second pass catches a frame presented while stats were being reset and turns the
            // receiving flag back on.
            Interlocked.MemoryBarrier();
            for (byte id = 0; id < _displayedEpochByStream.Length; id++)
            {
                ulong shown = (ulong)Volatile.Read(ref _displayedEpochByStream[id]);
                if (shown != 0 && shown >= liveEpoch)
                {
                    if (_mainWindow is null)
                    {
                        break;
                    }
                    _mainWindow.ViewModel.IsReceivingVideo = true;
                    return;
                }
            }
        });
    }

    private void CancelSearchNotice()
    {
        // Bumping the generation makes any callback already queued by the old timer ignore itself.
        Interlocked.Increment(ref _discoveryGeneration);
        _discoveryTimeoutTimer?.Dispose();
        _discoveryTimeoutTimer = null;
    }

    private void ArmSearchNotice()
    {
        _discoveryTimeoutTimer?.Dispose();
        // The callback captures the new generation and checks it before acting.
        int generation = Interlocked.Increment(ref _discoveryGeneration);
        _discoveryTimeoutTimer = new Timer(_ => HandleDiscoveryTimeout(generation), null,
            TimeSpan.FromSeconds(DiscoveryTimeoutSeconds), Timeout.InfiniteTimeSpan);
    }

    private void HandleDiscoveryTimeout(int generation)
    {
        try
        {
            if (Volatile.Read(ref _discoveryGeneration) != generation)
            {
                return;
            }
            // The view model gets a liveness test, a logging action and a browsing test, so it can
            // still drop the notice if a search restarts after this point.
            _mainWindow?.ViewModel.OnDiscoveryTimeout(
                () => Volatile.Read(ref _discoveryGeneration) == generation,
                () => Log.App.Notice($"lifecycle event=discovery_request action=notice reason=not_found timeout_s={DiscoveryTimeoutSeconds} "
                    + $"browsing={_mdnsDiscovery?.IsBrowsing ?? false}"),
                () => _mdnsDiscovery?.IsBrowsing ?? false);
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=discovery_timeout " + LogErrorFields.Fields(ex));
        }
    }

    private void StopStreaming(bool notifyViewModel = true, string stopReason = "stop")
    {
        // Auto-reconnect is stopped before the receiver so that no new attempt starts while the
        // pipelines are torn down.
        _udpReceiver?.StopAutoReconnect(stopReason);
        _udpReceiver?.Stop();
        CloseSessionDialogs();
        try
        {
            lock (_pipelineLock)
            {
                DisposeWorkersLocked();
                // Flushing after the workers stop discards decoder state from this session without
                // disposing the decoders.
                FlushDecodersLocked();
            }
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=stop_streaming_teardown " + LogErrorFields.Fields(ex));
        }
        if (notifyViewModel)
        {
            _mainWindow?.ViewModel.OnDisconnected();
        }
        AllowSleep();
    }

    private void OnHandshakeAckReceived(ulong epoch, string deviceName)
    {
        if (_udpReceiver?.IsAttemptLive(epoch) != true)
        {
            return;
        }
        (string Host, int Port)? actual = _udpReceiver?.AttemptEndpoint(epoch);
        string hostText = actual?.Host ?? _currentHost ?? string.Empty;
        // Only an IP literal is logged as the endpoint; other host strings appear only hashed.
        string endpoint = IPAddress.TryParse(hostText, out _) ? hostText : "-";
        Log.Session.Notice($"conn_established peer={Log.Hash(_udpReceiver?.PeerIdOf(epoch))} "
            + $"session={Log.Hash(_udpReceiver?.PeerSessionIdOf(epoch))} "
            + $"device={Log.Hash(deviceName)} "
            + $"link_id={Short16(_udpReceiver?.CurrentLinkId)} "
            + $"endpoint={endpoint} name={Log.Hash(hostText)} gen={epoch}");

        // Workers are started on the pool because StartWorkersLocked can block on _pipelineLock.
        Task.Run(() =>
        {
            try
            {
                lock (_pipelineLock)
                {
                    if (_udpReceiver?.IsAttemptLive(epoch) ?? false)
                    {
                        StartWorkersLocked();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.App.Error("crash_unhandled source=attempt_acked_workers " + LogErrorFields.Fields(ex));
            }
        });

        string host = hostText.Length > 0 ? hostText : "Unknown";
        EnqueueOnUi(() =>
        {
            if (_udpReceiver?.IsAttemptLive(epoch) != true)
            {
                return;
            }
            // Keeps the remembered sender pointing at the resolved endpoint so later rediscovery
            // matches it.
            if (actual is { } resolved)
            {
                _currentHost = resolved.Host;
                DiscoveredSender? previous = _lastConnectedSender;
                if (previous is not null
                    && (!LinkLocalScope.SameHost(previous.Host, resolved.Host) || previous.Port != resolved.Port))
                {
                    _lastConnectedSender = new DiscoveredSender(previous.Name, resolved.Host, resolved.Port, previous.InstanceName);
                }
            }
            ReconcileDiscovery("reconnect");
            DiscoveredSender? last = _lastConnectedSender;
            // A manually entered sender takes the device name reported by the peer, once.
            if (!_lastSenderNameFromDiscovery && last is not null
                && !string.IsNullOrEmpty(deviceName) && deviceName != "Unknown")
            {
                _lastConnectedSender = new DiscoveredSender(deviceName, last.Host, last.Port, "");
                _lastSenderNameFromDiscovery = true;
            }
            _mainWindow?.ViewModel.OnConnected(deviceName, host);
        });
        // Keeps the display awake for the connected attempt; PreventSleep rechecks liveness on the
        // UI thread.
        PreventSleep(epoch);
    }

    private void OnPeerInterfaceReceived(ulong epoch, HandshakeAckInfo info)
    {
        EnqueueOnUi(() =>
        {
            if (_udpReceiver?.IsAttemptLive(epoch) != true)
            {
                return;
            }
            if (_mainWindow is not null)
            {
                _mainWindow.ViewModel.PeerInterfaceName = info.InterfaceName;
                _mainWindow.ViewModel.PeerInterfaceType = info.InterfaceType;
            }
        });
    }

    private void OnHandshakePending(ulong epoch)
    {
        EnqueueOnUi(() =>
        {
            if (_udpReceiver?.IsAttemptLive(epoch) != true)
            {
                return;
            }
            _mainWindow?.ViewModel.SetHandshakePending();
        });
    }

    private static string AttemptStateLabel(AttemptState state) => state switch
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

    private void OnAttemptEnded(ulong epoch, AttemptState state, string reason, AttemptOrigin origin, bool willRetry)
    {
        Log.App.Notice($"lifecycle event=attempt_ended state={AttemptStateLabel(state)} reason={reason} "
            + $"origin={(origin == AttemptOrigin.User ? "user" : "auto_reconnect")} retry={(willRetry ? 1 : 0)} gen={epoch}");
        // Whether this attempt is current is decided once, before any teardown, and that decision
        // drives the UI reset and the teardown below.
        ulong currentEpoch = _udpReceiver?.CurrentEpoch ?? 0;
        bool isCurrent = currentEpoch == epoch;
        CloseSessionDialogs(epoch);
        EnqueueOnUi(() =>
        {
            if (_udpReceiver?.CurrentPeerVersionInfo is null)
            {
                _mainWindow?.ViewModel.ClearVersionWarning();
            }
            if (isCurrent)
            {
                MainViewModel? vm = _mainWindow?.ViewModel;
                if (vm is not null)
                {
                    vm.IsLinkDegraded = false;
                }
            }
            SyncVideoSilence();
        });

        // A superseded attempt must not tear down pipelines that now serve the newer one; only its
        // stale frames are cleared.
        if (!isCurrent)
        {
            Log.App.Notice($"lifecycle event=attempt_ended action=skip_teardown reason=superseded gen={epoch} "
                + $"current_gen={currentEpoch}");
            ClearStaleDisplayedFrame(epoch + 1, "attempt_ended");
            return;
        }

        try
        {
            lock (_pipelineLock)
            {
                // Rechecked under the lock because a new attempt may have started meanwhile.
                if (_udpReceiver?.CurrentEpoch == epoch)
                {
                    DisposeWorkersLocked();
                    FlushDecodersLocked();
                }
                else
                {
                    Log.App.Notice($"lifecycle event=attempt_ended action=skip_teardown reason=superseded gen={epoch} "
                        + $"current_gen={_udpReceiver?.CurrentEpoch ?? 0}");
                }
            }
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=attempt_ended_teardown " + LogErrorFields.Fields(ex));
        }
        ClearStaleDisplayedFrame(epoch + 1, "attempt_ended");
        // AllowSleep keeps the display request if a different attempt is live by then.
        AllowSleep(epoch);

        if (state == AttemptState.TimedOut)
        {
            if (origin == AttemptOrigin.User)
            {
                // Built once, outside the UI callbacks, because it enumerates network adapters.
                string? hint = BuildMultiNicHint();
                if (willRetry)
                {
                    EnqueueOnUi(() =>
                    {
                        _mainWindow?.ViewModel.SetReconnectTimeoutHint(hint);
                        SyncReconnectNotice();
                        _mainWindow?.ShowPreviewPlaceholders(epoch + 1, false);
                    });
                    return;
                }
                EnqueueOnUi(() =>
                {
                    UdpReceiver? receiver = _udpReceiver;
                    if (receiver is null || receiver.CurrentEpoch != epoch)
                    {
                        return;
                    }
                    _mainWindow?.ViewModel.OnConnectionTimeout(hint);
                    _mainWindow?.ShowPreviewPlaceholders((_udpReceiver?.CurrentEpoch ?? 0) + 1, false);
                });
            }
        }
        else if (state == AttemptState.Failed && origin == AttemptOrigin.User)
        {
            // A reason of "resolve" means name resolution failed; any other failure is reported as
            // a socket failure.
            string cause = reason == "resolve" ? "resolve_failed" : "socket_failed";
            Log.App.Error($"lifecycle event=connect_request action={(willRetry ? "retry" : "none")} reason={cause} gen={epoch}");
            if (willRetry)
            {
                EnqueueOnUi(() =>
                {
                    SyncReconnectNotice();
                    _mainWindow?.ShowPreviewPlaceholders(epoch + 1, false);
                });
                return;
            }
            string message = ConnectFailureMessage(reason);
            EnqueueOnUi(() =>
            {
                UdpReceiver? receiver = _udpReceiver;
                if (receiver is null || receiver.CurrentEpoch != epoch)
                {
                    return;
                }
                _mainWindow?.ViewModel.OnConnectionFailed(message);
                _mainWindow?.ShowPreviewPlaceholders((_udpReceiver?.CurrentEpoch ?? 0) + 1, false);
            });
        }
    }

    private string ConnectFailureMessage(string reason)
    {
        // Uses the last host and the remembered sender's port, falling back to "?" and 0.
        string host = _currentHost ?? "?";
        int port = _lastConnectedSender?.Port ?? 0;
        if (reason != "resolve")
        {
            return $"{host}:{port} に接続を開始できませんでした。IP アドレスと、"
                + "PC と iPad が同じネットワークにいるかを確認してください";
        }
        return host + " のアドレスを解決できませんでした。iPad が同じネットワークに接続しているか確認してください";
    }

    private static string? BuildMultiNicHint()
    {
        try
        {
            // Counts adapters that are up, not loopback and have at least one IPv4 address; a
            // count of two or more produces the hint.
            int count = NetworkInterface.GetAllNetworkInterfaces().Count(n =>
                n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
            if (count < 2)
            {
                return null;
            }
            return $"有効なネットワークアダプタが {count} 個あります（VPN・仮想アダプタを含む）。"
                + "不要なアダプタを無効にしてから再試行してください";
        }
        catch (Exception)
        {
            // Any failure while enumerating adapters just means no hint.
            return null;
        }
    }

    private void OnHandshakeRejected(ulong epoch, string occupiedBy, bool willRetry)
    {
        // When a retry follows, the UI only refreshes the reconnect notice and placeholders; the
        // rejection message is shown only when no retry is coming.
        if (willRetry)
        {
            EnqueueOnUi(() =>
            {
                SyncReconnectNotice();
                _mainWindow?.ShowPreviewPlaceholders(epoch + 1, false);
            });
            return;
        }
        EnqueueOnUi(() =>
        {
            UdpReceiver? receiver = _udpReceiver;
            if (receiver is null || receiver.CurrentEpoch != epoch)
            {
                return;
            }
            _mainWindow?.ViewModel.OnHandshakeRejected(occupiedBy, AppConfig.Network.PeerIdIsEphemeral);
            _mainWindow?.ShowPreviewPlaceholders((_udpReceiver?.CurrentEpoch ?? 0) + 1, false);
        });
    }

    private void OnConnectionLost(ulong epoch)
    {
        Log.App.Notice($"lifecycle event=connection_lost action=completed reason=link_lost gen={epoch}");
        EnqueueOnUi(() =>
        {
            UdpReceiver? receiver = _udpReceiver;
            // Ignored once a newer attempt has begun, so a late loss cannot mark a fresh
            // connection as disconnected.
            if (receiver is null || receiver.CurrentEpoch != epoch)
            {
                return;
            }
            _mainWindow?.ViewModel.OnDisconnected();
            SyncReconnectNotice();
            _mainWindow?.ShowPreviewPlaceholders((_udpReceiver?.CurrentEpoch ?? 0) + 1, false);
        });
    }

    private void OnLinkDegradedChanged(ulong epoch, bool degraded)
    {
        try
        {
            EnqueueOnUi(() =>
            {
                // Clearing the degraded state is applied for any epoch, while setting it needs a
                // live attempt, so the UI cannot be left showing a degraded link from an ended
                // attempt.
                if (degraded && _udpReceiver?.IsAttemptLive(epoch) != true)
                {
                    return;
                }
                MainViewModel? vm = _mainWindow?.ViewModel;
                if (vm is not null)
                {
                    vm.IsLinkDegraded = degraded;
                }
            });
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=link_degraded_ui " + LogErrorFields.Fields(ex));
        }
    }

    private void OnVideoSilenceChanged(ulong epoch)
    {
        try
        {
            EnqueueOnUi(SyncVideoSilence);
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=video_silence_ui " + LogErrorFields.Fields(ex));
        }
    }

    private void SyncVideoSilence()
    {
        MainViewModel? vm = _mainWindow?.ViewModel;
        if (vm is null)
        {
            return;
        }
        bool silent = _udpReceiver?.IsVideoSilent ?? false;
        // Written only on change to avoid redundant property notifications each poll.
        if (vm.IsVideoSilent != silent)
        {
            vm.IsVideoSilent = silent;
        }
    }

    private void OnReconnectAttempt(int attempt)
    {
        try
        {
            EnqueueOnUi(() =>
            {
                // A notice arriving after reconnecting has stopped is ignored.
                if (_udpReceiver?.IsAutoReconnecting != true)
                {
                    return;
                }
                SyncReconnectNotice();
                ReconcileDiscovery("reconnect");
            });
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=reconnect_attempt_ui " + LogErrorFields.Fields(ex));
        }
    }

    private void OnReconnectScheduled(int attempt, double delaySeconds, ReconnectCause cause)
    {
        try
        {
            EnqueueOnUi(() =>
            {
                SyncReconnectNotice();
                ReconcileDiscovery("reconnect");
            });
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=reconnect_notice_ui " + LogErrorFields.Fields(ex));
        }
    }

    private void SyncReconnectNotice()
    {
        MainViewModel? vm = _mainWindow?.ViewModel;
        if (vm is null)
        {
            return;
        }
        // The notice is applied with the current tick count so the view model can work out the
        // time remaining.
        vm.ApplyReconnectNotice(_udpReceiver?.CurrentReconnectNotice, Environment.TickCount64, AppConfig.Network.PeerIdIsEphemeral);
    }

    private void OnOscStateChanged(ServerState state)
    {
        EnqueueOnUi(() =>
        {
            if (_mainWindow is not null)
            {
                _mainWindow.ViewModel.IsOscRunning = state == ServerState.Running;
            }
        });
    }

    private void PollStreamStats()
    {
        MainViewModel? vm = _mainWindow?.ViewModel;
        if (vm is null)
        {
            return;
        }
        // Runs every second: sender panel refresh, GPU poll, silence and reconnect notices first,
        // then per-stream FPS only while the receiver runs.
        _mainWindow?.SenderPanel.Refresh();
        PollGpuDevice();
        SyncVideoSilence();
        SyncReconnectNotice();
        UdpReceiver? receiver = _udpReceiver;
        if (receiver is null || !receiver.IsRunning)
        {
            return;
        }
        // Only the streams of the current mode are polled.
        foreach (byte streamId in StreamModeExtensions.VideoStreamIds(CurrentPipelineMode))
        {
            FrameStats stats = receiver.StatsFor(streamId);
            vm.ApplyStreamFps(streamId, stats.Fps, stats.DropRate * 100d);
        }
    }

    // ── フレーム経路 ──

    private void OnFrameDecoded(StreamPipeline pipeline, DecodedFrame frame)
    {
        // Captured before any work so that RecreateDecoder can check the same decoder is still
        // attached when it runs later.
        IVideoDecoder? failingDecoder = pipeline.Decoder;
        bool submitted = false;
        try
        {
            UdpReceiver? receiver = _udpReceiver;
            if (receiver is null || !PassesOutputGuards(pipeline, frame, receiver))
            {
                return;
            }
            FrameOutputWorker? output = pipeline.Output;
            if (output is null)
            {
                return;
            }
            ulong epoch = frame.Epoch;
            // On success the frame belongs to the output worker; otherwise finally disposes it
            // here.
            submitted = output.TrySubmit(frame, out ulong supersededEpoch);
            if (!submitted)
            {
                return;
            }
            receiver.NoteFrameDelivered(epoch, pipeline.StreamId);
            // A non-zero value is the epoch of a queued frame this one replaced, which is reported
            // to the receiver.
            if (supersededEpoch != 0)
            {
                receiver.NoteFrameSuperseded(supersededEpoch, pipeline.StreamId);
            }
            Interlocked.Exchange(ref pipeline.FrameErrorStreak, 0);
        }
        catch (Exception ex)
        {
            var occurrences = LogThrottle.Gate($"frame_process_fail_{pipeline.StreamId}", 60);
            if (occurrences is long seen)
            {
                Log.Video.Error($"decode_fail stream={pipeline.StreamId} reason=frame_process {LogErrorFields.Fields(ex)} occurrences={seen}");
            }
            int streak = Interlocked.Increment(ref pipeline.FrameErrorStreak);
            // Equality fires once per streak: the 30th consecutive failure queues a rebuild, later
            // failures do not, and RecreateDecoder resets the streak.
            if (streak == FrameErrorStreakBeforeRecreate)
            {
                Log.Video.Notice($"decoder_reset stream={pipeline.StreamId} reason=frame_error_streak after={streak}");
                Task.Run(() => RecreateDecoder(pipeline, failingDecoder));
            }
        }
        finally
        {
            if (!submitted)
            {
                frame.Dispose();
            }
        }
    }

    private bool PassesOutputGuards(StreamPipeline pipeline, DecodedFrame frame, UdpReceiver receiver)
    {
        // Checked in order: stream not in the current mode, GPU suspended or an old device
        // generation, attempt not live, then the version gate.
        if (!StreamModeExtensions.ContainsStreamId(CurrentPipelineMode, pipeline.StreamId))
        {
            LogThrottle.Gate($"frame_drop_inactive_{pipeline.StreamId}", 30);
            return false;
        }
        // A generation mismatch means the frame was decoded on a device that has since been
        // replaced.
        if (IsGpuOutputSuspended || frame.DeviceGeneration != D3D11DeviceManager.Generation)
        {
            Interlocked.Increment(ref _gpuDroppedFrames);
            LogThrottle.Gate($"frame_drop_gpu_{pipeline.StreamId}", 30);
            return false;
        }
        if (!receiver.IsAttemptLive(frame.Epoch))
        {
            ulong currentEpoch = receiver.CurrentEpoch;
            // A frame from an older epoch is counted as stale; a frame from the current epoch that
            // is no longer live belongs to an ended connection.
            if (frame.Epoch != currentEpoch)
            {
                LogThrottle.Gate($"frame_drop_stale_epoch_{pipeline.StreamId}", 30);
                receiver.NoteStaleFrameDrop(UdpReceiver.StaleFrameSource.Display, pipeline.StreamId);
            }
            else
            {
                LogThrottle.Gate($"frame_drop_disconnected_{pipeline.StreamId}", 30);
            }
            return false;
        }
        if (receiver.IsVideoBlockedByVersion)
        {
            LogThrottle.Gate($"frame_drop_version_gate_{pipeline.StreamId}", 30);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs on the output worker's thread and repeats the guards, since state can change while the
    /// frame waits in the queue.
    /// </summary>
    private void OutputFrame(StreamPipeline pipeline, DecodedFrame frame)
    {
        try
        {
            UdpReceiver? receiver = _udpReceiver;
            if (receiver is null || !PassesOutputGuards(pipeline, frame, receiver))
            {
                return;
            }
            // Reads the current sender map without a lock; a detached map simply lacks the stream.
            if (_spoutSenders.TryGetValue(pipeline.StreamId, out SpoutSender? sender))
            {
                SpoutSendResult result = sender.SendFrame(frame, _isAttemptLive);
                if (result == SpoutSendResult.StaleEpoch)
                {
                    LogThrottle.Gate($"syphon_drop_stale_epoch_{pipeline.StreamId}", 30);
                    receiver.NoteStaleFrameDrop(UdpReceiver.StaleFrameSource.SpoutLate, pipeline.StreamId);
                    return;
                }
                // Spout failures carry no HRESULT, so the check succeeds only if the device itself
                // reports removed.
                if (result == SpoutSendResult.Failed && ShouldCheckGpuAfterSpoutFailure(pipeline.StreamId))
                {
                    ReportGpuDeviceSuspect(GpuLossSource.Spout, frame.DeviceGeneration, pipeline.StreamId);
                }
            }
            receiver.NoteFrameOutput(frame.Epoch, pipeline.StreamId);

            MainWindow? mainWindow = _mainWindow;
            // Streams 1 and 2 go to the A and B panels; any other id uses the main preview.
            PreviewPanel? panel = pipeline.StreamId switch
            {
                1 => mainWindow?.PreviewA,
                2 => mainWindow?.PreviewB,
                _ => mainWindow?.Preview,
            };
            panel?.PresentFrame(frame);
            PublishOutputStats(pipeline.StreamId, frame.Width, frame.Height);

            // Checked here and again on the UI thread, since the attempt can end in between.
            if (mainWindow?.ViewModel.IsReceivingVideo == false)
            {
                ulong liveEpoch = frame.Epoch;
                EnqueueOnUi(() =>
                {
                    if (_udpReceiver?.IsAttemptLive(liveEpoch) != true)
                    {
                        return;
                    }
                    if (_mainWindow?.ViewModel.IsReceivingVideo == false)
                    {
                        _mainWindow.ViewModel.IsReceivingVideo = true;
                    }
                });
            }
        }
        catch (Exception ex)
        {
            var occurrences = LogThrottle.Gate($"frame_output_fail_{pipeline.StreamId}", 60);
            if (occurrences is long seen)
            {
                Log.App.Error($"crash_unhandled source=frame_output stream={pipeline.StreamId} {LogErrorFields.Fields(ex)} occurrences={seen}");
            }
        }
    }

    private void PublishOutputStats(byte streamId, int width, int height)
    {
        if (streamId >= _outputResolution.Length)
        {
            return;
        }
        // Example: 1920×1080 packs as (1920 << 32) | 1080; ApplyOutputStats reverses it.
        Volatile.Write(ref _outputResolution[streamId], (long)width << 32 | (uint)height);
        // Only the first frame after a UI update queues another; later frames just refresh the
        // packed value.
        if (Interlocked.Exchange(ref _outputStatsScheduled[streamId], 1) != 0)
        {
            return;
        }
        if (!EnqueueOnUi(_applyOutputStats[streamId]))
        {
            // A refused enqueue clears the flag so a later frame can try again.
            Volatile.Write(ref _outputStatsScheduled[streamId], 0);
        }
    }

    private void ApplyOutputStats(byte streamId)
    {
        // Cleared first so a frame arriving during this update schedules a fresh one.
        Volatile.Write(ref _outputStatsScheduled[streamId], 0);
        long packed = Volatile.Read(ref _outputResolution[streamId]);
        MainViewModel? vm = _mainWindow?.ViewModel;
        // Packed 0 means no frame has been output on this stream yet.
        if (vm is null || packed == 0)
        {
            return;
        }
        if (packed != _appliedResolution[streamId])
        {
            _appliedResolution[streamId] = packed;
            _appliedResolutionText[streamId] = $"{(int)(packed >> 32)}×{(int)(packed & 0xFFFFFFFFL)}";
        }
        string resolution = _appliedResolutionText[streamId];
        FrameStats? stats = _udpReceiver?.StatsFor(streamId);
        if (streamId == 0)
        {
            vm.UpdateStats(resolution, stats?.Fps ?? 0d, (stats?.DropRate ?? 0d) * 100d,
                (_udpReceiver?.Stats.BytesPerSec ?? 0d) * 8d / 1000d);
            return;
        }
        vm.UpdateRawStats(streamId == 1, resolution, stats?.Fps ?? 0d, (stats?.DropRate ?? 0d) * 100d);
    }

    // ── 探索 ──

    private void OnSenderDiscovered(DiscoveredSender sender, DiscoveryChange change)
    {
        _mainWindow?.ViewModel.OnSenderDiscovered(sender);
        // Identical re-announcements only refresh the list and are not logged.
        if (change == DiscoveryChange.Identical)
        {
            return;
        }
        Log.Network.Notice($"bonjour_found name={Log.Hash(sender.Name)} endpoint={sender.Host}:{sender.Port}"
            + (change == DiscoveryChange.Changed ? " change=changed" : string.Empty));

        DiscoveredSender? last = _lastConnectedSender;
        if (last is null)
        {
            return;
        }
        // A sender counts as the last one if its name matches, or if it sits at the same host and
        // port.
        if (!string.Equals(sender.Name, last.Name, StringComparison.Ordinal)
            && !(LinkLocalScope.SameHost(sender.Host, last.Host) && sender.Port == last.Port))
        {
            return;
        }
        // Only IP literals are handed to the receiver for reconnection.
        if (!IPAddress.TryParse(sender.Host, out _))
        {
            return;
        }
        var outcome = _udpReceiver?.TryReconnectNow(sender.Host, sender.Port, sender.Name, last.Host, last.Port)
            ?? UdpReceiver.RediscoveryOutcome.NotReconnecting;
        // These outcomes mean the receiver did not switch to this endpoint, so the remembered
        // sender stays as it is.
        if (outcome == UdpReceiver.RediscoveryOutcome.NotReconnecting
            || outcome == UdpReceiver.RediscoveryOutcome.Superseded
            || outcome == UdpReceiver.RediscoveryOutcome.Unchanged)
        {
            return;
        }
        EnqueueOnUi(() =>
        {
            // Skipped if the user connected elsewhere after this event was raised.
            if (!ReferenceEquals(_lastConnectedSender, last))
            {
                return;
            }
            _lastConnectedSender = new DiscoveredSender(sender.Name, sender.Host, sender.Port, sender.InstanceName);
            _lastSenderNameFromDiscovery = true;
            _currentHost = sender.Host;
        });
    }

    private void OnSenderLost(string instanceName)
    {
        Log.Network.Notice("bonjour_lost name=" + Log.Hash(instanceName));
        _mainWindow?.ViewModel.OnSenderLost(instanceName);
    }

    // ── UI ディスパッチ ──

    private bool EnqueueOnUi(Action action)
    {
        // Returns false when there is no window or the queue refuses the work; exceptions inside
        // the action are logged and written to the crash log instead of propagating.
        DispatcherQueue? dispatcher = _mainWindow?.DispatcherQueue;
        if (dispatcher is null)
        {
            return false;
        }
        return dispatcher.TryEnqueue(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.App.Error("crash_unhandled source=ui_dispatch_app " + LogErrorFields.Fields(ex));
                WriteCrashLog("UI dispatch (App)", ex.ToString());
            }
        });
    }

    /// <summary>
    /// Same as the instance version, for callers that already hold the dispatcher.
    /// </summary>
    private static bool EnqueueOnUi(DispatcherQueue? dispatcher, Action action)
    {
        if (dispatcher is null)
        {
            return false;
        }
        return dispatcher.TryEnqueue(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.App.Error("crash_unhandled source=ui_dispatch_app " + LogErrorFields.Fields(ex));
                WriteCrashLog("UI dispatch (App)", ex.ToString());
            }
        });
    }

    /// <summary>ダイアログ表示などの非同期処理を UI スレッドで 1 つずつ順番に実行する。</summary>
    private bool RunDialogWorkflowOnUi(Func<Task> workflow)
    {
        DispatcherQueue? dispatcher = _mainWindow?.DispatcherQueue;
        if (dispatcher is null)
        {
            return false;
        }
        return dispatcher.TryEnqueue(async () =>
        {
            // The tail is read and replaced before the first await, so two workflows enqueued back
            // to back chain correctly: the second awaits the first's completion before it shows
            // anything.
            Task previous = _dialogChain;
            var completion = new TaskCompletionSource();
            _dialogChain = completion.Task;
            try
            {
                await previous;
                await WaitForContentLoadedAsync();
                await workflow();
            }
            catch (Exception ex)
            {
                Log.App.Error("crash_unhandled source=dialog_workflow " + LogErrorFields.Fields(ex));
                WriteCrashLog("Dialog workflow (App)", ex.ToString());
            }
            finally
            {
                // Completed in finally so one failing workflow does not block every later dialog.
                completion.SetResult();
            }
        });
    }

    private async Task WaitForContentLoadedAsync()
    {
        if (_mainWindow?.Content is not FrameworkElement root)
        {
            return;
        }
        if (root.IsLoaded && root.XamlRoot is not null)
        {
            return;
        }
        var tcs = new TaskCompletionSource();
        RoutedEventHandler? handler = null;
        handler = (_, _) =>
        {
            root.Loaded -= handler;
            tcs.TrySetResult();
        };
        root.Loaded += handler;
        // Checked again after subscribing in case loading finished between the first check and the
        // subscription.
        if (root.IsLoaded)
        {
            root.Loaded -= handler;
            tcs.TrySetResult();
        }
        await tcs.Task;
    }

    // ── モード・バージョン ──

    private bool IsModeAnswerStillValid(ulong epoch, StreamMode requestedMode)
    {
        // An answer counts only if the attempt is live and the peer's latest indicated mode is
        // still the one asked about.
        UdpReceiver? receiver = _udpReceiver;
        if (receiver is null)
        {
            return false;
        }
        if (!receiver.IsAttemptLive(epoch))
        {
            return false;
        }
        if (!receiver.HasPeerModeIndication)
        {
            return false;
        }
        return receiver.LastIndicatedPeerMode == requestedMode;
    }

    private void OnPeerModeMismatch(ulong epoch, StreamMode requestedMode, bool isExplicitRequest)
    {
        // Ignored when the peer asks for the mode already running, when the versions are
        // incompatible or when a mode dialog is already open.
        if (requestedMode == CurrentPipelineMode)
        {
            return;
        }
        if (_udpReceiver?.PeerCompatibility is VersionCompatibility.Mismatch or VersionCompatibility.Legacy)
        {
            return;
        }
        if (_modeDialogShowing)
        {
            return;
        }
        // Example: Raw was declined at T; an automatic Raw request at T + 3 s is ignored, while an
        // explicit request or one at T + 6 s prompts again.
        if (!isExplicitRequest && Volatile.Read(ref _lastDeclinedModeValue) == (int)requestedMode
            && DateTime.UtcNow.Ticks - Volatile.Read(ref _lastDeclinedAtTicks) < TimeSpan.FromSeconds(ModeDeclineSuppressSeconds).Ticks)
        {
            return;
        }
        // Set before queueing so a second mismatch arriving before the dialog opens is ignored.
        _modeDialogShowing = true;
        if (!RunDialogWorkflowOnUi(async () =>
        {
            try
            {
                if (_mainWindow?.Content?.XamlRoot is null) return;
                if (_udpReceiver?.IsAttemptLive(epoch) != true)
                {
                    Log.Session.Notice($"mode_change_prompt result=skip reason=stale_generation gen={epoch} "
                        + $"current_gen={_udpReceiver?.CurrentEpoch ?? 0}");
                    return;
                }
                string baseName = CurrentSpoutBaseName;
                string message = requestedMode == StreamMode.Raw
                    ? "iPadがRawモード（Player A/B 個別出力）に切り替わりました。StreamMix DisplayもRawモードに切り替えますか？\n\n"
                        + $"切り替えるとSpout出力が2系統（\"{baseName} A\" / \"{baseName} B\"）になります。"
                        + "拒否するとiPadは合成モードに戻ります。"
                    : "iPadが合成モード（1ストリーム出力）に切り替わりました。StreamMix Displayも合成モードに切り替えますか？\n\n切り替えるとSpout出力が1系統（\""
                        + baseName + "\"）になります。拒否するとiPadはRawモードに戻ります。";
                // Cleared before showing, since CloseSessionDialogs may set it while this dialog
                // is open.
                _modeDialogForcedClose = false;
                var dialog = new ContentDialog
                {
                    Title = "ストリームモードの変更",
                    Content = message,
                    PrimaryButtonText = "切り替える",
                    CloseButtonText = "拒否",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = _mainWindow.Content.XamlRoot,
                };
                // Recorded so CloseSessionDialogs can hide this dialog when its attempt ends.
                _modeDialog = dialog;
                _modeDialogEpoch = epoch;

                ContentDialogResult result;
                try
                {
                    result = await dialog.ShowAsync();
                }
                catch (Exception ex)
                {
                    Log.Session.Error("mode_change_prompt result=fail " + LogErrorFields.Fields(ex));
                    return;
                }

                if (result == ContentDialogResult.Primary)
                {
                    // The peer may have changed its mind while the dialog was open, so the answer
                    // is checked again before it is acted on.
                    if (!IsModeAnswerStillValid(epoch, requestedMode))
                    {
                        UdpReceiver? receiver = _udpReceiver;
                        string peerMode = (receiver is null ? null : StreamModeExtensions.ToWireString(receiver.LastIndicatedPeerMode)) ?? "n/a";
                        Log.Session.Notice("mode_change_response_skip reason=stale_accept to="
                            + StreamModeExtensions.ToWireString(requestedMode) + " peer=" + peerMode);
                        return;
                    }
                    // The acceptance response is sent from inside ConfigureVideoPipelines, after
                    // the receiver has been set to the new mode and before the outputs are
                    // rebuilt.
                    await Task.Run(() => ConfigureVideoPipelines(requestedMode,
                        () => _udpReceiver?.SendModeChangeResponse(true, epoch)));
                }
                else if (!_modeDialogForcedClose)
                {
                    if (!IsModeAnswerStillValid(epoch, requestedMode))
                    {
                        Log.Session.Notice("mode_change_response_skip reason=stale_decline to="
                            + StreamModeExtensions.ToWireString(requestedMode));
                        return;
                    }
                    // The decline time and mode feed the suppression check above.
                    Volatile.Write(ref _lastDeclinedModeValue, (int)requestedMode);
                    Volatile.Write(ref _lastDeclinedAtTicks, DateTime.UtcNow.Ticks);
                    _udpReceiver?.SendModeChangeResponse(false, epoch);
                }
                else
                {
                    Log.Session.Notice("mode_change_response_skip reason=session_ended");
                }
            }
            finally
            {
                _modeDialogShowing = false;
                _modeDialog = null;
            }
        }))
        {
            // If the dialog could not be queued, the flag is cleared so later requests are not
            // ignored.
            _modeDialogShowing = false;
        }
    }

    /// <summary>セッションに紐づくダイアログを閉じる。epoch 指定時はその世代のものだけ。</summary>
    private void CloseSessionDialogs(ulong? epoch = null)
    {
        DispatcherQueue? dispatcher = _mainWindow?.DispatcherQueue;
        if (dispatcher is null)
        {
            return;
        }
        EnqueueOnUi(dispatcher, () =>
        {
            // Without an epoch every session dialog is closed; with one, only dialogs shown for
            // that attempt. Only the mode dialog is marked as force-closed, so its closing is not
            // sent as a decline.
            if (_modeDialog is not null && (!epoch.HasValue || _modeDialogEpoch == epoch.Value))
            {
                _modeDialogForcedClose = true;
                _modeDialog.Hide();
            }
            if (_versionMismatchDialog is not null && (!epoch.HasValue || _versionDialogEpoch == epoch.Value))
            {
                _versionMismatchDialog.Hide();
            }
            if (_legacyDialog is not null && (!epoch.HasValue || _legacyDialogEpoch == epoch.Value))
            {
                _legacyDialog.Hide();
            }
        });
    }

    private void OnPeerVersionResolved(ulong epoch, PeerVersionInfo info)
    {
        EnqueueOnUi(() =>
        {
            if (_udpReceiver?.IsAttemptLive(epoch) != true)
            {
                return;
            }
            switch (info.Compatibility)
            {
                case VersionCompatibility.Match:
                    _mainWindow?.ViewModel.ClearVersionWarning();
                    break;
                case VersionCompatibility.Mismatch:
                    _mainWindow?.ViewModel.SetVersionMismatch(AppConfig.Versioning.ProtocolVersion, info.ProtocolVersion, AppConfig.Versioning.AppVersion, info.AppVersion);
                    // The banner is set on every resolution, while the dialog appears once per
                    // epoch.
                    if (_versionMismatchNotifiedEpoch != epoch)
                    {
                        ShowVersionMismatchDialog(epoch, info);
                    }
                    break;
                case VersionCompatibility.Legacy:
                    _mainWindow?.ViewModel.SetVersionLegacyWarning();
                    if (_legacyNotifiedEpoch != epoch)
                    {
                        ShowLegacyWarningDialog(epoch);
                    }
                    break;
            }
        });
    }

    private void OnVideoVersionGateArmed(ulong epoch)
    {
        // Video resumes after the gate from a clean decoder state: the workers are stopped, every
        // decoder is flushed and workers start again, all for the still-live attempt only.
        Task.Run(() =>
        {
            try
            {
                lock (_pipelineLock)
                {
                    if (_udpReceiver?.IsAttemptLive(epoch) != true)
                    {
                        return;
                    }
                    DisposeWorkersLocked();
                    foreach (var pipeline in _pipelines.Values)
                    {
                        Log.Video.Notice($"decoder_reset stream={pipeline.StreamId} reason=version_gate");
                    }
                    FlushDecodersLocked();
                    StartWorkersLocked();
                }
            }
            catch (Exception ex)
            {
                Log.App.Error("crash_unhandled source=version_gate_reset " + LogErrorFields.Fields(ex));
            }
        });
    }

    private void ShowVersionMismatchDialog(ulong epoch, PeerVersionInfo info)
    {
        _mismatchDialogShowing = true;
        if (!RunDialogWorkflowOnUi(async () =>
        {
            try
            {
                if (_mainWindow?.Content?.XamlRoot is null) return;
                ulong dialogEpoch = epoch;
                // If the original attempt ended, the dialog is shown for the current attempt
                // instead, but only if that attempt also mismatches and has not been notified.
                if (_udpReceiver?.IsAttemptLive(epoch) != true)
                {
                    PeerVersionInfo? current = _udpReceiver?.CurrentPeerVersionInfo;
                    ulong currentEpoch = _udpReceiver?.CurrentEpoch ?? 0;
                    if (current is null || current.Compatibility != VersionCompatibility.Mismatch
                        || _versionMismatchNotifiedEpoch == currentEpoch)
                    {
                        return;
                    }
                    info = current;
                    dialogEpoch = currentEpoch;
                }
                else if (_versionMismatchNotifiedEpoch == epoch)
                {
                    return;
                }

                int localProtocol = AppConfig.Versioning.ProtocolVersion;
                string localVersion = AppConfig.Versioning.AppVersion;
                string peerVersion = string.IsNullOrEmpty(info.AppVersion) ? "不明" : info.AppVersion;
                // The local side is outdated only when the peer reports a higher protocol version;
                // an unknown peer version falls to "the peer needs an update".
                bool localIsOutdated = info.ProtocolVersion is int peerProtocol && localProtocol < peerProtocol;
                string title = localIsOutdated ? "アップデートが必要です" : "接続先のアップデートが必要です";
                string body = (localIsOutdated
                        ? "このデバイスのアプリバージョンには互換性がありません。最新バージョンにアップデートしてください。\n\n"
                        : "接続先のデバイスのアプリバージョンには互換性がありません。接続先のデバイスでアプリをアップデートすると解消します。\n\n")
                    + $"アプリバージョン — このPC: {localVersion} / iPad: {peerVersion}\n\n"
                    + "接続自体は維持されますが、互換性がないため映像は表示されません。";
                bool dismissedByUser = false;
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = body,
                    CloseButtonText = "OK",
                    XamlRoot = _mainWindow.Content.XamlRoot,
                };
                // Only the OK button marks the epoch as notified, so a dialog hidden because its
                // session ended can appear again for a later attempt.
                dialog.CloseButtonClick += (_, _) => dismissedByUser = true;
                _versionMismatchDialog = dialog;
                _versionDialogEpoch = dialogEpoch;
                try
                {
                    await dialog.ShowAsync();
                    if (dismissedByUser)
                    {
                        _versionMismatchNotifiedEpoch = dialogEpoch;
                    }
                }
                catch (Exception ex)
                {
                    Log.App.Error("crash_unhandled source=version_dialog " + LogErrorFields.Fields(ex));
                }
            }
            finally
            {
                _mismatchDialogShowing = false;
                _versionMismatchDialog = null;
            }
        }))
        {
            _mismatchDialogShowing = false;
        }
    }

    private void ShowLegacyWarningDialog(ulong epoch)
    {
        _legacyDialogShowing = true;
        if (!RunDialogWorkflowOnUi(async () =>
        {
            try
            {
                if (_mainWindow?.Content?.XamlRoot is null) return;
                ulong dialogEpoch = epoch;
                // Same fallback as the mismatch dialog, checking for Legacy compatibility on the
                // current attempt.
                if (_udpReceiver?.IsAttemptLive(epoch) != true)
                {
                    PeerVersionInfo? current = _udpReceiver?.CurrentPeerVersionInfo;
                    ulong currentEpoch = _udpReceiver?.CurrentEpoch ?? 0;
                    if (current is null || current.Compatibility != VersionCompatibility.Legacy
                        || _legacyNotifiedEpoch == currentEpoch)
                    {
                        return;
                    }
                    dialogEpoch = currentEpoch;
                }
                else if (_legacyNotifiedEpoch == epoch)
                {
                    return;
                }

                bool dismissedByUser = false;
                var dialog = new ContentDialog
                {
                    Title = "接続先のアップデートが必要です",
                    Content = "接続先のアプリ（StreamMix）のバージョンが古いため、映像は表示されません。接続先のiPadでアプリを最新版にアップデートすると解消します。\n\n接続とデッキ情報の送信は引き続き動作します。",
                    CloseButtonText = "OK",
                    XamlRoot = _mainWindow.Content.XamlRoot,
                };
                dialog.CloseButtonClick += (_, _) => dismissedByUser = true;
                _legacyDialog = dialog;
                _legacyDialogEpoch = dialogEpoch;
                try
                {
                    await dialog.ShowAsync();
                    if (dismissedByUser)
                    {
                        _legacyNotifiedEpoch = dialogEpoch;
                    }
                }
                catch (Exception ex)
                {
                    Log.App.Error("crash_unhandled source=legacy_dialog " + LogErrorFields.Fields(ex));
                }
            }
            finally
            {
                _legacyDialogShowing = false;
                _legacyDialog = null;
            }
        }))
        {
            _legacyDialogShowing = false;
        }
    }

    // ── Spout ──

    private void ResetSpoutErrorState()
    {
        // Called on each output rebuild so an error from the previous senders does not linger.
        _pendingSpoutError = null;
        _lastSpoutErrorMessage = null;
        _mainWindow?.ViewModel.ClearSpoutError();
    }

    private void OnSpoutError(string message)
    {
        Log.Spout.Error("syphon_publish_fail reason=init msg=" + Log.Sanitize(message, 120));
        // Before the window exists the message is held and later shown by OnLaunched.
        if (_mainWindow is null)
        {
            _pendingSpoutError = message;
        }
        else
        {
            _mainWindow.ViewModel.SetSpoutError(message);
        }
        // The banner updates on every error, but the dialog for the same message appears at most
        // once every 10 seconds.
        if (message == _lastSpoutErrorMessage && (DateTime.UtcNow - _lastSpoutErrorAt).TotalSeconds < 10d)
        {
            return;
        }
        _lastSpoutErrorMessage = message;
        _lastSpoutErrorAt = DateTime.UtcNow;
        RunDialogWorkflowOnUi(async () =>
        {
            if (_mainWindow?.Content?.XamlRoot is null) return;
            var dialog = new ContentDialog
            {
                Title = "Spout Output Unavailable",
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = _mainWindow.Content.XamlRoot,
            };
            await dialog.ShowAsync();
        });
    }

    // ── パイプライン ──

    /// <summary>フレーム処理の失敗が続いたデコーダーを作り直す。</summary>
    private void RecreateDecoder(StreamPipeline pipeline, IVideoDecoder? failingDecoder)
    {
        bool publishHealth = false;
        try
        {
            lock (_pipelineLock)
            {
                // The pipeline must still be the one registered for its stream and not retired by
                // a mode change or a GPU detach.
                if (!_pipelines.TryGetValue(pipeline.StreamId, out var current) || !ReferenceEquals(current, pipeline))
                {
                    return;
                }
                if (_shuttingDown || IsGpuOutputSuspended)
                {
                    return;
                }
                // The decoder must still be the one that failed; a replacement made by another
                // path is left alone.
                if (failingDecoder is null || !ReferenceEquals(pipeline.Decoder, failingDecoder))
                {
                    return;
                }
                Log.Video.Notice($"decoder_reset stream={pipeline.StreamId} reason=hard_fault");
                publishHealth = true;

                var worker = pipeline.Worker;
                var decoder = pipeline.Decoder;
                bool workerStopped = true;
                // finally clears the pipeline's decoder state even if waiting for the worker
                // throws, so the rebuild below always starts from an empty pipeline.
                try
                {
                    if (worker is not null)
                    {
                        workerStopped = worker.DisposeAndWait(TimeSpan.FromSeconds(5));
                    }
                }
                finally
                {
                    pipeline.Worker = null;
                    pipeline.Decoder = null;
                    if (decoder is not null)
                    {
                        if (pipeline.FrameHandler is not null)
                        {
                            decoder.OnFrameDecoded -= pipeline.FrameHandler;
                        }
                        if (workerStopped)
                        {
                            try
                            {
                                decoder.Dispose();
                            }
                            catch (Exception ex)
                            {
                                Log.Video.Error($"decoder_reset result=fail stream={pipeline.StreamId} reason=recreate {LogErrorFields.Fields(ex)}");
                            }
                        }
                        else
                        {
                            Log.Video.Error($"decoder_orphaned stream={pipeline.StreamId} reason=worker_stuck");
                            RememberOrphanedDecoderLocked(decoder, worker?.WorkerTask);
                        }
                    }
                    pipeline.FrameHandler = null;
                    Interlocked.Exchange(ref pipeline.FrameErrorStreak, 0);
                }

                if (TryCreateDecoderLocked(pipeline, out var error))
                {
                    Log.Video.Notice($"decoder_create stream={pipeline.StreamId} reason=recreate");
                    StartWorkersLocked();
                }
                else
                {
                    Log.Video.Fault($"decoder_create_fail stream={pipeline.StreamId} reason=recreate {LogErrorFields.Fields(error)}");
                    // A failed rebuild joins the normal retry backoff.
                    _decoderRetryFailures++;
                    ScheduleDecoderRetryLocked();
                }
            }
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=decoder_recreate " + LogErrorFields.Fields(ex));
        }
        finally
        {
            if (publishHealth)
            {
                PublishOutputHealth();
            }
        }
    }

    private void ConfigureVideoPipelines(StreamMode mode, Action? onModeSwitched = null)
    {
        long outputSeq;
        bool outputHealthy;
        string outputStatus;
        OutputRecoveryState outputRecovery;
        lock (_pipelineLock)
        {
            // The mode is written first so frame guards start rejecting streams that the new mode
            // does not contain.
            Volatile.Write(ref _streamModeValue, (int)mode);
            ReclaimOrphanedDecodersLocked();
            _udpReceiver?.SetStreamMode(mode);
            // The callback runs after the receiver mode change and before teardown; the mode
            // dialog uses it to send its acceptance.
            onModeSwitched?.Invoke();

            // Every worker is asked to stop before any is waited on, so they wind down in parallel
            // rather than one after another.
            foreach (var pipeline in _pipelines.Values)
            {
                pipeline.Worker?.RequestStop();
                pipeline.Output?.RequestStop();
            }
            foreach (var pipeline in _pipelines.Values)
            {
                TeardownPipelineLocked(pipeline);
            }
            _pipelines.Clear();

            foreach (var sender in _spoutSenders.Values)
            {
                sender.ErrorOccurred -= OnSpoutError;
                sender.Dispose();
            }
            _spoutSenders = new Dictionary<byte, SpoutSender>();

            // During GPU recovery only the mode is recorded; RunGpuRecovery builds outputs for it
            // later.
            if (IsGpuOutputSuspended)
            {
                Log.Video.Notice("pipeline_configure result=deferred reason=gpu_recovering mode=" + StreamModeExtensions.ToWireString(mode));
            }
            else
            {
                BuildOutputsLocked(mode);
            }
            _mainWindow?.ShowPreviewPlaceholders(_udpReceiver?.CurrentEpoch ?? 0, true);
            StartWorkersLocked();
            // Health is computed and numbered under the same lock as the rebuild, then applied
            // together with the stats reset and mode flag on the UI thread.
            outputHealthy = ComputeOutputHealthLocked(mode, out outputStatus, out outputRecovery);
            outputSeq = ++_outputHealthSeq;
        }

        EnqueueOnUi(() =>
        {
            if (_mainWindow is not null)
            {
                _mainWindow.ViewModel.ResetVideoStats();
                ApplyOutputHealth(outputSeq, outputHealthy, outputStatus, outputRecovery);
                _mainWindow.ViewModel.IsRawMode = mode == StreamMode.Raw;
            }
        });
        Log.Video.Notice($"pipeline_configure mode={StreamModeExtensions.ToWireString(mode)} "
            + $"streams={string.Join(",", StreamModeExtensions.VideoStreamIds(mode))} healthy={outputHealthy}");
    }

    private void BuildOutputsLocked(StreamMode mode)
    {
        // Device and generation are read once so all senders built here are tied to the same
        // device.
        nint device = D3D11DeviceManager.Device;
        long generation = D3D11DeviceManager.Generation;
        ResetSpoutErrorState();

        var senders = new Dictionary<byte, SpoutSender>();
        string baseName = CurrentSpoutBaseName;
        foreach (byte streamId in StreamModeExtensions.VideoStreamIds(mode))
        {
            // A sender is kept even if initialization throws, so health reporting can list it
            // through IsAvailable.
            var sender = new SpoutSender();
            sender.ErrorOccurred += OnSpoutError;
            try
            {
                string name = SpoutSenderNameFor(streamId, baseName);
                sender.Initialize(device, name, generation);
                Log.Spout.Notice($"syphon_configure stream={streamId} name={Log.Hash(name)} "
                    + $"available={sender.IsAvailable}");
            }
            catch (Exception ex)
            {
                Log.Spout.Error($"syphon_publish_fail reason=init stream={streamId} {LogErrorFields.Fields(ex)}");
            }
            senders[streamId] = sender;
        }
        _spoutSenders = senders;

        bool anyFailed = false;
        foreach (byte streamId in StreamModeExtensions.VideoStreamIds(mode))
        {
            var pipeline = new StreamPipeline(streamId);
            // The output worker is started before the decoder is created, so a decoded frame
            // always has a destination.
            pipeline.Output = StartOutputWorker(pipeline);
            if (TryCreateDecoderLocked(pipeline, out var error))
            {
                Log.Video.Notice($"decoder_create stream={streamId}");
            }
            else
            {
                Log.Video.Fault($"decoder_create_fail stream={streamId} {LogErrorFields.Fields(error)}");
                anyFailed = true;
            }
            _pipelines[streamId] = pipeline;
        }
        // Any failed decoder counts as one failure and starts the retry backoff.
        if (anyFailed)
        {
            _decoderRetryFailures++;
            ScheduleDecoderRetryLocked();
        }
    }

    private bool ComputeOutputHealthLocked(StreamMode mode, out string statusText, out OutputRecoveryState recovery)
    {
        var phase = (GpuRecoveryPhase)Volatile.Read(ref _gpuPhase);
        if (phase == GpuRecoveryPhase.Recovering || phase == GpuRecoveryPhase.RetryWait)
        {
            recovery = OutputRecoveryState.Recovering;
            int attempts = Volatile.Read(ref _gpuRecoveryAttempts);
            // Example: attempts = 2 in RetryWait shows 3/8, the next try; Recovering before the
            // first increment shows 1/8.
            int shownAttempt = phase == GpuRecoveryPhase.RetryWait ? attempts + 1 : Math.Max(1, attempts);
            statusText = "GPU デバイスが失われました — 映像の出力を作り直しています"
                + $"（{shownAttempt}/{GpuRecoveryMaxAttempts} 回目）";
            return false;
        }
        if (phase == GpuRecoveryPhase.GaveUp)
        {
            recovery = OutputRecoveryState.Failed;
            statusText = "GPU デバイスを復旧できませんでした（映像の表示と Spout 出力は止まっています）— アプリを再起動してください";
            return false;
        }

        recovery = OutputRecoveryState.None;
        var problems = new List<string>();
        string baseName = CurrentSpoutBaseName;
        var senders = _spoutSenders;
        long now = Environment.TickCount64;
        foreach (byte streamId in StreamModeExtensions.VideoStreamIds(mode))
        {
            bool decoderReady = _pipelines.TryGetValue(streamId, out var pipeline) && pipeline.Decoder is not null;
            bool spoutReady = senders.TryGetValue(streamId, out var sender) && sender.IsAvailable;
            // A stalled output is reported even when its decoder and sender are fine.
            if (pipeline is not null && (pipeline.Output?.IsStalled(now)).GetValueOrDefault())
            {
                problems.Add(streamId switch
                {
                    1 => "映像の出力が止まっています（Player A の Spout・プレビューが応答しません）",
                    2 => "映像の出力が止まっています（Player B の Spout・プレビューが応答しません）",
                    _ => "映像の出力が止まっています（Spout・プレビューが応答しません）",
                });
            }
            if (!decoderReady)
            {
                string text = streamId switch
                {
                    1 => "H.265デコーダを初期化できません（Player A）",
                    2 => "H.265デコーダを初期化できません（Player B）",
                    _ => "H.265デコーダを初期化できません（Native の FFmpeg DLL を確認）",
                };
                problems.Add(text + (_decoderRetryScheduled ? "— 自動で再試行しています" : string.Empty));
            }
            if (!spoutReady)
            {
                problems.Add("Spout \"" + SpoutSenderNameFor(streamId, baseName) + "\" を初期化できません");
            }
        }
        // An empty list gives an empty status text and reports healthy.
        statusText = string.Join(" / ", problems);
        return problems.Count == 0;
    }

    /// <summary>
    /// Stream 0 uses the base name, and streams 1 and 2 add " A" and " B".
    /// </summary>
    private static string SpoutSenderNameFor(byte streamId, string baseName) => streamId switch
    {
        1 => baseName + " A",
        2 => baseName + " B",
        _ => baseName,
    };

    private string CurrentSpoutBaseName =>
        !string.IsNullOrWhiteSpace(_settingsViewModel?.SpoutSenderName)
            ? _settingsViewModel.SpoutSenderName
            : "StreamMix Display";

    private void StartWorkersLocked()
    {
        // Each start first disposes finished orphans and arms a decoder retry if any pipeline
        // lacks one.
        ReclaimOrphanedDecodersLocked();
        ScheduleDecoderRetryLocked();
        UdpReceiver? receiver = _udpReceiver;
        if (receiver is null || !receiver.IsRunning)
        {
            return;
        }
        // Workers are not started when the receiver's mode and the pipelines' mode disagree, since
        // the channels would not match the pipelines.
        if (receiver.CurrentStreamMode != CurrentPipelineMode)
        {
            Log.Video.Error($"pipeline_configure result=fail reason=mode_mismatch "
                + $"mode={StreamModeExtensions.ToWireString(CurrentPipelineMode)} "
                + $"receiver_mode={StreamModeExtensions.ToWireString(receiver.CurrentStreamMode)}");
            return;
        }
        foreach (var pipeline in _pipelines.Values)
        {
            // Only pipelines with a decoder but no worker get one, so repeated calls do not start
            // duplicates.
            if (pipeline.Decoder is not null && pipeline.Worker is null)
            {
                pipeline.Worker = new DecodePipelineWorker(receiver.GetChannelReader(pipeline.StreamId), pipeline.Decoder);
                pipeline.Worker.Start();
            }
        }
    }

    private void RememberOrphanedDecoderLocked(IVideoDecoder decoder, Task? workerTask)
    {
        // Past the cap the decoder is no longer tracked and is never disposed; only the drop is
        // counted.
        if (_orphanedDecoders.Count >= MaxOrphanedDecoders)
        {
            _orphanedDecodersDropped++;
            Log.Video.Error($"decoder_orphaned action=dropped max={MaxOrphanedDecoders} "
                + $"total={_orphanedDecodersDropped}");
            return;
        }
        _orphanedDecoders.Add((decoder, workerTask));
    }

    private void ReclaimOrphanedDecodersLocked()
    {
        // Iterates backwards so RemoveAt does not skip entries; an entry without a task is
        // disposed at once.
        for (int i = _orphanedDecoders.Count - 1; i >= 0; i--)
        {
            var (decoder, workerTask) = _orphanedDecoders[i];
            if (workerTask is null || workerTask.IsCompleted)
            {
                _orphanedDecoders.RemoveAt(i);
                try
                {
                    decoder.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Video.Error("decoder_orphaned action=dispose_fail " + LogErrorFields.Fields(ex));
                }
            }
        }
    }

    /// <summary>
    /// Stops all decode workers, leaving each pipeline's decoder in place for the next session
    /// unless its worker got stuck.
    /// </summary>
    private void DisposeWorkersLocked()
    {
        foreach (var pipeline in _pipelines.Values)
        {
            pipeline.Worker?.RequestStop();
        }
        foreach (var pipeline in _pipelines.Values)
        {
            if (pipeline.Worker is null)
            {
                continue;
            }
            var worker = pipeline.Worker;
            bool stopped = worker.DisposeAndWait(TimeSpan.FromSeconds(5));
            pipeline.Worker = null;
            // A stuck worker may still be using its decoder, so the decoder is parked as an orphan
            // and the pipeline left empty for a retry to fill.
            if (!stopped && pipeline.Decoder is not null)
            {
                Log.Video.Error($"decoder_orphaned stream={pipeline.StreamId} reason=worker_stuck "
                    + "action=recreate_next_session");
                if (pipeline.FrameHandler is not null)
                {
                    pipeline.Decoder.OnFrameDecoded -= pipeline.FrameHandler;
                }
                RememberOrphanedDecoderLocked(pipeline.Decoder, worker.WorkerTask);
                pipeline.Decoder = null;
                pipeline.FrameHandler = null;
            }
        }
        // Queued output is dropped after the decode workers stop, so no old frame is sent after
        // the session ends.
        QuiesceOutputsLocked();
        ScheduleDecoderRetryLocked();
    }

    /// <summary>出力ワーカーの待ちフレームを捨て、アイドルになるまで待つ。止まらない出力は作り直す。</summary>
    private void QuiesceOutputsLocked()
    {
        foreach (var pipeline in _pipelines.Values)
        {
            // Pending frames are dropped on all outputs before any wait, so the wait only covers
            // frames already being processed.
            pipeline.Output?.DropPending();
        }
        long start = Environment.TickCount64;
        // One deadline is shared by all outputs, so the whole wait stays within
        // OutputWorkerStopTimeout however many streams there are.
        long deadline = start + (long)OutputWorkerStopTimeout.TotalMilliseconds;
        foreach (var pipeline in _pipelines.Values)
        {
            var output = pipeline.Output;
            if (output is null)
            {
                continue;
            }
            long remaining = Math.Max(0L, deadline - Environment.TickCount64);
            if (output.WaitIdle(TimeSpan.FromMilliseconds(remaining)))
            {
                continue;
            }
            long waited = Environment.TickCount64 - start;
            ReclaimAbandonedOutputsLocked();
            // At the cap the stuck worker is kept in place instead of being replaced.
            if (_abandonedOutputs.Count >= MaxAbandonedOutputs)
            {
                Log.Video.Error($"output_worker_stuck stream={pipeline.StreamId} action=session_end wait_ms={waited} result=kept "
                    + $"max={MaxAbandonedOutputs}");
            }
            else
            {
                // Otherwise the stuck worker is abandoned and replaced so the pipeline keeps a
                // working output.
                output.RequestStop();
                AbandonOutputLocked(output, "session_end", waited);
                pipeline.Output = StartOutputWorker(pipeline);
            }
        }
    }

    private FrameOutputWorker StartOutputWorker(StreamPipeline pipeline)
    {
        // The worker calls OutputFrame for each frame it takes from its queue.
        var worker = new FrameOutputWorker(pipeline.StreamId, frame => OutputFrame(pipeline, frame), OutputStallThreshold);
        worker.StallChanged += OnOutputStallChanged;
        worker.Start();
        return worker;
    }

    private void OnOutputStallChanged()
    {
        // Health is published from the pool rather than the thread that raised the event, since
        // publishing takes _pipelineLock.
        Task.Run(() =>
        {
            try
            {
                PublishOutputHealth();
            }
            catch (Exception ex)
            {
                Log.App.Error("crash_unhandled source=output_stall_notify " + LogErrorFields.Fields(ex));
            }
        });
    }

    private void StopOutputLocked(StreamPipeline pipeline, string action)
    {
        var output = pipeline.Output;
        if (output is null)
        {
            return;
        }
        // The pipeline loses its output before the wait, whether or not the worker stops.
        pipeline.Output = null;
        long start = Environment.TickCount64;
        if (output.StopAndWait(OutputWorkerStopTimeout))
        {
            return;
        }
        AbandonOutputLocked(output, action, Environment.TickCount64 - start);
    }

    private void AbandonOutputLocked(FrameOutputWorker output, string action, long waitedMs)
    {
        Log.Video.Error($"output_worker_stuck stream={output.StreamId} action={action} wait_ms={waitedMs}");
        // Finished entries are dropped before adding, so the list only holds workers that are
        // still running.
        ReclaimAbandonedOutputsLocked();
        _abandonedOutputs.Add(output);
    }

    private void ReclaimAbandonedOutputsLocked()
    {
        for (int i = _abandonedOutputs.Count - 1; i >= 0; i--)
        {
            if (_abandonedOutputs[i].Completion.IsCompleted)
            {
                _abandonedOutputs.RemoveAt(i);
            }
        }
    }

    private void FlushDecodersLocked()
    {
        foreach (var pipeline in _pipelines.Values)
        {
            var decoder = pipeline.Decoder;
            if (decoder is null)
            {
                continue;
            }
            // The handler is detached while the decoder flushes, so frames drained by Flush are
            // not output; finally reattaches it even when Flush throws.
            var handler = pipeline.FrameHandler;
            if (handler is not null)
            {
                decoder.OnFrameDecoded -= handler;
            }
            try
            {
                decoder.Flush();
            }
            catch (Exception ex)
            {
                Log.Video.Error($"decoder_reset result=fail stream={pipeline.StreamId} reason=flush {LogErrorFields.Fields(ex)}");
            }
            finally
            {
                if (handler is not null)
                {
                    decoder.OnFrameDecoded += handler;
                }
            }
        }
    }

    private void TeardownPipelineLocked(StreamPipeline pipeline)
    {
        // Order: the decode worker stops first, then the output worker, then the decoder is
        // flushed and disposed only if its worker stopped.
        var worker = pipeline.Worker;
        bool workerStopped = true;
        if (worker is not null)
        {
            workerStopped = worker.DisposeAndWait(TimeSpan.FromSeconds(5));
            pipeline.Worker = null;
        }
        StopOutputLocked(pipeline, "teardown");
        if (pipeline.Decoder is not null)
        {
            if (pipeline.FrameHandler is not null)
            {
                pipeline.Decoder.OnFrameDecoded -= pipeline.FrameHandler;
            }
            if (workerStopped)
            {
                try
                {
                    pipeline.Decoder.Flush();
                    pipeline.Decoder.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Video.Error($"decoder_reset result=fail stream={pipeline.StreamId} reason=teardown {LogErrorFields.Fields(ex)}");
                }
            }
            else
            {
                Log.Video.Error($"decoder_orphaned stream={pipeline.StreamId} reason=worker_stuck "
                    + "action=teardown");
                RememberOrphanedDecoderLocked(pipeline.Decoder, worker?.WorkerTask);
            }
            pipeline.Decoder = null;
        }
        pipeline.FrameHandler = null;
    }

    // ── スリープ抑止 ──

    private void PreventSleep(ulong epoch)
    {
        DispatcherQueue? dispatcher = _mainWindow?.DispatcherQueue;
        if (dispatcher is null)
        {
            return;
        }
        EnqueueOnUi(dispatcher, () =>
        {
            // Requests are not stacked: a second connect while the display is already held does
            // nothing.
            if (_sleepPrevented)
            {
                return;
            }
            if (_udpReceiver?.IsAttemptLive(epoch) != true)
            {
                return;
            }
            try
            {
                _displayRequest ??= new DisplayRequest();
                _displayRequest.RequestActive();
                _sleepPrevented = true;
            }
            catch (Exception ex)
            {
                Log.App.Error("crash_unhandled source=prevent_sleep " + LogErrorFields.Fields(ex));
            }
        });
    }

    private void AllowSleep(ulong? epoch = null)
    {
        DispatcherQueue? dispatcher = _mainWindow?.DispatcherQueue;
        if (dispatcher is null)
        {
            return;
        }
        EnqueueOnUi(dispatcher, () =>
        {
            if (!_sleepPrevented)
            {
                return;
            }
            // With an epoch given, the request is kept if a different attempt is now live, so a
            // late end of an old attempt does not let the display sleep during a new one.
            if (epoch.HasValue)
            {
                UdpReceiver? receiver = _udpReceiver;
                if (receiver is not null && receiver.CurrentEpoch != epoch.Value && receiver.IsAttemptLive(receiver.CurrentEpoch))
                {
                    return;
                }
            }
            _sleepPrevented = false;
            try
            {
                _displayRequest?.RequestRelease();
            }
            catch (Exception ex)
            {
                Log.App.Error("crash_unhandled source=allow_sleep " + LogErrorFields.Fields(ex));
            }
        });
    }

    // ── 終了 ──

    private void Shutdown()
    {
        Log.App.Notice("lifecycle event=shutdown action=start");
        // Services that use the network stop first, then discovery and the receiver, so no new
        // attempt or callback starts while pipelines are torn down.
        _localVideo?.Dispose();
        _invidious?.Dispose();
        try
        {
            RelayDiskCache.PurgeOnExit(null);
        }
        catch (Exception ex)
        {
            Log.LocalVideo.Error("relay_cache_fail stage=exit_purge " + LogErrorFields.Fields(ex) + " occurrences=1");
        }

        _statsPollTimer?.Stop();
        _statsPollTimer = null;
        _browseSuspendedByUser = true;
        Interlocked.Increment(ref _discoveryGeneration);
        _discoveryTimeoutTimer?.Dispose();
        _discoveryTimeoutTimer = null;
        _udpReceiver?.StopAutoReconnect("shutdown");
        _udpReceiver?.Stop();

        lock (_pipelineLock)
        {
            // Set under _pipelineLock so that any recovery or retry that takes the lock afterwards
            // sees it and builds nothing.
            _shuttingDown = true;
            _decoderRetryTimer?.Dispose();
            _decoderRetryTimer = null;
            lock (_gpuLock)
            {
                // Bumping the timer generation makes an already fired recovery callback return as
                // stale.
                _gpuRecoveryTimerGen++;
                _gpuRecoveryTimer?.Dispose();
                _gpuRecoveryTimer = null;
            }
            foreach (var pipeline in _pipelines.Values)
            {
                pipeline.Worker?.RequestStop();
                pipeline.Output?.RequestStop();
            }
            foreach (var pipeline in _pipelines.Values)
            {
                TeardownPipelineLocked(pipeline);
            }
            _pipelines.Clear();
        }

        if (_oscServer is not null)
        {
            _oscServer.StateChanged -= OnOscStateChanged;
        }
        _oscServer?.Dispose();
        _mdnsDiscovery?.Dispose();
        try { _mainWindow?.Preview?.Dispose(); } catch { }
        try { _mainWindow?.PreviewA?.Dispose(); } catch { }
        try { _mainWindow?.PreviewB?.Dispose(); } catch { }

        // Senders are disposed before the device is released, since they were created on it.
        foreach (var sender in _spoutSenders.Values)
        {
            sender.ErrorOccurred -= OnSpoutError;
            sender.Dispose();
        }

        // 復旧処理が GPU に触っている間はデバイスを解放しない
        if (!SpinWait.SpinUntil(() => Volatile.Read(ref _gpuRecoveryBusy) == 0, TimeSpan.FromSeconds(15)))
        {
            Log.App.Error("lifecycle event=shutdown action=release_device reason=gpu_recovery_busy");
        }

        // Abandoned output workers still hold device resources, so each gets up to
        // OutputWorkerStopTimeout to finish before the device is released.
        Task[] pending;
        lock (_pipelineLock)
        {
            ReclaimAbandonedOutputsLocked();
            pending = _abandonedOutputs.Select(w => w.Completion).ToArray();
        }
        if (pending.Length != 0 && !Task.WaitAll(pending, OutputWorkerStopTimeout))
        {
            Log.App.Error($"lifecycle event=shutdown action=release_device reason=output_worker_stuck count={pending.Length}");
        }
        D3D11DeviceManager.Release();

        // Released directly rather than through AllowSleep, because UI callbacks queued now may
        // never run.
        if (_sleepPrevented)
        {
            _sleepPrevented = false;
            try { _displayRequest?.RequestRelease(); } catch { }
        }
        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
        Log.App.Notice("lifecycle event=shutdown action=completed");
        FileLog.Shared.FlushBeforeExit();
    }

    // ── 例外 ──

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        Log.App.Error("crash_unhandled source=ui_suppressed " + LogErrorFields.Fields(e.Exception));
        FileLog.Shared.FlushNow();
        // These exception types are left unhandled and the process is allowed to end; all other UI
        // exceptions are logged and suppressed.
        if (e.Exception is OutOfMemoryException || e.Exception is AccessViolationException
            || e.Exception is System.Runtime.InteropServices.SEHException || e.Exception is StackOverflowException)
        {
            e.Handled = false;
            return;
        }
        WriteCrashLog("UI thread (suppressed)", e.Exception?.ToString() ?? e.Message);
        e.Handled = true;
    }

    private void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        var ex = e.ExceptionObject as Exception;
        // Logged and flushed at once, since the process may be terminating.
        Log.App.Fault($"crash_unhandled source=appdomain terminating={e.IsTerminating} {LogErrorFields.Fields(ex)}");
        FileLog.Shared.FlushNow();
        WriteCrashLog($"AppDomain (terminating={e.IsTerminating})",
            ex?.ToString() ?? e.ExceptionObject?.ToString() ?? "(null)");
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.App.Fault("crash_unhandled source=unobserved_task " + LogErrorFields.Fields(e.Exception));
        FileLog.Shared.FlushNow();
        WriteCrashLog("UnobservedTaskException", e.Exception?.ToString() ?? "(null)");
        // Marking it observed keeps the exception from escalating after it has been logged.
        e.SetObserved();
    }

    /// <summary>
    /// Returns "-" for null or empty, otherwise at most the first 16 characters.
    /// </summary>
    private static string Short16(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "-";
        }
        return value.Length > 16 ? value.Substring(0, 16) : value;
    }

    internal static void WriteCrashLog(string source, string detail)
    {
        // Appends to crash.log under the local app data folder and ignores any failure, since it
        // runs on error paths.
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StreamMixDisplay");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}{Environment.NewLine}{detail}{Environment.NewLine}{Environment.NewLine}",
                Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Per-stream state: decoder, decode worker, output worker and the handler linking decoder to
    /// output. Fields are public so they can be swapped under _pipelineLock, and FrameErrorStreak
    /// is a field so Interlocked can update it.
    /// </summary>
    private sealed class StreamPipeline
    {
        public readonly byte StreamId;
        public IVideoDecoder? Decoder;
        public DecodePipelineWorker? Worker;
        public FrameOutputWorker? Output;
        public Action<DecodedFrame>? FrameHandler;
        public int FrameErrorStreak;
        public long LastDisplayedEpoch;

        public StreamPipeline(byte streamId)
        {
            StreamId = streamId;
        }
    }

    /// <summary>
    /// Where a loss report came from; used only in the log text.
    /// </summary>
    private enum GpuLossSource
    {
        Poll = 0,
        Present = 1,
        Spout = 2,
    }

    /// <summary>
    /// Healthy moves to Recovering on an accepted loss; Recovering moves to RetryWait after a
    /// failed attempt and back on the timer; success returns to Healthy, and reaching the attempt
    /// cap moves to GaveUp, which nothing leaves.
    /// </summary>
    private enum GpuRecoveryPhase
    {
        Healthy = 0,
        Recovering = 1,
        RetryWait = 2,
        GaveUp = 3,
    }
}
