/*
 * Hosts the main window: it creates a MainViewModel, subscribes to its PropertyChanged event, and
 * queues every notification onto the window's DispatcherQueue. On the UI thread, a switch on the
 * property name routes each change to the controls it drives. The connection, reconnect-notice,
 * indicator, live-badge and layout helpers read the view model's current state rather than the
 * event, so each can be rerun from several different triggers. Button, list and key handlers turn
 * input into view-model commands or full-screen toggles. Public members expose the window handle,
 * the view model, the preview panels and placeholder control to callers.
 */
using System.ComponentModel;
using StreamMixDisplay.Network;
using StreamMixDisplay.ViewModels;
using StreamMixDisplay.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace StreamMixDisplay;

public sealed partial class MainWindow : Window
{
  /// <summary>
  /// Created once in the constructor and never replaced; its DiscoveredSenders collection is bound
  /// directly as the peer list's item source.
  /// </summary>
  private readonly MainViewModel _viewModel;
  /// <summary>
  /// Read right after InitializeComponent, before any view-model text is applied, so assigning this
  /// brush back undoes the warning colour.
  /// </summary>
  private readonly Microsoft.UI.Xaml.Media.Brush _placeholderTitleBrush;   // VideoPlaceholderTitle の XAML 既定前景色
  /// <summary>
  /// Flipped first in ToggleFullScreen, so each toggle alternates between the FullScreen and
  /// Overlapped presenters.
  /// </summary>
  private bool _isFullScreen;
  /// <summary>
  /// Shared by SetIndicator and the placeholder title; the warning value is also used by the live
  /// badge and by the connection dot when the peer's preview is silent.
  /// </summary>
  private static readonly Color StatusActiveColor = Color.FromArgb(255, 52, 199, 89);
  private static readonly Color StatusInactiveColor = Color.FromArgb(255, 142, 142, 147);
  private static readonly Color StatusWarningColor = Color.FromArgb(255, 255, 214, 10);
  /// <summary>
  /// Used by UpdateLiveBadge unless IsVideoSilent is set.
  /// </summary>
  private static readonly Color LiveColor = Color.FromArgb(255, 255, 59, 48);

  public event Action? SettingsApplied;
  /// <summary>
  /// Raised by SettingsButton_Click with no arguments; the window leaves opening the dialog to
  /// whoever subscribes.
  /// </summary>
  public event Action? SettingsDialogRequested;

  /// <summary>
  /// Starts as a fresh instance, and the public setter lets callers replace it.
  /// </summary>
  public SettingsViewModel Settings { get; set; } = new();

  public MainWindow()
  {
    // Must run first so the named controls exist; the placeholder title's XAML foreground is
    // captured on the next line, before any handler can overwrite it.
    InitializeComponent();
    _placeholderTitleBrush = VideoPlaceholderTitle.Foreground;
    _viewModel = new MainViewModel();
    // Subscribed before the startup replay below, so the same handler serves both the initial fill
    // and later changes.
    _viewModel.PropertyChanged += OnViewModelPropertyChanged;

    // ToggleFullScreen repeats these two steps after leaving full screen, because the custom title
    // bar is hidden while the window is full screen.
    ExtendsContentIntoTitleBar = true;
    SetTitleBar(TitleBar);
    AppWindow.Resize(new Windows.Graphics.SizeInt32(960, 820));
    ApplyWindowIcon();

    // ListView に ObservableCollection を直接バインド
    PeersList.ItemsSource = _viewModel.DiscoveredSenders;
    // Adding or removing a sender can change whether the peer panel shows (outside Searching it
    // needs Count > 0), so the whole connection UI is recomputed on every collection change.
    _viewModel.DiscoveredSenders.CollectionChanged += (_, _) => UpdateConnectionUI();

    // Attached to the root grid so F11 and Escape reach the handler from focused children as the
    // routed event bubbles, unless a child marks it handled.
    RootGrid.KeyDown += OnKeyDown;

    // The markup leaves these controls blank; show the view model's initial state until it changes.
    foreach (var name in new[] { nameof(MainViewModel.ConnectionState), nameof(MainViewModel.VideoPlaceholderTitle),
      nameof(MainViewModel.LiveBadgeText), nameof(MainViewModel.Resolution), nameof(MainViewModel.FpsText),
      nameof(MainViewModel.RawResolutionA), nameof(MainViewModel.RawFpsTextA),
      nameof(MainViewModel.RawResolutionB), nameof(MainViewModel.RawFpsTextB) })
      OnViewModelPropertyChanged(_viewModel, new PropertyChangedEventArgs(name));
  }

