/*
 * Backs a settings dialog that loads each field from a SettingsViewModel when it is built,
 * validates and writes them back when the primary button is pressed, then persists them with
 * SaveToStorage. The Invidious instance list is edited on a private copy, and the copy is
 * published through two properties only on a successful OK, so a cancelled dialog leaves them at
 * their starting values. Folder and log-export pickers run as async handlers that catch their own
 * failures and report them in the dialog. Several XAML event handlers guard against firing while
 * InitializeComponent is still creating the controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using StreamMixDisplay.Decode;
using StreamMixDisplay.Services.RemoteSource;
using StreamMixDisplay.Utilities;
using StreamMixDisplay.ViewModels;
using WinRT.Interop;

namespace StreamMixDisplay.Views;

/// <summary>
/// 設定ダイアログ。
/// フィールド単位のバリデーションと保存はここで行う。
/// </summary>
public sealed partial class SettingsDialog : ContentDialog
{
    /// <summary>
    /// Shared view model: the constructor reads from it and OnPrimaryButtonClick writes back to it
    /// and saves it.
    /// </summary>
    readonly SettingsViewModel _viewModel;
    /// <summary>
    /// Native window handle used to parent the pickers; 0 means no owner is set.
    /// </summary>
    readonly nint _ownerWindowHandle;

    /// <summary>作業中の Invidious インスタンス集合で OK 時に保存状態に反映する。</summary>
    internal IReadOnlyList<InvidiousInstance> InvidiousUserInstances { get; private set; }

    /// <summary>既定集合にもフォールバックする設定。</summary>
    internal bool InvidiousFallbackEnabled { get; private set; } = true;

    /// <summary>編集中のユーザー保有集合。</summary>
    readonly List<InvidiousInstance> _invidiousUser = new();

    /// <summary>iPad検索のローカルフォルダ。</summary>
    string _ipadSearchFolder = string.Empty;

    /// <param name="ownerWindowHandle">ピッカーをこのウィンドウに紐づける。0 なら紐づけない。</param>
    /// <param name="invidious">Invidious 設定の注入点。null なら Invidious の設定欄を隠す。</param>
    internal SettingsDialog(SettingsViewModel viewModel,
                            nint ownerWindowHandle = 0,
                            InvidiousInstanceManager invidious = null)
    {
        // Both fields are assigned before InitializeComponent, so handlers fired during XAML setup
        // can already use them.
        _viewModel = viewModel;
        _ownerWindowHandle = ownerWindowHandle;
        InitializeComponent();

        if (invidious is null)
        {
            InvidiousSection.Visibility = Visibility.Collapsed;
        }
        else
        {
            // The new-instance policy box lists every ProxyPolicy in enum order, so an item's
            // index is cast straight back to the enum value when an instance is added.
            foreach (var policy in Enum.GetValues<ProxyPolicy>())
                InvidiousNewPolicyBox.Items.Add(policy.DisplayName());
            InvidiousNewPolicyBox.SelectedIndex = 0;
            // Rows are edited on this copy, not on the manager's list, so removals and policy
            // changes stay local until OK.
            _invidiousUser.AddRange(invidious.EditableUserInstances);
            InvidiousFallbackToggle.IsOn = invidious.IsDefaultFallbackEnabled;
            // Until OK is pressed, the published properties keep the manager's current values,
            // which a cancelled dialog leaves unchanged.
            InvidiousUserInstances = invidious.EditableUserInstances;
            InvidiousFallbackEnabled = invidious.IsDefaultFallbackEnabled;
            RebuildInvidiousRows();
        }

        SpoutNameBox.Text = viewModel.SpoutSenderName;
        AutoDiscoverToggle.IsOn = viewModel.AutoDiscover;
        ManualIpBox.Text = viewModel.ManualIp;
        ManualPortBox.Value = viewModel.ManualPort;
        OscHostBox.Text = viewModel.OscHost;
        OscPortBox.Value = viewModel.OscPort;
        RelayCacheToggle.IsOn = viewModel.RelayCacheEnabled;
        // The stored limit is clamped before display, so an out-of-range saved value shows as the
        // nearest allowed value.
        RelayCacheLimitBox.Value = RelayCacheSettings.ClampGB(viewModel.RelayCacheLimitGB);
        RelayCacheLimitBox.IsEnabled = viewModel.RelayCacheEnabled;
        _ipadSearchFolder = viewModel.IpadSearchFolder ?? string.Empty;
        // Any stored value other than "localFiles", including null, selects the first item.
        IpadSearchSourceBox.SelectedIndex = viewModel.IpadSearchSource == "localFiles" ? 1 : 0;
        RefreshIpadSearchFolder();

        // The manual IP and port boxes start enabled only when auto-discovery is off, matching
        // what AutoDiscoverToggle_Toggled does later.
        var manual = !viewModel.AutoDiscover;
        ManualIpBox.IsEnabled = manual;
        ManualPortBox.IsEnabled = manual;

        foreach (var name in D3D11DeviceManager.EnumerateAdapterNames())
            GpuSelector.Items.Add(name);
        var gpu = viewModel.GpuIndex;
        // A saved GPU index outside the adapter list, such as 2 when only one adapter exists,
        // falls back to the first adapter.
        GpuSelector.SelectedIndex =
            gpu >= 0 && gpu < GpuSelector.Items.Count ? gpu : 0;

        // The handler is attached last, so it only sees fields that have already been filled.
        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        var manualIp = ManualIpBox.Text.Trim();
        // The IP is checked only when auto-discovery is off, because only then is the manual
        // address used.
        if (!AutoDiscoverToggle.IsOn && (manualIp.Length == 0 || !System.Net.IPAddress.TryParse(manualIp, out _)))
        {
            ManualIpError.Text = manualIp.Length == 0
                ? "自動検索が無効のときは接続先 IP アドレスが必要です"
                : "IP アドレスの形式が正しくありません（例: 192.168.1.100）";
            ManualIpError.Visibility = Visibility.Visible;
            ManualIpBox.Focus(FocusState.Programmatic);
            // Cancelling keeps the dialog open, and the early return skips every write and the
            // save, so a bad IP leaves the view model untouched.
            args.Cancel = true;
            return;
        }
        ManualIpError.Visibility = Visibility.Collapsed;

        // Blank names and OSC hosts are replaced with fixed defaults, so neither is saved empty.
        _viewModel.SpoutSenderName = SpoutNameBox.Text.Trim();
        if (string.IsNullOrEmpty(_viewModel.SpoutSenderName))
            _viewModel.SpoutSenderName = "StreamMix Display";
        _viewModel.AutoDiscover = AutoDiscoverToggle.IsOn;
        _viewModel.ManualIp = manualIp;
        // A cleared NumberBox reports NaN, which saves the default port 8080; otherwise the cast
        // truncates any fraction.
        _viewModel.ManualPort = double.IsNaN(ManualPortBox.Value) ? 8080 : (int)ManualPortBox.Value;
        _viewModel.GpuIndex = GpuSelector.SelectedIndex;
        _viewModel.OscHost = OscHostBox.Text.Trim();
        if (string.IsNullOrEmpty(_viewModel.OscHost))
            _viewModel.OscHost = "127.0.0.1";
        // As above, a cleared box saves the default port 8000.
        _viewModel.OscPort = double.IsNaN(OscPortBox.Value) ? 8000 : (int)OscPortBox.Value;
        // The old relay cache values are captured before assignment so that only real changes are
        // logged.
        var oldRelayCacheEnabled = _viewModel.RelayCacheEnabled;
        var oldRelayCacheLimitGB = _viewModel.RelayCacheLimitGB;
        _viewModel.RelayCacheEnabled = RelayCacheToggle.IsOn;
        // A cleared box falls back to the configured default; otherwise the value is rounded, then
        // clamped, so 2.6 becomes 3 before the range check.
        _viewModel.RelayCacheLimitGB = double.IsNaN(RelayCacheLimitBox.Value) ?
            AppConfig.Relay.CacheDefaultLimitGB :
            RelayCacheSettings.ClampGB((int)Math.Round(RelayCacheLimitBox.Value));
        if (oldRelayCacheEnabled != _viewModel.RelayCacheEnabled)
            Log.App.Notice($"config_change key=relayCacheEnabled from={oldRelayCacheEnabled.ToString().ToLowerInvariant()} to={_viewModel.RelayCacheEnabled.ToString().ToLowerInvariant()}");
        if (oldRelayCacheLimitGB != _viewModel.RelayCacheLimitGB)
            Log.App.Notice($"config_change key=relayCacheLimitGB from={oldRelayCacheLimitGB} to={_viewModel.RelayCacheLimitGB}");
        var oldIpadSource = _viewModel.IpadSearchSource;
        var oldIpadFolderSet = !string.IsNullOrEmpty(_viewModel.IpadSearchFolder);
        // Index 1 maps to "localFiles" and any other index to "youtube", the reverse of the
        // mapping in the constructor.
        _viewModel.IpadSearchSource = IpadSearchSourceBox.SelectedIndex == 1
            ? "localFiles"
            : "youtube";
        _viewModel.IpadSearchFolder = _ipadSearchFolder;
        if (oldIpadSource != _viewModel.IpadSearchSource)
            Log.App.Notice($"config_change key=ipadSearchSource from={oldIpadSource} to={_viewModel.IpadSearchSource}");
        // フォルダのパスは記録せず、設定の有無だけを残す。
        var newIpadFolderSet = !string.IsNullOrEmpty(_viewModel.IpadSearchFolder);
        if (oldIpadFolderSet != newIpadFolderSet)
            Log.App.Notice($"config_change key=ipadSearchFolder from={(oldIpadFolderSet ? "set" : "unset")} to={(newIpadFolderSet ? "set" : "unset")}");
        // The Invidious values are published only when that section is shown, i.e. when a manager
        // was passed in.
        if (InvidiousSection.Visibility == Visibility.Visible)
        {
            InvidiousUserInstances = _invidiousUser.ToArray();
            InvidiousFallbackEnabled = InvidiousFallbackToggle.IsOn;
        }
        // Saving runs after every field is assigned, so one save stores the whole dialog.
        _viewModel.SaveToStorage();
    }

    /// <summary>
    /// Rebuilds every row from _invidiousUser, so add, remove and policy edits all show up by
    /// calling this method again after the list changes.
    /// </summary>
    void RebuildInvidiousRows()
    {
        InvidiousRows.Children.Clear();
        foreach (var instance in _invidiousUser)
        {
            // Each row's handlers capture the host, not the list index, because removals shift
            // indexes while the host identifies the entry.
            var host = instance.Host;
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var hostText = new TextBlock
            {
                Text = host,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            ToolTipService.SetToolTip(hostText, host);
            Grid.SetColumn(hostText, 0);

            var policyBox = new ComboBox { MinWidth = 150 };
            foreach (var policy in Enum.GetValues<ProxyPolicy>())
                policyBox.Items.Add(policy.DisplayName());
            // The combo index is the enum's underlying value, which works because the items are
            // added in Enum.GetValues order.
            policyBox.SelectedIndex = (int)instance.Proxy;
            ToolTipService.SetToolTip(policyBox, instance.Proxy.Detail());
            AutomationProperties.SetName(policyBox, host + " のプロキシ");
            policyBox.SelectionChanged += (_, _) =>
            {
                // A negative index occurs when the selection is cleared, and it is ignored rather
                // than cast to a policy.
                if (policyBox.SelectedIndex < 0)
                    return;
                var at = _invidiousUser.FindIndex(i => i.Host == host);
                if (at < 0)
                    return;
                var picked = (ProxyPolicy)policyBox.SelectedIndex;
                // The instance is replaced with a copy carrying the new policy instead of being
                // changed in place.
                _invidiousUser[at] = _invidiousUser[at] with { Proxy = picked };
                ToolTipService.SetToolTip(policyBox, picked.Detail());
            };
            Grid.SetColumn(policyBox, 1);

            var remove = new Button { Content = "✕" };
            ToolTipService.SetToolTip(remove, "このインスタンスを外す");
            AutomationProperties.SetName(remove, host + " を外す");
            remove.Click += (_, _) =>
            {
                // The row is removed by host and the list is redrawn, which drops this row and its
                // handlers.
                _invidiousUser.RemoveAll(i => i.Host == host);
                RebuildInvidiousRows();
            };
            Grid.SetColumn(remove, 2);

            row.Children.Add(hostText);
            row.Children.Add(policyBox);
            row.Children.Add(remove);
            InvidiousRows.Children.Add(row);
        }
    }

    void InvidiousAddButton_Click(object sender, RoutedEventArgs e) => AddInvidiousInstance();

    /// <summary>
    /// Pressing Enter in the host box adds the instance, and marking the key handled stops it from
    /// going on to other handlers.
    /// </summary>
    void InvidiousHostBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
            return;
        e.Handled = true;
        AddInvidiousInstance();
    }

    /// <summary>
    /// Each check runs in order and the first failure wins, so an empty box reports the
    /// missing-host message before any format check.
    /// </summary>
    void AddInvidiousInstance()
    {
        // The host is sanitized first, so the duplicate and default-host checks compare normalized
        // text.
        var host = InvidiousInstanceManager.SanitizeHost(InvidiousHostBox.Text);
        string error = null;
        if (host.Length == 0)
            error = "ホスト名を入力してください（例: invidious.example.com）";
        else if (!InvidiousInstanceManager.IsValidHost(host))
            error = "ホスト名の形式が正しくありません（例: invidious.example.com、host:port も可）";
        else if (AppConfig.Invidious.DefaultHosts.Contains(host))
            error = "標準のインスタンスです（追加しなくても使われます）";
        else if (_invidiousUser.Any(i => i.Host == host))
            error = "すでに追加されています";
        if (error != null)
        {
            InvidiousError.Text = error;
            InvidiousError.Visibility = Visibility.Visible;
            return;
        }
        // With no selection (index -1), the first policy is used.
        var policy = (ProxyPolicy)(InvidiousNewPolicyBox.SelectedIndex >= 0 ? InvidiousNewPolicyBox.SelectedIndex : 0);
        _invidiousUser.Add(new InvidiousInstance(host, policy));
        // After a successful add, the input, the policy choice and the error line are reset for
        // the next entry.
        InvidiousHostBox.Text = "";
        InvidiousNewPolicyBox.SelectedIndex = 0;
        InvidiousError.Visibility = Visibility.Collapsed;
        RebuildInvidiousRows();
    }

    void AutoDiscoverToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // 設定列の組み立て中は参照が未生成。Toggled の初期発火を無視する。
        if (ManualIpBox is null || ManualPortBox is null || ManualIpError is null)
            return;

        // Turning auto-discovery on also hides any stale IP error, because validation no longer
        // applies.
        var manual = !AutoDiscoverToggle.IsOn;
        ManualIpBox.IsEnabled = manual;
        ManualPortBox.IsEnabled = manual;
        if (!manual)
            ManualIpError.Visibility = Visibility.Collapsed;
    }

    void RelayCacheToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // 組み立て中に Toggled が発火しても、上限欄の生成前なので触らない。
        if (RelayCacheLimitBox is null)
            return;
        // The limit box is editable only while the cache is enabled; its value is still saved
        // either way.
        RelayCacheLimitBox.IsEnabled = RelayCacheToggle.IsOn;
    }

    void IpadSearchSourceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // 組み立て中は参照が未生成。初期表示は次の RefreshIpadSearchFolder が行う。
        if (IpadSearchFolderRow is null || IpadSearchFolderText is null)
            return;
        RefreshIpadSearchFolder();
    }

    /// <summary>
    /// Used by the constructor, the source selector and the folder picker, so the row visibility
    /// and the folder text stay in sync with _ipadSearchFolder.
    /// </summary>
    void RefreshIpadSearchFolder()
    {
        var localFiles = IpadSearchSourceBox.SelectedIndex == 1;
        // 「ローカルファイル」を選んだときだけ見せる: 既定の「YouTube」では要らない設定。
        IpadSearchFolderRow.Visibility = localFiles ? Visibility.Visible : Visibility.Collapsed;
        IpadSearchFolderText.Text = _ipadSearchFolder.Length == 0 ? "フォルダが未選択です" : _ipadSearchFolder;
        // The brush is looked up by key in the application resources, and an unset folder is shown
        // in the orange brush as a warning.
        IpadSearchFolderText.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[
            _ipadSearchFolder.Length == 0 ? "OrangeBrush" : "TextSecondaryBrush"];
    }

    /// <summary>フォルダの選択に失敗したときは理由を表示する。</summary>
    async void IpadSearchFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so every failure is caught here and shown in the dialog
        // instead of escaping.
        try
        {
            var picker = new Windows.Storage.Pickers.FolderPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
            };
            // The wildcard filter lets folders be picked without restricting file types.
            picker.FileTypeFilter.Add("*");
            // Desktop WinUI pickers need an owner window handle, and a handle of 0 leaves the
            // picker unparented.
            if (_ownerWindowHandle != 0)
                InitializeWithWindow.Initialize(picker, _ownerWindowHandle);

            var folder = await picker.PickSingleFolderAsync();
            // A null result means the user cancelled, and the previous folder is kept.
            if (folder is null)
                return;
            // Only the local field changes here; the view model gets the folder on OK.
            _ipadSearchFolder = folder.Path;
            RefreshIpadSearchFolder();
        }
        catch (Exception ex)
        {
            Log.App.Error("folder_pick_fail " + LogErrorFields.Fields(ex));
            IpadSearchFolderText.Text = $"フォルダを選べませんでした（{ex.GetType().Name}）";
        }
    }

    void SpoutDownloadLink_Click(object sender, RoutedEventArgs e)
        => _viewModel.OpenSpoutDownloadPageCommand.Execute(null);

    /// <summary>診断ログをユーザー選択先へコピーする（送信しない＝保存ダイアログで保存先を明示する）。</summary>
    async void ExportLogButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the finally block runs, so one export cannot start while
        // another is still in progress.
        ExportLogButton.IsEnabled = false;
        ShowExportStatus("書き出し先を選択してください…");
        try
        {
            var picker = new Windows.Storage.Pickers.FileSavePicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                SuggestedFileName = LogExporter.SuggestedFileName(),
            };
            picker.FileTypeChoices.Add("診断ログ (NDJSON)", new List<string> { ".ndjson" });
            if (_ownerWindowHandle != 0)
                InitializeWithWindow.Initialize(picker, _ownerWindowHandle);

            var destination = await picker.PickSaveFileAsync();
            if (destination is null)
            {
                ShowExportStatus("書き出しをキャンセルしました");
                return;
            }

            var path = destination.Path;
            // The export runs on a worker thread, keeping file I/O off the UI thread while the
            // dialog stays responsive.
            var result = await Task.Run(() => LogExporter.Export(path, AppConfig.Logging.ExportRecentLaunches, "recent3"));
            ShowExportStatus($"書き出しました（{result.EntryCount} 行 / {result.ByteCount / 1024} KB）");
        }
        catch (Exception ex)
        {
            // Picker and export failures share this path, and the UI shows only the exception type
            // name.
            Log.App.Error("export_fail scope=save " + LogErrorFields.Fields(ex));
            ShowExportStatus($"書き出しに失敗しました（{ex.GetType().Name}）");
        }
        finally
        {
            // The button is re-enabled on every exit path: success, cancel and failure.
            ExportLogButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shared status line for the export flow; it stays visible once it has been shown.
    /// </summary>
    void ShowExportStatus(string message)
    {
        ExportLogStatus.Text = message;
        ExportLogStatus.Visibility = Visibility.Visible;
    }
}
