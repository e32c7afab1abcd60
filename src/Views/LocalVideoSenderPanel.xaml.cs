/*
 * Lets the user send a video to player A or B on the connected iPad, either as a local file or as
 * a YouTube search or URL result. Initialize hooks the broadcaster's Changed event to Refresh.
 * Refresh enables or disables every pick and send button and draws each target's snapshot through
 * Draw. A search runs StartSearch, SearchAsync, ShowResults, MakeResultRow and MakeSendButton in
 * turn, and each row loads its thumbnail in the background. _searchCts and _thumbnailCts hold the
 * current search and thumbnail runs, so starting a new search cancels the old ones. Local files
 * arrive through the file picker or by drag-and-drop onto a player card, and both paths use the
 * same extension list before calling LoadFileAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using StreamMixDisplay.Services;
using StreamMixDisplay.Services.RemoteSource;
using StreamMixDisplay.Utilities;
using StreamMixDisplay.ViewModels;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;

namespace StreamMixDisplay.Views;

/// <summary>
/// Sends a local video file or a YouTube search result to player A or B on the
/// connected iPad. The per-player state shown here comes from the broadcaster.
/// ローカルの動画ファイルまたは YouTube の検索結果を iPad の Player A / B へ送るパネル。
/// 各プレイヤーの状態表示は LocalVideoBroadcaster のスナップショットから描く。
/// </summary>
public sealed partial class LocalVideoSenderPanel : UserControl
{
    /// <summary>
    /// Supplies availability and the per-target snapshots. It stays null until Initialize runs, and
    /// Refresh, the pick path, the drop path and the send path all return early while it is null.
    /// </summary>
    private LocalVideoBroadcaster? _broadcaster;
    private InvidiousVideoSource? _source;
    private InvidiousInstanceManager? _instances;
    /// <summary>
    /// Owner window handle that PickAsync hands to InitializeWithWindow before it shows the file
    /// picker.
    /// </summary>
    private nint _windowHandle;
    /// <summary>
    /// Holds every A/B send button in the current result rows so Refresh can toggle them.
    /// ClearResults empties it together with the rows.
    /// </summary>
    private readonly List<Button> _sendButtons = new();
    /// <summary>
    /// Cancellation source of the search in flight. A new search cancels it, and SearchAsync clears
    /// the field in its finally block only if the field still holds its own source.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private UiThumbnailFetcher? _thumbnails;
    /// <summary>
    /// One source shared by every thumbnail load of the current result set, so a single Cancel
    /// stops them all.
    /// </summary>
    private CancellationTokenSource? _thumbnailCts;
    private SettingsViewModel? _settings;

    public LocalVideoSenderPanel() => InitializeComponent();

    internal void Initialize(LocalVideoBroadcaster broadcaster, nint windowHandle, InvidiousVideoSource source, InvidiousInstanceManager instances, SettingsViewModel? settings = null)
    {
        _broadcaster = broadcaster;
        _source = source;
        _instances = instances;
        _settings = settings;
        _thumbnails = new UiThumbnailFetcher(instances);
        _windowHandle = windowHandle;
        broadcaster.Changed += Refresh;
        // Reopen on the tab the user chose last time.
        // 前回選んだタブで開く。
        if (settings?.SendToIPadTab == "localFile")
        {
            SourceTabs.SelectedItem = TabLocal;
        }
        // Draws once immediately so labels and button states are correct before the first Changed
        // event.
        Refresh();
    }

    /// <summary>
    /// Rebuilds the whole view from the broadcaster's state. Full rebuild on any
    /// change is deliberate: the state is tiny and a partial update is where the
    /// stale-label bugs in the old code came from.
    /// 変更時は常に全面再描画する。状態は小さく、部分更新はこの種の表示のずれを生む。
    /// </summary>
    internal void Refresh()
    {
        var broadcaster = _broadcaster;
        if (broadcaster is null) return;

        var availability = broadcaster.Availability;
        // Only Available enables loading; NotConnected, VersionBlocked, PeerUnsupported and any
        // other value disable it.
        var canLoad = availability == SenderAvailability.Available;
        // The buttons are disabled, never removed, while sending is unavailable.
        // 送信できない間もボタンは消さずに無効にするだけ。
        PickButtonA.IsEnabled = canLoad;
        PickButtonB.IsEnabled = canLoad;
        foreach (var button in _sendButtons)
        {
            button.IsEnabled = canLoad;
        }
        // Available and any unlisted value produce an empty label.
        AvailabilityLabel.Text = availability switch
        {
            SenderAvailability.NotConnected => "iPad 未接続",
            SenderAvailability.VersionBlocked => "バージョン不一致",
            SenderAvailability.PeerUnsupported => "iPad が未対応",
            _ => ""
        };
        // Only VersionBlocked and PeerUnsupported get a longer explanation; NotConnected shows
        // just the short label.
        var reason = availability switch
        {
            SenderAvailability.VersionBlocked => "接続中のアプリとバージョンが一致しないため、この機能は使用できません。バージョン警告の案内に従って古い側のアプリをアップデートしてください。",
            SenderAvailability.PeerUnsupported => "接続中の iPad はこの機能に対応していません。iPad 側のアプリをアップデートしてください。",
            _ => ""
        };
        AvailabilityDetail.Text = reason;
        // Collapsing the empty detail avoids leaving a blank line under the label.
        AvailabilityDetail.Visibility = reason.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Each target is drawn from its own snapshot into its own set of controls.
        Draw(broadcaster.Snapshot(LoadTarget.A), FileNameA, StatusA, PlaybackA, BpmBadgeA, BpmTextA, AnalyzingA);
        Draw(broadcaster.Snapshot(LoadTarget.B), FileNameB, StatusB, PlaybackB, BpmBadgeB, BpmTextB, AnalyzingB);
    }

    private static void Draw(
        TargetSnapshot s,
        TextBlock fileName,
        TextBlock status,
        TextBlock playback,
        Border bpmBadge,
        TextBlock bpmText,
        ProgressRing analyzing)
    {
        // A null FileName means nothing is loaded, so the field shows the drag-and-drop prompt
        // instead.
        fileName.Text = s.FileName ?? "またはここにドラッグ＆ドロップ";
        // An empty status is shown as the not-selected wording rather than as blank text.
        status.Text = s.Status.Length == 0 ? "未選択" : s.Status;
        bpmBadge.Visibility = s.Bpm.HasValue ? Visibility.Visible : Visibility.Collapsed;
        // When Bpm is null the old bpmText is left in place, but the badge holding it is already
        // collapsed, so it is not visible.
        if (s.Bpm is { } bpm)
        {
            bpmText.Text = $"{bpm} BPM";
        }
        analyzing.IsActive = s.Analyzing;
        analyzing.Visibility = s.Analyzing ? Visibility.Visible : Visibility.Collapsed;
        // Maps each playback state to a message and a brush key. None gives empty text, which
        // collapses the line below. The last arm covers any other state value and tells the user
        // to check the iPad itself.
        var (text, brushKey) = s.Playback switch
        {
            PlaybackState.None => ("", "TextSecondaryBrush"),
            PlaybackState.Awaiting => ("iPad の応答待ち...", "TextSecondaryBrush"),
            PlaybackState.Ready => ("iPad で再生できます", "GreenBrush"),
            PlaybackState.Failed => (FailureText(s.FailReason), "RedBrush"),
            PlaybackState.Replaced => ("iPad 側で別の動画に替わりました", "TextSecondaryBrush"),
            PlaybackState.NoResponse => (
                "iPad から応答がありません（iPad の表示を確認してください。"
                + "つながっているのに届かないときは、この PC のファイアウォールで"
                + " StreamMix Display の「パブリック ネットワーク」を許可しているか確認してください）",
                "OrangeBrush"),
            _ => ("再生できたかは iPad の表示で確認してください（この iPad は結果を返しません）", "TextSecondaryBrush")
        };
        playback.Text = text;
        playback.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // If the key is missing or is not a Brush, the foreground from the previous draw is kept.
        if (Application.Current.Resources.TryGetValue(brushKey, out var brush) && brush is Brush tinted)
        {
            playback.Foreground = tinted;
        }
    }

    /// <summary>
    /// Why the iPad could not play the video, in user-facing terms. Only the
    /// known codes get their own wording; anything else falls back to the
    /// generic wording rather than being shown raw.
    /// iPad が再生できなかった理由の文言。既知のコードだけを文言に当て、
    /// それ以外は汎用の文言にする（生コードは出さない）。
    /// </summary>
    private static string FailureText(string? reason) => reason switch
    {
        "invalid_url" => "iPad で再生できませんでした（URL を解釈できません）",
        "playback_failed" => "iPad での再生が途中で止まりました",
        _ => "iPad で再生できませんでした（読み込みに失敗）"
    };

    /// <summary>
    /// Persists the chosen tab. SaveToStorage runs only when the value actually changes, so if
    /// restoring the tab in Initialize raises this handler, storage is not written again.
    /// </summary>
    private void SourceTabs_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // Any selection other than TabYouTube is treated as the local-file tab.
        var youtube = sender.SelectedItem == TabYouTube;
        YouTubePanel.Visibility = youtube ? Visibility.Visible : Visibility.Collapsed;
        LocalTabHint.Visibility = youtube ? Visibility.Collapsed : Visibility.Visible;
        var settings = _settings;
        if (settings is not null)
        {
            var tab = youtube ? "youtube" : "localFile";
            if (settings.SendToIPadTab != tab)
            {
                settings.SendToIPadTab = tab;
                settings.SaveToStorage();
            }
        }
    }

    private void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        // Marking Enter handled keeps the key from being processed further after it has started a
        // search.
        e.Handled = true;
        StartSearch();
    }

    private void Search_Click(object sender, RoutedEventArgs e) => StartSearch();

    /// <summary>
    /// Entry point for both triggers. It is async void, so the catch keeps a search exception from
    /// being rethrown on the UI context.
    /// </summary>
    private async void StartSearch()
    {
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which SearchAsync
            // needs because it updates controls after every await.
            await SearchAsync().ConfigureAwait(true);
        }
        catch (Exception error)
        {
            Log.App.Error("crash_unhandled source=youtube_search " + LogErrorFields.Fields(error));
        }
    }

    private async System.Threading.Tasks.Task SearchAsync()
    {
        var source = _source;
        var instances = _instances;
        if (source is null || instances is null) return;

        var query = SearchBox.Text.Trim();
        // Blank or whitespace-only input does nothing and leaves the previous results on screen.
        if (query.Length == 0) return;

        // Make sure the instance health checks are running before searching.
        // 検索の前にインスタンスの監視を開始しておく。
        instances.StartMonitoring();
        // Cancelling the previous search makes its SearchAsync return without touching the status
        // row or the results owned by this run.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        ShowSearchStatus(searching: true, text: "検索中...");
        ClearResults();

        var op = Log.NewOp();
        // If the text parses to a video id, only that video is fetched and wrapped in a one-item
        // list instead of running a search.
        var videoId = YouTubeUrlParser.VideoIdFromUrlText(query);
        var kind = videoId is null ? "search" : "url_fetch";
        Log.Source.Notice("search_start kind=" + kind + " trigger=manual op=" + op);

        try
        {
            IReadOnlyList<VideoSearchItem> items = videoId is null
                ? await source.SearchAsync(query, op, cts.Token).ConfigureAwait(true)
                : [await source.FetchItemAsync(videoId, op, cts.Token).ConfigureAwait(true)];
            // Checked after the await because a newer search may have cancelled this one even
            // though the call still completed; stale items must not replace the newer run's rows.
            if (cts.IsCancellationRequested) return;
            ShowResults(items);
            // An empty list shows the not-found message; otherwise the text is cleared, which
            // hides the status row.
            ShowSearchStatus(searching: false, text: items.Count == 0 ? "見つかりませんでした" : "");
        }
        catch (OperationCanceledException)
        {
            // A newer search (or leaving the panel) owns the status row now.
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // The same guard applies on the failure path, so an old search's error never
            // overwrites a newer search's status.
            if (cts.IsCancellationRequested) return;
            ClearResults();
            ShowSearchStatus(searching: false, text: DescribeSearchFailure(error), warn: true);
            // The log reason depends only on the exception type, while the user-facing text comes
            // from DescribeSearchFailure.
            var reason = error is VideoSourceException ? "api_error" : "unknown";
            Log.Source.Error($"search_fail reason={reason} kind={kind} trigger=manual {LogErrorFields.Fields(error)} op={op}");
        }
        finally
        {
            // Clears the field only if no newer search has replaced it; otherwise the newer run's
            // source would be lost and could no longer be cancelled. This call always disposes its
            // own source.
            if (ReferenceEquals(_searchCts, cts)) _searchCts = null;
            cts.Dispose();
        }
    }

    /// <summary>
    /// Arm order matters: the two specific Kinds must come before the bare VideoSourceException
    /// arm. Any exception of another type gets the network wording.
    /// </summary>
    private static string DescribeSearchFailure(Exception error) => error switch
    {
        VideoSourceException { Kind: VideoSourceErrorKind.InvalidVideoId }
            => "YouTube の URL から動画を特定できませんでした",
        VideoSourceException { Kind: VideoSourceErrorKind.AllInstancesFailed }
            => "検索できませんでした（インスタンスに接続できません）",
        VideoSourceException
            => "検索できませんでした",
        _ => "検索できませんでした（ネットワークを確認してください）"
    };

    /// <summary>
    /// The row is visible while searching or whenever there is text; for example, searching false
    /// with empty text hides it completely.
    /// </summary>
    private void ShowSearchStatus(bool searching, string text, bool warn = false)
    {
        SearchRing.IsActive = searching;
        SearchRing.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
        SearchStatus.Text = text;
        // warn is set only on the failure path, which switches the text to the orange brush.
        var key = warn ? "OrangeBrush" : "TextSecondaryBrush";
        if (Application.Current.Resources.TryGetValue(key, out var brush) && brush is Brush tinted)
        {
            SearchStatus.Foreground = tinted;
        }
        SearchStatusRow.Visibility = searching || text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ClearResults()
    {
        // Cancels in-flight thumbnail downloads — new results (or leaving the
        // panel) must not keep pulling images for rows that no longer exist.
        // 進行中のサムネイル取得も止める（行が消えた先で画像を引き続けない）。
        _thumbnailCts?.Cancel();
        // Disposed after cancelling and set to null so ShowResults starts from a fresh source.
        _thumbnailCts?.Dispose();
        _thumbnailCts = null;
        ResultsPanel.Children.Clear();
        // Kept in step with the rows so Refresh never toggles buttons that are no longer in the
        // panel.
        _sendButtons.Clear();
        ResultsScroll.Visibility = Visibility.Collapsed;
    }

    private void ShowResults(IReadOnlyList<VideoSearchItem> items)
    {
        ClearResults();
        // One token for all rows. The next ClearResults cancels it and stops every pending
        // thumbnail of this set.
        var cts = new CancellationTokenSource();
        _thumbnailCts = cts;
        foreach (var item in items)
        {
            ResultsPanel.Children.Add(MakeResultRow(item, cts.Token));
        }
        // An empty list keeps the scroller hidden.
        ResultsScroll.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Applies the current availability to the new send buttons.
        // 新しい行の送信ボタンに現在の接続状態を反映する。
        Refresh();
    }

    private Border MakeResultRow(VideoSearchItem item, CancellationToken thumbnailToken)
    {
        // Four columns: the thumbnail, the text block (which takes the remaining width), the
        // send-A button and the send-B button.
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Placeholder until the (asynchronous) thumbnail arrives.
        // サムネイルが来るまでの受け皿。
        var frame = new Border
        {
            Width = 96,
            Height = 54,
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center
        };
        if (Application.Current.Resources.TryGetValue("SurfaceSecondaryBrush", out var surfaceBrush)
            && surfaceBrush is Brush surface)
        {
            frame.Background = surface;
        }
        var thumbnail = item.ThumbnailUrl;
        if (thumbnail is not null)
        {
            var image = new Image { Stretch = Stretch.UniformToFill };
            frame.Child = image;
            // Not awaited, so rows appear at once. LoadThumbnailAsync catches every exception
            // itself, so the discarded task never carries an unobserved fault.
            _ = LoadThumbnailAsync(image, thumbnail, thumbnailToken);
        }
        row.Children.Add(frame);

        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text = item.Title,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Joins the author and the formatted length with two spaces and drops null or empty parts.
        // For example, with no author and a length of 245 seconds the result is "4:05".
        var meta = string.Join(
            "  ",
            new[] { item.Author, item.LengthSeconds is { } len ? FormatDuration(len) : null }
                .Where(s => !string.IsNullOrEmpty(s)));
        // No meta line is added when both parts are missing.
        if (meta.Length > 0)
        {
            var metaText = new TextBlock { Text = meta };
            // The caption style is required, because the indexer throws if the resource is absent;
            // the brush lookups around it are optional.
            metaText.Style = (Style)Application.Current.Resources["SmdCaptionStyle"];
            if (Application.Current.Resources.TryGetValue("TextSecondaryBrush", out var secondary)
                && secondary is Brush dim)
            {
                metaText.Foreground = dim;
            }
            info.Children.Add(metaText);
        }
        Grid.SetColumn(info, 1);
        row.Children.Add(info);

        // MakeSendButton also registers each button in _sendButtons so later Refresh calls reach
        // it.
        var sendA = MakeSendButton(item, LoadTarget.A);
        var sendB = MakeSendButton(item, LoadTarget.B);
        Grid.SetColumn(sendA, 2);
        Grid.SetColumn(sendB, 3);
        row.Children.Add(sendA);
        row.Children.Add(sendB);

        var card = new Border
        {
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(8),
            Child = row
        };
        if (Application.Current.Resources.TryGetValue("SurfaceSecondaryBrush", out var cardBrush)
            && cardBrush is Brush cardSurface)
        {
            card.Background = cardSurface;
        }
        return card;
    }

    private async Task LoadThumbnailAsync(Image image,System.Uri url,CancellationToken ct)
    {
        try
        {
            var fetcher = _thumbnails;
            if (fetcher is null) return;
            var bytes = await fetcher.FetchAsync(url, ct).ConfigureAwait(true);
            // Null bytes mean there is nothing to show. A cancelled token skips decoding for a row
            // that has already been removed.
            if (bytes is null || ct.IsCancellationRequested) return;

            var stream = new InMemoryRandomAccessStream();
            try
            {
                await stream.WriteAsync(bytes.AsBuffer());
                // WriteAsync leaves the position at the end, so it must be rewound before
                // SetSourceAsync reads the stream.
                stream.Seek(0);
                // Decodes at the frame's 96-pixel width instead of the image's full resolution.
                var bitmap = new BitmapImage { DecodePixelWidth = 96 };
                await bitmap.SetSourceAsync(stream);
                // Checked again because the result set can be cancelled while the decode is
                // running.
                if (!ct.IsCancellationRequested)
                {
                    image.Source = bitmap;
                }
            }
            finally
            {
                // The stream is disposed whether the decode succeeds or throws.
                stream.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            // The result set moved on (new search / panel closed); a missing
            // thumbnail is the desired outcome, not a fault.
        }
        catch (Exception error) when (error is System.Runtime.InteropServices.COMException
                                      or ArgumentException
                                      or IOException)
        {
            // The stream or the WinRT bitmap can fail for I/O or codec reasons.
            // Throttled, so a run of undecodable thumbnails does not flood the log.
            // ストリームや WinRT のビットマップ処理は入出力やコーデックの理由で落ちうる。
            // スロットリングし、デコードできないサムネイルが続いてもログを埋めないようにする。
            var thumbnailAttempt = LogThrottle.Gate("ui_thumbnail_fail", 20);
            // The message is logged only when the gate returns a value, and that value is recorded
            // as the occurrence count.
            if (thumbnailAttempt is { } thumbnailOccurrences)
            {
                // Keep resource paths off the file sink (privacy by default).
                // サムネイル URL のリソースパスはファイルの記録にも残さない。
                Log.Source.Notice($"ui_thumbnail_fail reason=decode occurrences={thumbnailOccurrences}");
            }
        }
        catch (Exception error)
        {
            // Catches whatever the earlier handlers let through, so nothing escapes the
            // fire-and-forget task.
            Log.App.Error("crash_unhandled source=youtube_thumbnail " + LogErrorFields.Fields(error));
        }
    }

    private Button MakeSendButton(VideoSearchItem item, LoadTarget target)
    {
        // Any target other than A is labelled B.
        var letter = target == LoadTarget.A ? "A" : "B";
        var button = new Button
        {
            Content = letter,
            MinWidth = 44,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTipService.SetToolTip(button, $"Player {letter} へ送る");
        // The id combines the letter and the row's video id, for example "YouTubeSendA-" followed
        // by the id, so each row's buttons can be found individually.
        AutomationProperties.SetAutomationId(button, "YouTubeSend" + letter + "-" + item.VideoId);
        button.Click += async (_, _) =>
        {
            try
            {
                // Availability is checked again at click time, independent of the button's enabled
                // state.
                if (_broadcaster is null || _broadcaster.Availability != SenderAvailability.Available) return;
                // item and target are captured per button, so each button sends its own row's
                // video to its own player.
                await _broadcaster.LoadRemoteAsync(item, target).ConfigureAwait(true);
            }
            catch (Exception error)
            {
                Log.App.Error("crash_unhandled source=youtube_send " + LogErrorFields.Fields(error));
            }
        };
        _sendButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Formats seconds as a clock: 3725 gives h=1, m=2, s=5 and "1:02:05", while 245 gives "4:05"
    /// with no hour part.
    /// </summary>
    private static string FormatDuration(int seconds)
    {
        var h = seconds / 3600;
        var m = seconds / 60 % 60;
        var s = seconds % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
    }

    /// <summary>
    /// Lowercase extensions shared by the picker filter and the drop check; the drop check
    /// lowercases the file's extension, so ".MP4" is accepted too.
    /// </summary>
    private static readonly string[] VideoExtensions = new[] { ".mp4", ".m4v", ".mov" };

    /// <summary>
    /// async void handlers; PickAsync catches every exception, so nothing escapes them.
    /// </summary>
    private async void PickA_Click(object sender, RoutedEventArgs e) => await PickAsync(LoadTarget.A);
    private async void PickB_Click(object sender, RoutedEventArgs e) => await PickAsync(LoadTarget.B);

    private async Task PickAsync(LoadTarget target)
    {
        try
        {
            // Returns before the picker opens if sending is unavailable.
            if (_broadcaster is null || _broadcaster.Availability != SenderAvailability.Available) return;
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary
            };
            foreach (var extension in VideoExtensions)
            {
                picker.FileTypeFilter.Add(extension);
            }
            // A desktop WinUI app must attach the picker to a window handle before showing it.
            InitializeWithWindow.Initialize(picker, _windowHandle);
            var file = await picker.PickSingleFileAsync();
            // Null means the user closed the picker without choosing a file.
            if (file is null) return;
            await _broadcaster.LoadFileAsync(file.Path, target);
        }
        catch (Exception error)
        {
            Log.App.Error("crash_unhandled source=local_video_pick " + LogErrorFields.Fields(error));
        }
    }

    private void Card_DragOver(object sender, DragEventArgs e)
    {
        // A null broadcaster compares unequal to Available, so the drop is refused.
        var canLoad = _broadcaster?.Availability == SenderAvailability.Available;
        // Copy, not Move — the file on the PC must survive the load.
        // 移動ではなく複製。PC 側のファイルは読み込んでも残さなければならない。
        e.AcceptedOperation = canLoad ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
                                      : Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
        // The caption is set even when the operation is None.
        e.DragUIOverride.Caption = "iPad へ送る";
    }

    private async void CardA_Drop(object sender, DragEventArgs e) => await DropAsync(e, LoadTarget.A);
    private async void CardB_Drop(object sender, DragEventArgs e) => await DropAsync(e, LoadTarget.B);

    private async Task DropAsync(DragEventArgs e, LoadTarget target)
    {
        try
        {
            if (_broadcaster is null || _broadcaster.Availability != SenderAvailability.Available) return;
            // Drops without storage items, such as plain text, are ignored.
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
            var items = await e.DataView.GetStorageItemsAsync();
            // Only the first file of a multi-file drop is used; folders are skipped by OfType.
            var file = items.OfType<Windows.Storage.StorageFile>().FirstOrDefault();
            if (file is null) return;
            // Only video files are sent; anything else is reported as rejected.
            // 動画ファイルだけを送り、それ以外は拒否として報告する。
            if (!VideoExtensions.Contains(Path.GetExtension(file.Path).ToLowerInvariant()))
            {
                // A non-video file is passed to the broadcaster with its name and target instead
                // of being dropped silently.
                _broadcaster.ReportDropRejected(file.Name, target);
                return;
            }
            await _broadcaster.LoadFileAsync(file.Path, target);
        }
        catch (Exception error)
        {
            Log.App.Error("crash_unhandled source=local_video_drop " + LogErrorFields.Fields(error));
        }
    }
}