  /// <summary>アプリアイコンを適用（出力物に Assets/StreamMixDisplay.ico がコピーされている前提）。
  /// リソース未同梱・読込不能の場合はタイトルバーアイコンを消すのみで、アプリは継続する。</summary>
  private void ApplyWindowIcon()
  {
    // Any exception from the file check or SetIcon is logged and swallowed, so an icon problem
    // cannot abort window construction.
    try
    {
      // Resolved against AppContext.BaseDirectory rather than the current directory, so the lookup
      // does not depend on how the app was launched.
      var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "StreamMixDisplay.ico");
      if (System.IO.File.Exists(path))
        AppWindow.SetIcon(path);
      else
        Utilities.Log.App.Notice("window_icon_fail reason=missing");
    }
    catch (Exception ex)
    {
      Utilities.Log.App.Notice("window_icon_fail reason=exception " + Utilities.LogErrorFields.Fields(ex));
    }
  }

  private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
  {
    // May be called on any thread. The update is queued, so controls are touched only on the UI
    // thread, and the change is applied after this method has returned.
    DispatcherQueue.TryEnqueue(() =>
    {
      // Exceptions from the queued update are caught here, logged with the property name sanitised
      // to a 160 limit, and written to a crash log.
      try
      {
      switch (e.PropertyName)
      {
        // UpdateConnectionUI also calls UpdateReconnectNoticeUI, so a state change refreshes the
        // reconnect notice as well.
        case nameof(MainViewModel.ConnectionState):
          UpdateConnectionUI();
          break;

        // While reconnecting, ErrorInfoText can fall back to ConnectionStateText, so the notice is
        // refreshed whenever that text changes.
        case nameof(MainViewModel.ConnectionStateText):
          ConnectionStateLabel.Text = _viewModel.ConnectionStateText;
          if (_viewModel.ConnectionState == ConnectionState.Reconnecting)
            UpdateReconnectNoticeUI();
          break;

        case nameof(MainViewModel.HasReconnectNotice):
          UpdateConnectionUI();
          break;

        case nameof(MainViewModel.ReconnectActionText):
        case nameof(MainViewModel.ReconnectCauseText):
        case nameof(MainViewModel.ReconnectHintText):
          UpdateReconnectNoticeUI();
          break;

        // The same string feeds both the video overlay and the badge.
        case nameof(MainViewModel.Resolution):
          ResolutionOverlay.Text = _viewModel.Resolution;
          ResolutionBadge.Text = _viewModel.Resolution;
          break;

        case nameof(MainViewModel.FpsText):
          FpsOverlay.Text = _viewModel.FpsText;
          break;

        case nameof(MainViewModel.OscIndicator):
          // OSC has no state label, so null is passed and the empty text is never used.
          SetIndicator(OscRing, OscIcon, OscStatusDot, null, _viewModel.OscIndicator, string.Empty);
          break;

        // Text and state share one call because SetIndicator needs both to decide whether the
        // label shows.
        case nameof(MainViewModel.SpoutIndicatorText):
        case nameof(MainViewModel.SpoutIndicator):
          SetIndicator(SpoutRing, SpoutIcon, SpoutStatusDot, SpoutStatusText, _viewModel.SpoutIndicator, _viewModel.SpoutIndicatorText);
          break;

        case nameof(MainViewModel.IpadIndicatorText):
        case nameof(MainViewModel.IpadIndicator):
          SetIndicator(IpadRing, IpadIcon, IpadStatusDot, IpadStatusText, _viewModel.IpadIndicator, _viewModel.IpadIndicatorText);
          break;

        case nameof(MainViewModel.LiveBadgeText):
          UpdateLiveBadge();
          break;

        // Title and detail are both rewritten for either change. The title colour also reads
        // IsVideoSilent and OutputRecovery, but it is recomputed only when one of these two
        // properties is announced.
        case nameof(MainViewModel.VideoPlaceholderTitle):
        case nameof(MainViewModel.VideoPlaceholderDetail):
          VideoPlaceholderTitle.Text = _viewModel.VideoPlaceholderTitle;
          // 入力途絶・出力回復中はタイトルも警告色に
          VideoPlaceholderTitle.Foreground = _viewModel.IsVideoSilent || _viewModel.OutputRecovery != OutputRecoveryState.None
            ? new SolidColorBrush(StatusWarningColor)
            : _placeholderTitleBrush;
          VideoPlaceholderDetail.Text = _viewModel.VideoPlaceholderDetail;
          break;

        case nameof(MainViewModel.IsPeerVideoSilent):
          UpdateConnectionUI();   // 相手プレビュー停止 → 接続ドットが警告色に
          break;

        // A null or empty status collapses the label instead of leaving a blank line.
        case nameof(MainViewModel.OutputStatusText):
          OutputStatusLabel.Text = _viewModel.OutputStatusText;
          OutputStatusLabel.Visibility = string.IsNullOrEmpty(_viewModel.OutputStatusText)
            ? Visibility.Collapsed : Visibility.Visible;
          break;

        // The live badge and the placeholder are mutually exclusive. Layout is recomputed too,
        // because the stats overlays depend on receiving as well as on raw mode.
        case nameof(MainViewModel.IsReceivingVideo):
          var receiving = _viewModel.IsReceivingVideo;
          LiveIndicator.Visibility = receiving ? Visibility.Visible : Visibility.Collapsed;
          VideoPlaceholder.Visibility = receiving ? Visibility.Collapsed : Visibility.Visible;
          UpdateVideoAreaLayout();
          break;

        // Raw mode changes which preview is visible and which height formula
        // UpdateVideoContainerHeight uses.
        case nameof(MainViewModel.IsRawMode):
          UpdateVideoAreaLayout();
          break;

        case nameof(MainViewModel.RawResolutionA):
          ResolutionOverlayA.Text = _viewModel.RawResolutionA;
          break;

        case nameof(MainViewModel.RawFpsTextA):
          FpsOverlayA.Text = _viewModel.RawFpsTextA;
          break;

        case nameof(MainViewModel.RawResolutionB):
          ResolutionOverlayB.Text = _viewModel.RawResolutionB;
          break;

        case nameof(MainViewModel.RawFpsTextB):
          FpsOverlayB.Text = _viewModel.RawFpsTextB;
          break;

        // Visibility follows HasPeerInterface, not the emptiness of the text.
        case nameof(MainViewModel.PeerInterfaceText):
          PeerInterfaceLabel.Text = _viewModel.PeerInterfaceText;
          PeerInterfaceLabel.Visibility = _viewModel.HasPeerInterface
            ? Visibility.Visible : Visibility.Collapsed;
          break;

        case nameof(MainViewModel.IsLinkDegraded):
          UpdateConnectionUI();   // リンク劣化 → 接続ドットがオレンジ
          break;

        // The text is copied only while an error exists, so a cleared error leaves the last
        // message in the collapsed label.
        case nameof(MainViewModel.SpoutErrorText):
          SpoutErrorLabel.Visibility = _viewModel.HasSpoutError
            ? Visibility.Visible : Visibility.Collapsed;
          if (_viewModel.HasSpoutError)
            SpoutErrorLabel.Text = _viewModel.SpoutErrorText;
          break;

        case nameof(MainViewModel.VersionWarningText):
        case nameof(MainViewModel.IsSelfUpdateRequired):
          UpdateVersionWarningUI();
          break;
      }
      }
      catch (Exception ex)
      {
        Utilities.Log.App.Error($"crash_unhandled source=ui_dispatch_main_window " +
          $"property={Utilities.Log.Sanitize(e.PropertyName, 160)} {Utilities.LogErrorFields.Fields(ex)}");
        App.WriteCrashLog("UI dispatch (MainWindow." + e.PropertyName + ")", ex.ToString());
      }
    });
  }

  /// <summary>送信端バージョンが受信端より新しい場合の警告バー（唯一の版数警告表示。HUD には表示しない）。
  /// 表示は通知のみ — 停止・遮断・状態変更は行わない。HUD の出演数/映像デフォルト等のバー表示とも相互に独立。</summary>
  private void UpdateVersionWarningUI()
  {
    // The text is copied only while the bar shows. The link needs both the warning and
    // IsSelfUpdateRequired, so it is hidden whenever the bar is hidden.
    var show = _viewModel.HasVersionWarning;
    VersionInfoBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    if (show)
      VersionInfoText.Text = _viewModel.VersionWarningText;
    // 更新リンクは「自己更新推奨＝新しい送信端にのみ次の版がある」場合だけ。
    VersionUpdateLink.Visibility = show && _viewModel.IsSelfUpdateRequired
      ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>受信しているらしさの状態をリング・アイコン・状態ラベルで示す（送受信の正否を意味しない）。</summary>
  private void SetIndicator(
    Microsoft.UI.Xaml.Shapes.Ellipse ring, Microsoft.UI.Xaml.Controls.FontIcon icon,
    Microsoft.UI.Xaml.Shapes.Ellipse dot,
    Microsoft.UI.Xaml.Controls.TextBlock? stateText,
    IndicatorState state, string text)
  {
    // Any state other than Active or Degraded gets the inactive colour.
    var color = state switch
    {
      IndicatorState.Active => StatusActiveColor,
      IndicatorState.Degraded => StatusWarningColor,
      _ => StatusInactiveColor,
    };
    // The ring keeps the same RGB at alpha 0x33 (51 of 255, about 20% opacity), a faint tint
    // behind the full-strength icon and dot.
    ring.Fill = new SolidColorBrush(Color.FromArgb(0x33, color.R, color.G, color.B));
    icon.Foreground = new SolidColorBrush(color);
    dot.Fill = new SolidColorBrush(color);
    if (stateText != null)   // 状態名は Degraded 時のみ表示（Active は通常状態なので余計な語を並べない）
    {
      // Example: Degraded with non-empty text shows the label. Active with text, or Degraded with
      // empty text, clears and collapses it.
      var show = state == IndicatorState.Degraded && !string.IsNullOrEmpty(text);
      stateText.Text = show ? text : string.Empty;
      stateText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }
  }

  private void UpdateLiveBadge()
  {
    // 入力途絶はバッジも警告色に
    var color = _viewModel.IsVideoSilent ? StatusWarningColor : LiveColor;
    LiveText.Text = _viewModel.LiveBadgeText;
    LiveText.Foreground = new SolidColorBrush(color);
    LiveDot.Fill = new SolidColorBrush(color);
    // Text, dot and background share one colour; the background uses alpha 26 of 255, about 10%
    // opacity.
    LiveIndicator.Background = new SolidColorBrush(Color.FromArgb(26, color.R, color.G, color.B));
  }

  /// <summary>
  /// Recomputes every connection-related control from the current view-model state. Repeated calls
  /// give the same result, so state changes, link quality, peer silence, reconnect notices and
  /// collection changes can all call it.
  /// </summary>
  private void UpdateConnectionUI()
  {
    var state = _viewModel.ConnectionState;

    // For Connected, a degraded link takes precedence over a silent peer, which takes precedence
    // over the normal connected value. Searching, Reconnecting, Disconnected and Timeout share one
    // value. Idle, having no arm of its own, falls to the last one.
    var dotColor = state switch
    {
      ConnectionState.Connected => _viewModel.IsLinkDegraded ? Color.FromArgb(0xFF, 0xFF, 0x95, 0x00)   // リンク品質 Degraded
        : (_viewModel.IsPeerVideoSilent ? StatusWarningColor : Color.FromArgb(0xFF, 0x34, 0xC7, 0x59)),
      ConnectionState.Searching => Color.FromArgb(0xFF, 0xFF, 0x95, 0x00),
      ConnectionState.Connecting => Color.FromArgb(0xFF, 0x00, 0x7A, 0xFF),
      ConnectionState.Reconnecting => Color.FromArgb(0xFF, 0xFF, 0x95, 0x00),
      ConnectionState.Disconnected => Color.FromArgb(0xFF, 0xFF, 0x95, 0x00),
      ConnectionState.Timeout => Color.FromArgb(0xFF, 0xFF, 0x95, 0x00),
      ConnectionState.Error => Color.FromArgb(0xFF, 0xFF, 0x3B, 0x30),
      _ => Color.FromArgb(0xFF, 0x63, 0x63, 0x66),
    };
    // Sets the Color of the existing brush instead of assigning a new brush.
    ConnectionDotBrush.Color = dotColor;

    ConnectionStateLabel.Text = _viewModel.ConnectionStateText;

    // 検出中は常時、未接続・接続中・切断・再接続中・タイムアウト・エラー時は発見済みの送信端があれば表示
    var showList = state == ConnectionState.Searching
      || (_viewModel.DiscoveredSenders.Count > 0
        && state is ConnectionState.Idle or ConnectionState.Connecting
          or ConnectionState.Disconnected or ConnectionState.Reconnecting
          or ConnectionState.Timeout or ConnectionState.Error);
    // Example: Idle with no senders hides the list, Idle with one sender shows it, and Connected
    // never shows it.
    PeersPanel.Visibility = showList ? Visibility.Visible : Visibility.Collapsed;

    SearchProgress.IsActive = state == ConnectionState.Searching;

    // Covers the same four states that SettingsBadge mirrors below.
    var showError = state is ConnectionState.Reconnecting
      or ConnectionState.Timeout or ConnectionState.Error or ConnectionState.Disconnected;
    ErrorInfoBar.Visibility = showError ? Visibility.Visible : Visibility.Collapsed;
    // 設定メニューのバッジはエラーバーと同条件（届かないネットワーク設定の発見を促す）。
    SettingsBadge.Visibility = showError ? Visibility.Visible : Visibility.Collapsed;

    // Runs before the branches below. None of them matches Reconnecting, so the reconnect text
    // written there stays in ErrorInfoText.
    UpdateReconnectNoticeUI();

    // Timeout falls back to a fixed message when ErrorMessage is empty, and Error shows
    // ErrorMessage as it is. Connected, Searching, Connecting and Idle leave the previous text
    // while the bar is collapsed.
    if (state == ConnectionState.Timeout)
      ErrorInfoText.Text = string.IsNullOrEmpty(_viewModel.ErrorMessage) ? "接続がタイムアウトしました" : _viewModel.ErrorMessage;
    else if (state == ConnectionState.Error)
      ErrorInfoText.Text = _viewModel.ErrorMessage;
    else if (state == ConnectionState.Disconnected)
      ErrorInfoText.Text = "接続が切断されました";

    // Discovery can start only from Idle, Disconnected, Error or Timeout; Searching, Connecting,
    // Reconnecting and Connected disable it.
    DiscoverButton.IsEnabled = state is ConnectionState.Idle or ConnectionState.Disconnected
      or ConnectionState.Error or ConnectionState.Timeout;
    // Enablement and label both come from the view model; DisconnectButton_Click chooses between
    // disconnecting and cancelling.
    DisconnectButton.IsEnabled = _viewModel.CanAbortConnection;
    DisconnectButton.Content = _viewModel.AbortButtonText;
  }

  /// <summary>
  /// Outside Reconnecting it only hides and clears the notice controls, leaving ErrorInfoText to
  /// UpdateConnectionUI.
  /// </summary>
  private void UpdateReconnectNoticeUI()
  {
    var isReconnecting = _viewModel.ConnectionState == ConnectionState.Reconnecting;
    var showNotice = isReconnecting && _viewModel.HasReconnectNotice;
    if (isReconnecting)
    {
      // The cause text is used only when a notice exists and the cause is non-empty; otherwise the
      // general state text is shown.
      ErrorInfoText.Text = showNotice && !string.IsNullOrEmpty(_viewModel.ReconnectCauseText)
        ? _viewModel.ReconnectCauseText
        : _viewModel.ConnectionStateText;
    }
    ReconnectActionPanel.Visibility = showNotice ? Visibility.Visible : Visibility.Collapsed;
    ReconnectProgress.IsActive = showNotice;
    ReconnectActionText.Text = showNotice ? _viewModel.ReconnectActionText : string.Empty;
    // An empty hint is collapsed, so a notice without a hint leaves no gap.
    var hint = showNotice ? _viewModel.ReconnectHintText : string.Empty;
    ReconnectHintText.Text = hint;
    ReconnectHintText.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
  }

  private void VideoContainer_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateVideoContainerHeight(e.NewSize.Width);

  /// <summary>
  /// Example at width 968: normal gives 968*9/16 = 544.5, raw gives (968-8)/2*9/16 = 480*9/16 =
  /// 270. Math.Max stops widths under 8 from producing a negative height.
  /// </summary>
  private void UpdateVideoContainerHeight(double width)
  {
    // ボックスも 16:9（通常: 幅×9/16 / raw 左右並列2ペイン: (幅-間隔8)/2 × 9/16 = 幅×9/32 − 間隔×9/32）
    VideoContainer.Height = _viewModel.IsRawMode
      ? Math.Max(0, width - 8) / 2 * 9 / 16
      : width * 9 / 16;
  }

  /// <summary>通常プレビューとraw2ペインのどちらを表示するかを決める。</summary>
  private void UpdateVideoAreaLayout()
  {
    var raw = _viewModel.IsRawMode;
    var receiving = _viewModel.IsReceivingVideo;
    // The normal and raw previews are exclusive. Each stats overlay shows only while video is
    // received, in its own mode.
    PreviewPanel.Visibility = raw ? Visibility.Collapsed : Visibility.Visible;
    RawPreviewGrid.Visibility = raw ? Visibility.Visible : Visibility.Collapsed;
    StatsOverlay.Visibility = (!raw && receiving) ? Visibility.Visible : Visibility.Collapsed;
    StatsOverlayA.Visibility = (raw && receiving) ? Visibility.Visible : Visibility.Collapsed;
    StatsOverlayB.Visibility = (raw && receiving) ? Visibility.Visible : Visibility.Collapsed;
    // ActualWidth is 0 before the first layout pass. Skipping the update avoids setting a zero
    // height, and the height is set on a later size change.
    if (VideoContainer.ActualWidth > 0)
      UpdateVideoContainerHeight(VideoContainer.ActualWidth);
  }

  /// <summary>
  /// Does the same as RetryButton_Click: both start discovery with no parameter.
  /// </summary>
  private void DiscoverButton_Click(object sender, RoutedEventArgs e)
    => _viewModel.StartDiscoveryCommand.Execute(null);

  private void DisconnectButton_Click(object sender, RoutedEventArgs e)
  {
    // A live session is disconnected; any other state is treated as cancelling an attempt in
    // progress.
    if (_viewModel.IsConnected)
      _viewModel.DisconnectCommand.Execute(null);
    else
      _viewModel.CancelConnectionCommand.Execute(null);
  }

  private void PeersList_ItemClick(object sender, ItemClickEventArgs e)
  {
    // Clicked items that are not DiscoveredSender are ignored.
    if (e.ClickedItem is DiscoveredSender discoveredSender)
      _viewModel.ConnectToSenderCommand.Execute(discoveredSender);
  }

  private void RetryButton_Click(object sender, RoutedEventArgs e)
    => _viewModel.StartDiscoveryCommand.Execute(null);

  private void FullscreenButton_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();

  private void ToggleFullScreen()
  {
    // When entering, the title bar is hidden before the switch to FullScreen. When leaving,
    // Overlapped is restored first, then TitleBar is shown and registered again as in the
    // constructor.
    _isFullScreen = !_isFullScreen;
    if (_isFullScreen)
    {
      TitleBar.Visibility = Visibility.Collapsed;
      AppWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
    }
    else
    {
      AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
      TitleBar.Visibility = Visibility.Visible;
      ExtendsContentIntoTitleBar = true;
      SetTitleBar(TitleBar);
    }
  }

  private void OnKeyDown(object sender, KeyRoutedEventArgs e)
  {
    // Escape only exits full screen and is not handled in windowed mode, while F11 toggles in both
    // directions.
    if (e.Key == Windows.System.VirtualKey.Escape && _isFullScreen)
    {
      ToggleFullScreen();
      e.Handled = true;
    }
    else if (e.Key == Windows.System.VirtualKey.F11)
    {
      ToggleFullScreen();
      e.Handled = true;
    }
  }

  private void SettingsButton_Click(object sender, RoutedEventArgs e)
  {
    SettingsDialogRequested?.Invoke();
  }

  /// <summary>
  /// Converts the AppWindow id to a Win32 window handle for native calls.
  /// </summary>
  public IntPtr WindowHandle => Microsoft.UI.Win32Interop.GetWindowFromWindowId(AppWindow.Id);
  public MainViewModel ViewModel => _viewModel;
  public PreviewPanel Preview => PreviewPanel;
  public LocalVideoSenderPanel SenderPanel => SenderPanelControl;
  public PreviewPanel PreviewA => PreviewPanelA;
  public PreviewPanel PreviewB => PreviewPanelB;

  /// <summary>proxy 開始（切替なし受理）直後の真っ黒な旧フレーム対策: 新セッションの
  /// 先頭フレーム/出力到達（minEpoch 以上の generation）まで対応プレビューをプレースホルダーで覆う。
  /// hideSameEpoch（Main 入力経路起因の移行）では実行時刻由来の epoch（RuntimeSenderState.BeginTransition）と
  /// 直接比較する（個別ソース差し替えに依存しない）。</summary>
  public void ShowPreviewPlaceholders(ulong minLiveEpoch, bool hideSameEpoch = false)
  {
    // All three panels get the same threshold whether or not they are visible, so either layout
    // covers stale frames until the new session's output arrives.
    PreviewPanel.ShowPlaceholder(minLiveEpoch, hideSameEpoch);
    PreviewPanelA.ShowPlaceholder(minLiveEpoch, hideSameEpoch);
    PreviewPanelB.ShowPlaceholder(minLiveEpoch, hideSameEpoch);
  }

  /// <summary>指定ストリームのプレビューのみプレースホルダーを掛ける（入力経路起因の切替で
  /// 切替対象ストリームだけ隠す — 恒久導通の passthrough ストリームは隠さない）。
  /// hideSameEpoch は渡さない（常にフル扱い）。</summary>
  public void ShowPreviewPlaceholder(byte streamId, ulong minLiveEpoch)
  {
    // Stream 1 maps to pane A and 2 to pane B. Every other id, including 0, maps to the main
    // preview, and hideSameEpoch keeps its default.
    switch (streamId)
    {
      case 1: PreviewPanelA.ShowPlaceholder(minLiveEpoch); break;
      case 2: PreviewPanelB.ShowPlaceholder(minLiveEpoch); break;
      default: PreviewPanel.ShowPlaceholder(minLiveEpoch); break;
    }
  }
}
