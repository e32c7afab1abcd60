/*
 * Holds the receiver window's display state and turns discovery, connection, video statistics,
 * reconnect, GPU recovery and version events into observable properties and status texts for
 * binding. The CommunityToolkit generators build a public property with change notification from
 * each [ObservableProperty] field, and a command from each [RelayCommand] method. Commands change
 * state directly and then raise an event for their handlers. The public On/Set/Apply/Update
 * methods route their changes through DispatchToUI. Most displayed texts and indicators are
 * computed from several fields, so each field's attributes name the computed properties that must
 * be re-notified when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using StreamMixDisplay.Network;
using StreamMixDisplay.Utilities;
using System;
using System.Collections.ObjectModel;

namespace StreamMixDisplay.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Must be set before the public update methods have any effect: while it is null, DispatchToUI
    /// drops every action without running it.
    /// </summary>
    public DispatcherQueue? Dispatcher { get; set; }

    /// <summary>
    /// Runs the action inline when already on the dispatcher's thread, so nested calls such as
    /// ResetVideoStats inside another dispatched update apply immediately and in order. From any
    /// other thread it queues the action instead, so the change lands later.
    /// </summary>
    private void DispatchToUI(Action action)
    {
        if (Dispatcher is null)
        {
            return;
        }
        if (Dispatcher.HasThreadAccess)
        {
            RunGuarded(action);
        }
        else
        {
            Dispatcher.TryEnqueue(() => RunGuarded(action));
        }
    }

    // Contain anything a dispatched update throws so it cannot escape into the dispatcher loop,
    // leaving a trail in the log.
    private static void RunGuarded(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.App.Error("crash_unhandled source=ui_dispatch_main_vm " + LogErrorFields.Fields(ex));
            App.WriteCrashLog("UI dispatch (MainViewModel)", ex.ToString());
        }
    }

    /// <summary>
    /// The generated ConnectionState property re-notifies every derived text and indicator that
    /// reads it. It also re-queries both commands' CanExecute, so the buttons enable and disable as
    /// the state moves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStateText))]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    [NotifyPropertyChangedFor(nameof(IsSearching))]
    [NotifyPropertyChangedFor(nameof(IsAbortableProgress))]
    [NotifyPropertyChangedFor(nameof(CanAbortConnection))]
    [NotifyPropertyChangedFor(nameof(AbortButtonText))]
    [NotifyPropertyChangedFor(nameof(IpadIndicator))]
    [NotifyPropertyChangedFor(nameof(IpadIndicatorText))]
    [NotifyCanExecuteChangedFor(nameof(DisconnectCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelConnectionCommand))]
    private ConnectionState _connectionState;

    /// <summary>
    /// Feeds the Connected status suffix, both indicators, the live badge and the placeholder. The
    /// iPad side reads it through IsPeerVideoSilent, while the Spout indicator, badge and
    /// placeholder read it directly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPeerVideoSilent))]
    [NotifyPropertyChangedFor(nameof(ConnectionStateText))]
    [NotifyPropertyChangedFor(nameof(IpadIndicator))]
    [NotifyPropertyChangedFor(nameof(IpadIndicatorText))]
    [NotifyPropertyChangedFor(nameof(SpoutIndicator))]
    [NotifyPropertyChangedFor(nameof(SpoutIndicatorText))]
    [NotifyPropertyChangedFor(nameof(LiveBadgeText))]
    [NotifyPropertyChangedFor(nameof(VideoPlaceholderTitle))]
    [NotifyPropertyChangedFor(nameof(VideoPlaceholderDetail))]
    private bool _isVideoSilent;

    // Recovery overrides the indicators to say "recovering"/"failed" instead of "video lost": a
    // rebuild that fails leaves the output stopped with no frames and would otherwise read as a
    // link outage.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStateText))]
    [NotifyPropertyChangedFor(nameof(IpadIndicator))]
    [NotifyPropertyChangedFor(nameof(IpadIndicatorText))]
    [NotifyPropertyChangedFor(nameof(SpoutIndicator))]
    [NotifyPropertyChangedFor(nameof(SpoutIndicatorText))]
    [NotifyPropertyChangedFor(nameof(VideoPlaceholderTitle))]
    [NotifyPropertyChangedFor(nameof(VideoPlaceholderDetail))]
    [NotifyPropertyChangedFor(nameof(IsPeerVideoSilent))]
    private OutputRecoveryState _outputRecovery;

    // Only "video silent" means the image is frozen or missing.
    // During recovery the placeholder explains the GPU rebuild instead.
    public bool IsPeerVideoSilent => IsVideoSilent && OutputRecovery == OutputRecoveryState.None;

    /// <summary>
    /// Switching raw mode off runs OnIsRawModeChanged, which blanks both per-player statistics.
    /// </summary>
    [ObservableProperty]
    private bool _isRawMode;

    /// <summary>
    /// The A and B fields hold per-player figures, filled by UpdateRawStats through its isPlayerA
    /// flag or by ApplyStreamFps for stream ids 1 and 2.
    /// </summary>
    [ObservableProperty]
    private string _rawResolutionA = "–";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RawFpsTextA))]
    private double _rawFpsA;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RawFpsTextA))]
    private double _rawDropPercentA;

    [ObservableProperty]
    private string _rawResolutionB = "–";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RawFpsTextB))]
    private double _rawFpsB;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RawFpsTextB))]
    private double _rawDropPercentB;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PeerInterfaceText))]
    [NotifyPropertyChangedFor(nameof(HasPeerInterface))]
    private string? _peerInterfaceName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PeerInterfaceText))]
    private string? _peerInterfaceType;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVersionWarning))]
    private bool _isVersionMismatch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVersionWarning))]
    private string _versionWarningText = string.Empty;

    /// <summary>
    /// Set to true only by SetVersionMismatch when the peer's protocol is newer; the legacy warning
    /// and ClearVersionWarning reset it.
    /// </summary>
    [ObservableProperty]
    private bool _isSelfUpdateRequired;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSpoutError))]
    private string _spoutErrorText = string.Empty;

    /// <summary>
    /// A notice counts as showing exactly when a cause is set; the notice text fields are not
    /// consulted.
    /// </summary>
    public bool HasReconnectNotice => ReconnectNoticeCause.HasValue;

    /// <summary>
    /// Adds the drop share only once it reaches 1%: fps 29.97 with drop 0.4 gives "30.0 fps", and
    /// with drop 2.6 gives "30.0 fps (drop 3%)".
    /// </summary>
    private static string FormatFps(double fps, double dropPercent) =>
        dropPercent >= 1.0 ? $"{fps:F1} fps (drop {dropPercent:F0}%)" : $"{fps:F1} fps";

    public string RawFpsTextA => FormatFps(RawFpsA, RawDropPercentA);
    public string RawFpsTextB => FormatFps(RawFpsB, RawDropPercentB);

    public string FpsText => FormatFps(Fps, DropPercent);

    /// <summary>
    /// Switches unit at 1000 kbps: 1500 gives "1.5 Mbps" and 850 gives "850 kbps".
    /// </summary>
    public string BitrateText => BitrateKbps >= 1000.0 ? $"{BitrateKbps / 1000.0:F1} Mbps" : $"{BitrateKbps:F0} kbps";

    /// <summary>
    /// True for a protocol mismatch or any non-empty warning text, so the legacy warning still
    /// shows even though it clears IsVersionMismatch.
    /// </summary>
    public bool HasVersionWarning => IsVersionMismatch || !string.IsNullOrEmpty(VersionWarningText);
    public bool HasSpoutError => !string.IsNullOrEmpty(SpoutErrorText);

    /// <summary>True while the receiver is looking for or connecting to an iPad.</summary>
    public bool IsSearching => ConnectionState is ConnectionState.Searching or ConnectionState.Connecting;

    /// <summary>
    /// While Connecting, a non-empty ConnectingDetailText replaces the default text. While
    /// Connected, the name is followed by the IP in parentheses when one is known, then by at most
    /// one suffix, with a degraded link taking precedence over silent video. Error shows
    /// ErrorMessage as is.
    /// </summary>
    public string ConnectionStateText => ConnectionState switch
    {
        ConnectionState.Idle => "未接続",
        ConnectionState.Searching => "検索中…",
        ConnectionState.Connecting => string.IsNullOrEmpty(ConnectingDetailText) ? "接続中…" : ConnectingDetailText!,
        ConnectionState.Connected => (string.IsNullOrEmpty(SenderIp)
            ? "接続済み: " + SenderName
            : $"接続済み: {SenderName} ({SenderIp})") + (
            IsLinkDegraded ? "（不安定 - 受信が途絶しています）" :
            IsPeerVideoSilent ? "（映像が届いていません）" : string.Empty),
        ConnectionState.Disconnected => "切断されました",
        ConnectionState.Reconnecting => ReconnectAttemptNumber > 0 ? $"再接続中… (#{ReconnectAttemptNumber})" : "再接続中…",
        ConnectionState.Timeout => "接続タイムアウト",
        ConnectionState.Error => ErrorMessage,
        _ => "不明",
    };

    /// <summary>
    /// Only Connected can light the iPad indicator. A degraded link or silent peer video turns it
    /// Degraded, and a GPU recovery masks the silent-video case through IsPeerVideoSilent.
    /// </summary>
    public IndicatorState IpadIndicator =>
        ConnectionState == ConnectionState.Connected
            ? (IsLinkDegraded || IsPeerVideoSilent ? IndicatorState.Degraded : IndicatorState.Active)
            : IndicatorState.Inactive;

    /// <summary>
    /// In Degraded, a degraded link is named before missing video, matching the status text's
    /// precedence.
    /// </summary>
    public string IpadIndicatorText => IpadIndicator switch
    {
        IndicatorState.Active => "接続中",
        IndicatorState.Degraded => IsLinkDegraded ? "受信途絶中" : "映像が途絶しています",
        _ => "未接続",
    };

    /// <summary>
    /// Recovery state wins over output and video state: Recovering shows Degraded and Failed shows
    /// Inactive even while Spout is marked active. Otherwise inactive output is Inactive, and
    /// active output with silent video is Degraded.
    /// </summary>
    public IndicatorState SpoutIndicator => OutputRecovery switch
    {
        OutputRecoveryState.Recovering => IndicatorState.Degraded,
        OutputRecoveryState.Failed => IndicatorState.Inactive,
        _ => !IsSpoutActive ? IndicatorState.Inactive
            : IsVideoSilent ? IndicatorState.Degraded
            : IndicatorState.Active,
    };

    /// <summary>
    /// Degraded reads as GPU recovery only while recovering; in every other case it came from
    /// silent video.
    /// </summary>
    public string SpoutIndicatorText => SpoutIndicator switch
    {
        IndicatorState.Active => "出力中",
        IndicatorState.Degraded => OutputRecovery == OutputRecoveryState.Recovering ? "GPU 復旧中" : "映像が途絶しています",
        _ => "停止",
    };

    public IndicatorState OscIndicator => IsOscRunning ? IndicatorState.Active : IndicatorState.Inactive;

    /// <summary>
    /// Reads IsVideoSilent directly, so the badge shows the stopped text during a recovery as well.
    /// </summary>
    public string LiveBadgeText => IsVideoSilent ? "映像停止" : "LIVE";

    /// <summary>
    /// Uses the same precedence as SpoutIndicator: the recovery texts first, then silent video
    /// versus waiting for a stream. VideoPlaceholderDetail below follows the same order.
    /// </summary>
    public string VideoPlaceholderTitle => OutputRecovery switch
    {
        OutputRecoveryState.Recovering => "GPU を復旧しています…",
        OutputRecoveryState.Failed => "映像を表示できません",
        _ => IsVideoSilent ? "映像が届いていません" : "映像待機中...",
    };

    public string VideoPlaceholderDetail => OutputRecovery switch
    {
        OutputRecoveryState.Recovering => "GPU デバイスが失われたため、映像の出力を作り直しています（自動で戻ります）",
        OutputRecoveryState.Failed => "GPU デバイスを復旧できませんでした。アプリを再起動してください",
        _ => IsVideoSilent ? "受信はしていますが表示できるフレームがありません" : "iPadから配信が開始されると自動的に表示されます",
    };

    public bool IsConnected => ConnectionState == ConnectionState.Connected;

    /// <summary>True when the in-window CANCEL button applies: searching, connecting, reconnecting,
    /// or a reconnect notice is showing. Hides once connected — DISCONNECT takes over then.</summary>
    public bool IsAbortableProgress =>
        ConnectionState is ConnectionState.Searching or ConnectionState.Connecting or ConnectionState.Reconnecting
        || HasReconnectNotice;

    /// <summary>True when the abort button applies: also while connected, where it doubles as
    /// DISCONNECT.</summary>
    public bool CanAbortConnection => IsConnected || IsAbortableProgress;

    /// <summary>
    /// While connected with no notice, IsAbortableProgress is false and the button reads as
    /// disconnect. Any reconnect notice keeps it on cancel, even while connected.
    /// </summary>
    public string AbortButtonText => IsAbortableProgress ? "キャンセル" : "切断";

    public bool HasPeerInterface => !string.IsNullOrEmpty(PeerInterfaceName);

    /// <summary>
    /// Empty without a name. The type is appended in parentheses only when present, e.g. name "en0"
    /// and type "Wi-Fi" give "iPad: en0 (Wi-Fi)".
    /// </summary>
    public string PeerInterfaceText
    {
        get
        {
            if (string.IsNullOrEmpty(PeerInterfaceName))
            {
                return string.Empty;
            }
            return "iPad: " + PeerInterfaceName + (string.IsNullOrEmpty(PeerInterfaceType) ? string.Empty : " (" + PeerInterfaceType + ")");
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStateText))]
    private string _senderName = "–";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStateText))]
    private string _senderIp = string.Empty;

    /// <summary>
    /// Feeds the Connected suffix and the iPad indicator, where it takes precedence over silent
    /// video.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStateText))]
    [NotifyPropertyChangedFor(nameof(IpadIndicator))]
    [NotifyPropertyChangedFor(nameof(IpadIndicatorText))]
    private bool _isLinkDegraded;

    [ObservableProperty]
    private string _resolution = "–";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FpsText))]
    private double _fps;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FpsText))]
    private double _dropPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BitrateText))]
    private double _bitrateKbps;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStateText))]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStateText))]
    private int _reconnectAttemptNumber;

    /// <summary>
    /// A non-null cause means a reconnect notice is showing. It keeps the cancel command available,
    /// and the button on cancel, even outside the Searching, Connecting and Reconnecting states.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReconnectNotice))]
    [NotifyPropertyChangedFor(nameof(IsAbortableProgress))]
    [NotifyPropertyChangedFor(nameof(CanAbortConnection))]
    [NotifyPropertyChangedFor(nameof(AbortButtonText))]
    [NotifyCanExecuteChangedFor(nameof(CancelConnectionCommand))]
    private ReconnectCause? _reconnectNoticeCause;

    [ObservableProperty]
    private string _reconnectCauseText = string.Empty;

    [ObservableProperty]
    private string _reconnectActionText = string.Empty;

    [ObservableProperty]
    private string _reconnectHintText = string.Empty;

    /// <summary>
    /// Kept outside the observable fields so that a hint supplied before a Timeout notice arrives
    /// is remembered and applied when one does. ClearReconnectNotice drops it.
    /// </summary>
    private string? _reconnectTimeoutHint;

    /// <summary>
    /// Only shown while Connecting. SetHandshakePending fills it, and SetConnecting,
    /// ApplyReconnectNotice and OnHandshakeRejected clear it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStateText))]
    private string _connectingDetailText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OscIndicator))]
    private bool _isOscRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpoutIndicator))]
    [NotifyPropertyChangedFor(nameof(SpoutIndicatorText))]
    private bool _isSpoutActive;

    [ObservableProperty]
    private bool _isReceivingVideo;

    [ObservableProperty]
    private string _outputStatusText = string.Empty;

    /// <summary>
    /// Bound list of found senders. Within this class it is changed only by StartDiscovery and the
    /// dispatched discovery callbacks, and IndexOfSender keeps it free of duplicates.
    /// </summary>
    public ObservableCollection<DiscoveredSender> DiscoveredSenders { get; } = new();

    /// <summary>
    /// Each event is raised by its command only after the view model has updated its own state, so
    /// handlers already see the new state.
    /// </summary>
    public event Action? DiscoveryStartRequested;
    public event Action? DisconnectRequested;

    /// <summary>The in-window CANCEL button: abort whatever is in progress — searching,
    /// connecting, reconnecting, or a reconnect notice.</summary>
    public event Action? CancelRequested;

    public event Action<DiscoveredSender>? ConnectRequested;

    [RelayCommand]
    private void StartDiscovery()
    {
        ConnectionState = ConnectionState.Searching;
        ErrorMessage = string.Empty;
        ClearReconnectNotice();
        // Clearing the list here lets OnDiscoveryTimeout's empty-list check measure only this
        // search.
        DiscoveredSenders.Clear();
        DiscoveryStartRequested?.Invoke();
    }

    /// <summary>
    /// Enabled only while Connected. It resets the view to Idle before raising DisconnectRequested.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsConnected))]
    private void Disconnect()
    {
        ConnectionState = ConnectionState.Idle;
        SenderName = "–";
        SenderIp = string.Empty;
        ClearReconnectNotice();
        ResetVideoStats();
        PeerInterfaceName = null;
        PeerInterfaceType = null;
        DisconnectRequested?.Invoke();
    }

    /// <summary>
    /// Available during search, connect and reconnect, or while a notice shows. Unlike Disconnect,
    /// it also clears the attempt number and the error text.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsAbortableProgress))]
    private void CancelConnection()
    {
        ConnectionState = ConnectionState.Idle;
        SenderName = "–";
        SenderIp = string.Empty;
        ReconnectAttemptNumber = 0;
        ErrorMessage = string.Empty;
        ClearReconnectNotice();
        ResetVideoStats();
        PeerInterfaceName = null;
        PeerInterfaceType = null;
        CancelRequested?.Invoke();
    }

    /// <summary>
    /// isStillCurrent filters out stale timers, onTimedOut runs just before the error is set, and
    /// isBrowsing decides the still-searching suffix. A null isBrowsing is treated as still
    /// browsing.
    /// </summary>
    public void OnDiscoveryTimeout(Func<bool>? isStillCurrent = null, Action? onTimedOut = null, Func<bool>? isBrowsing = null)
    {
        DispatchToUI(() =>
        {
            // Discard a timeout that belongs to an earlier search/abort generation; a stale
            // timeout must not move a later attempt into Timeout.
            if (isStillCurrent is not null && !isStillCurrent())
            {
                return;
            }
            // A timeout applies only to a search that is still running and has found nothing; any
            // listed sender cancels it.
            if (ConnectionState != ConnectionState.Searching || DiscoveredSenders.Count > 0)
            {
                return;
            }
            // The hint records whether discovery is still running; stopping it is the caller's.
            onTimedOut?.Invoke();
            // isBrowsing is read after onTimedOut has run, so it reports discovery's state after
            // the caller's handling.
            ErrorMessage = "iPad が見つかりません。iPad で StreamMix が起動しているか、同じネットワークに接続しているかを確認してください"
                + ((isBrowsing?.Invoke() ?? true) ? "（探し続けています。見つかれば一覧に表示されます）" : string.Empty);
            ConnectionState = ConnectionState.Timeout;
        });
    }

    public void OnSearchStopped()
    {
        DispatchToUI(() =>
        {
            if (ConnectionState != ConnectionState.Searching)
            {
                // Searching ended some other way (a sender was discovered) or the attempt was
                // cancelled — do not land in a spurious Timeout.
                return;
            }
            ErrorMessage = string.Empty;
            ConnectionState = ConnectionState.Idle;
        });
    }

    /// <summary>
    /// Shows the chosen sender at once as Connecting; OnConnected later overwrites the name and IP
    /// with the values the connection reports.
    /// </summary>
    [RelayCommand]
    private void ConnectToSender(DiscoveredSender sender)
    {
        ConnectionState = ConnectionState.Connecting;
        SenderName = sender.Name;
        SenderIp = sender.Host;
        ClearReconnectNotice();
        ConnectRequested?.Invoke(sender);
    }

    public void OnSenderDiscovered(DiscoveredSender sender)
    {
        DispatchToUI(() =>
        {
            // Matches by instance name when both sides have one, and otherwise by display name.
            var index = IndexOfSender(sender.InstanceName, sender.Name);
            if (index < 0)
            {
                DiscoveredSenders.Add(sender);
            }
            else if (DiscoveredSenders[index] != sender)
            {
                // A re-announce: replace so a changed endpoint does not leave the stale contact
                // behind the deduplicated row.
                DiscoveredSenders[index] = sender;
            }
        });
    }

    public void OnSenderLost(string instanceName)
    {
        DispatchToUI(() =>
        {
            // Passing no fallback name means removal only matches on instance name, so an entry
            // without one is never removed here.
            var index = IndexOfSender(instanceName, null);
            if (index >= 0)
            {
                DiscoveredSenders.RemoveAt(index);
            }
        });
    }

    /// <summary>
    /// Returns the first matching index or -1. When both instance names are non-empty they alone
    /// decide, even if they differ while the display names match. Only when either instance name is
    /// empty does the display name compare, and a null or empty fallbackName then matches nothing.
    /// </summary>
    private int IndexOfSender(string instanceName, string? fallbackName)
    {
        for (var i = 0; i < DiscoveredSenders.Count; i++)
        {
            var existing = DiscoveredSenders[i];
            if (!string.IsNullOrEmpty(instanceName) && !string.IsNullOrEmpty(existing.InstanceName))
            {
                if (existing.InstanceName == instanceName)
                {
                    return i;
                }
            }
            else if (!string.IsNullOrEmpty(fallbackName) && existing.Name == fallbackName)
            {
                return i;
            }
        }
        return -1;
    }

    public void SetManualSenderName(string name)
    {
        DispatchToUI(() => { SenderName = name; });
    }

    /// <summary>
    /// Clears any handshake-pending detail so the default connecting text shows.
    /// </summary>
    public void SetConnecting()
    {
        DispatchToUI(() =>
        {
            ConnectingDetailText = string.Empty;
            ConnectionState = ConnectionState.Connecting;
        });
    }

    /// <summary>
    /// The notice is cleared before the state becomes Connected, so IsAbortableProgress is already
    /// false when Connected is raised and the button switches to disconnect.
    /// </summary>
    public void OnConnected(string name, string ip)
    {
        DispatchToUI(() =>
        {
            SenderName = name;
            SenderIp = ip;
            ClearReconnectNotice();
            ConnectionState = ConnectionState.Connected;
        });
    }

    public void UpdateStats(string resolution, double fps, double dropPercent, double bitrateKbps)
    {
        DispatchToUI(() =>
        {
            Resolution = resolution;
            Fps = fps;
            DropPercent = dropPercent;
            BitrateKbps = bitrateKbps;
        });
    }

    /// <summary>
    /// isPlayerA false routes the values to the B fields.
    /// </summary>
    public void UpdateRawStats(bool isPlayerA, string resolution, double fps, double dropPercent)
    {
        DispatchToUI(() =>
        {
            if (isPlayerA)
            {
                RawResolutionA = resolution;
                RawFpsA = fps;
                RawDropPercentA = dropPercent;
            }
            else
            {
                RawResolutionB = resolution;
                RawFpsB = fps;
                RawDropPercentB = dropPercent;
            }
        });
    }

    public void OnDisconnected()
    {
        DispatchToUI(() =>
        {
            ConnectionState = ConnectionState.Disconnected;
            SenderName = "–";
            // ResetVideoStats dispatches again, but it already runs on the dispatcher thread here,
            // so it executes inline before the interface fields are cleared.
            ResetVideoStats();
            PeerInterfaceName = null;
            PeerInterfaceType = null;
        });
    }

    /// <summary>
    /// Self-dispatching, so it can be called from any thread. It also clears the silent-video flag,
    /// which returns the video indicators to normal.
    /// </summary>
    public void ResetVideoStats()
    {
        DispatchToUI(() =>
        {
            Resolution = "–";
            Fps = 0;
            DropPercent = 0;
            BitrateKbps = 0;
            ResetRawStats();
            IsReceivingVideo = false;
            IsVideoSilent = false;
        });
    }

    /// <summary>
    /// Stream id 1 goes to player A, 2 to player B, and any other id, including 0, to the main
    /// figures. An fps of zero or below also blanks that stream's resolution.
    /// </summary>
    public void ApplyStreamFps(byte streamId, double fps, double dropPercent)
    {
        DispatchToUI(() =>
        {
            switch (streamId)
            {
                case 1:
                    RawFpsA = fps;
                    RawDropPercentA = dropPercent;
                    if (fps <= 0)
                    {
                        RawResolutionA = "–";
                    }
                    break;
                case 2:
                    RawFpsB = fps;
                    RawDropPercentB = dropPercent;
                    if (fps <= 0)
                    {
                        RawResolutionB = "–";
                    }
                    break;
                default:
                    Fps = fps;
                    DropPercent = dropPercent;
                    if (fps <= 0)
                    {
                        Resolution = "–";
                    }
                    break;
            }
        });
    }

    /// <summary>
    /// Not dispatched, so it runs on the caller's thread: inside ResetVideoStats' lambda that is
    /// the UI thread, while in OnIsRawModeChanged it is whichever thread set IsRawMode.
    /// </summary>
    private void ResetRawStats()
    {
        RawResolutionA = "–";
        RawFpsA = 0;
        RawDropPercentA = 0;
        RawResolutionB = "–";
        RawFpsB = 0;
        RawDropPercentB = 0;
    }

    /// <summary>
    /// Generated partial hook that runs after IsRawMode changes. Turning raw mode on leaves the
    /// current values as they are.
    /// </summary>
    partial void OnIsRawModeChanged(bool value)
    {
        if (!value)
        {
            ResetRawStats();
        }
    }

    /// <summary>
    /// A null notice clears everything and leaves ConnectionState untouched. Otherwise it copies
    /// the attempt, cause and labels, and moves to Reconnecting. nowMs is used only to count down
    /// to NextAttemptAtMs.
    /// </summary>
    public void ApplyReconnectNotice(ReconnectNotice? notice, long nowMs, bool peerIdEphemeral)
    {
        DispatchToUI(() =>
        {
            if (notice is not { } current)
            {
                ClearReconnectNotice();
                return;
            }

            ReconnectAttemptNumber = current.Attempt;
            ReconnectNoticeCause = current.Cause;
            ReconnectCauseText = ReconnectCauseLabel(current.Cause, current.OccupiedBy);
            ReconnectActionText = ReconnectActionLabel(current.NextAttemptAtMs, nowMs);
            // The hint depends on the cause: Timeout uses the stored hint, Occupied explains the
            // unsaved identifier when peerIdEphemeral is set, and any other cause gets none.
            ReconnectHintText = current.Cause switch
            {
                ReconnectCause.Timeout => _reconnectTimeoutHint ?? string.Empty,
                ReconnectCause.Occupied when peerIdEphemeral =>
                    "このPCの識別子を保存できないため、再起動のたびに別デバイスとして扱われます",
                _ => string.Empty,
            };

            // Entering Reconnecting clears the handshake detail so it does not carry into a later
            // Connecting text. Repeated notices while already reconnecting only refresh the texts.
            if (ConnectionState != ConnectionState.Reconnecting)
            {
                ConnectingDetailText = string.Empty;
                ConnectionState = ConnectionState.Reconnecting;
            }
        });
    }

    /// <summary>
    /// An empty hint is stored as null. The visible hint changes only when the current notice is a
    /// Timeout; otherwise the stored hint waits for one.
    /// </summary>
    public void SetReconnectTimeoutHint(string hint)
    {
        DispatchToUI(() =>
        {
            _reconnectTimeoutHint = string.IsNullOrEmpty(hint) ? null : hint;
            if (ReconnectNoticeCause == ReconnectCause.Timeout)
            {
                ReconnectHintText = _reconnectTimeoutHint ?? string.Empty;
            }
        });
    }

    /// <summary>
    /// Never dispatches, so it must run on the caller's UI-side path: commands or dispatched
    /// lambdas. The stored timeout hint is always dropped, but the observable fields are written
    /// only when a cause or cause text is present, which avoids redundant notifications.
    /// </summary>
    private void ClearReconnectNotice()
    {
        _reconnectTimeoutHint = null;
        if (!ReconnectNoticeCause.HasValue && ReconnectCauseText.Length == 0)
        {
            return;
        }
        ReconnectNoticeCause = null;
        ReconnectCauseText = string.Empty;
        ReconnectActionText = string.Empty;
        ReconnectHintText = string.Empty;
    }

    private static string ReconnectCauseLabel(ReconnectCause cause, string? occupiedBy) => cause switch
    {
        ReconnectCause.Lost => "iPad との接続が切れました",
        ReconnectCause.Timeout => "接続がタイムアウトしました",
        ReconnectCause.Failed => "接続に失敗しました",
        ReconnectCause.Occupied => string.IsNullOrEmpty(occupiedBy)
            ? "iPad は他の受信機と接続中です"
            : "iPad は「" + occupiedBy + "」と接続中です",
        ReconnectCause.NotFound => "iPad が見つかりません",
        _ => string.Empty,
    };

    /// <summary>
    /// Rounds the remaining time up to whole seconds: 2300 ms ahead shows 3 seconds and 1 ms ahead
    /// shows 1 second. A missing or past target shows the retrying text.
    /// </summary>
    private static string ReconnectActionLabel(long? nextAttemptAtMs, long nowMs)
    {
        if (nextAttemptAtMs is not { } at)
        {
            return "自動で再試行しています…";
        }
        var seconds = (long)Math.Ceiling((at - nowMs) / 1000.0);
        return seconds <= 0 ? "自動で再試行しています…" : $"自動で再試行します（{seconds} 秒後）";
    }

    /// <summary>
    /// A null, empty or whitespace message falls back to a generic text, and the attempt counter
    /// restarts at zero.
    /// </summary>
    public void OnConnectionFailed(string message)
    {
        DispatchToUI(() =>
        {
            ErrorMessage = string.IsNullOrWhiteSpace(message) ? "接続を開始できませんでした" : message;
            ConnectionState = ConnectionState.Error;
            ReconnectAttemptNumber = 0;
            IsReceivingVideo = false;
            IsVideoSilent = false;
        });
    }

    /// <summary>
    /// A diagnostic, when given, goes on a new line after the fixed message.
    /// </summary>
    public void OnConnectionTimeout(string? diagnostic = null)
    {
        DispatchToUI(() =>
        {
            ErrorMessage = "接続がタイムアウトしました。iPad から応答がありません" +
                (string.IsNullOrEmpty(diagnostic) ? string.Empty : "\n" + diagnostic);
            ConnectionState = ConnectionState.Timeout;
            IsReceivingVideo = false;
            IsVideoSilent = false;
        });
    }

    /// <summary>
    /// Only visible while Connecting, where it replaces the default connecting text.
    /// </summary>
    public void SetHandshakePending()
    {
        DispatchToUI(() => { ConnectingDetailText = "映像は受信中ですが、ハンドシェイク応答を確認できません"; });
    }

    /// <summary>
    /// Ends in Error and names the occupying receiver when it is known.
    /// </summary>
    public void OnHandshakeRejected(string? occupiedBy, bool peerIdEphemeral)
    {
        DispatchToUI(() =>
        {
            var message = string.IsNullOrEmpty(occupiedBy)
                ? "接続できません - iPad は別の受信機と接続中です"
                : "接続できません - iPad は「" + occupiedBy + "」と接続中です";
            if (peerIdEphemeral)
            {
                // The identifier cannot be persisted, so this PC is seen as a new device each
                // time; surface why auto-recovery cannot work on this machine.
                message += "（このPCの識別子を保存できないため、再起動のたびに別デバイスとして扱われます）";
            }
            ErrorMessage = message;
            ConnectingDetailText = string.Empty;
            ConnectionState = ConnectionState.Error;
            IsReceivingVideo = false;
            IsVideoSilent = false;
        });
    }

    /// <summary>
    /// This PC needs the update only when the peer's protocol is known and higher. Self 3 with peer
    /// 4 asks this PC to update, while peer 2 or an unknown peer protocol asks the iPad side to
    /// update. A missing app version prints as unknown.
    /// </summary>
    public void SetVersionMismatch(int selfProtocol, int? peerProtocol, string? selfAppVersion, string? peerAppVersion)
    {
        DispatchToUI(() =>
        {
            var selfAppVersionText = string.IsNullOrEmpty(selfAppVersion) ? "不明" : selfAppVersion;
            var peerAppVersionText = string.IsNullOrEmpty(peerAppVersion) ? "不明" : peerAppVersion;
            var selfNeedsUpdate = peerProtocol.HasValue && selfProtocol < peerProtocol.Value;
            IsVersionMismatch = true;
            IsSelfUpdateRequired = selfNeedsUpdate;
            VersionWarningText = (selfNeedsUpdate
                    ? "アップデートが必要です。最新バージョンにアップデートしてください（映像は表示されません）。"
                    : "接続先のアップデートが必要です。接続先のデバイスでアプリをアップデートすると解消します（映像は表示されません）。") +
                "\nバージョン — このPC: " + selfAppVersionText + " / iPad: " + peerAppVersionText;
        });
    }

    /// <summary>
    /// Sets only the text, so HasVersionWarning turns true while IsSelfUpdateRequired and
    /// IsVersionMismatch stay false.
    /// </summary>
    public void SetVersionLegacyWarning()
    {
        DispatchToUI(() =>
        {
            IsVersionMismatch = false;
            IsSelfUpdateRequired = false;
            VersionWarningText = "接続先のアプリのバージョンが古いため、映像は表示されません。iPad側のアプリを最新版にアップデートしてください。";
        });
    }

    public void ClearVersionWarning()
    {
        DispatchToUI(() =>
        {
            IsVersionMismatch = false;
            IsSelfUpdateRequired = false;
            VersionWarningText = string.Empty;
        });
    }

    /// <summary>
    /// Any non-empty message turns HasSpoutError on; ClearSpoutError turns it off again.
    /// </summary>
    public void SetSpoutError(string message)
    {
        DispatchToUI(() => { SpoutErrorText = message; });
    }

    public void ClearSpoutError()
    {
        DispatchToUI(() => { SpoutErrorText = string.Empty; });
    }
}
