/*
 * Holds the app's user settings as observable properties that views bind to, and saves or loads
 * them as indented JSON in a per-user local application data folder. LoadFromStorage reads the
 * file into the nullable-field DTO and copies over only the values that are present and valid, so
 * anything missing keeps the field initializer defaults. Changing the relay cache or search
 * properties, whether through bindings, loading or ResetToDefaults, runs a change hook that hands
 * both current values of the pair to a static Apply helper. Load and save failures are logged, not
 * thrown.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StreamMixDisplay.Services.RemoteSource;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Every value-type field is nullable so that a key missing from the JSON deserializes as null
    /// and can be told apart from a stored 0 or false.
    /// </summary>
    private sealed class SettingsDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("port")]
        public int? Port { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("autoDiscover")]
        public bool? AutoDiscover { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("manualIp")]
        public string ManualIp { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("manualPort")]
        public int? ManualPort { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("spoutSenderName")]
        public string SpoutSenderName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("gpuIndex")]
        public int? GpuIndex { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("oscPort")]
        public int? OscPort { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("oscHost")]
        public string OscHost { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("relayCacheEnabled")]
        public bool? RelayCacheEnabled { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("relayCacheLimitGB")]
        public int? RelayCacheLimitGB { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("ipadSearchSource")]
        public string IpadSearchSource { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("ipadSearchFolder")]
        public string IpadSearchFolder { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("sendToIPadTab")]
        public string SendToIPadTab { get; set; }
    }

    /// <summary>
    /// Resolved on each access, and shared by SaveToStorage, which creates the folder, and
    /// SettingsFilePath.
    /// </summary>
    private static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "StreamMixDisplay");

    private static string SettingsFilePath => Path.Combine(SettingsDirectory, "settings.json");

    [ObservableProperty]
    private int _port;

    /// <summary>
    /// Also raises a change for IsManualEntryEnabled, because that property is computed from
    /// AutoDiscover and has no backing field to notify on its own.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManualEntryEnabled))]
    private bool _autoDiscover = true;

    [ObservableProperty]
    private string _manualIp = string.Empty;

    [ObservableProperty]
    private int _manualPort = 8080;

    [ObservableProperty]
    private string _spoutSenderName = "StreamMix Display";

    [ObservableProperty]
    private int _gpuIndex;

    [ObservableProperty]
    private int _oscPort = 8000;

    [ObservableProperty]
    private string _oscHost = "127.0.0.1";

    [ObservableProperty]
    private bool _relayCacheEnabled = true;

    [ObservableProperty]
    private int _relayCacheLimitGB = AppConfig.Relay.CacheDefaultLimitGB;

    [ObservableProperty]
    private string _ipadSearchSource = "youtube";

    [ObservableProperty]
    private string _ipadSearchFolder = string.Empty;

    [ObservableProperty]
    private string _sendToIPadTab = "youtube";

    public bool IsManualEntryEnabled => !AutoDiscover;

    /// <summary>
    /// The generated setter runs this hook only when the value actually changes. Apply always
    /// receives the other member of the pair as it currently stands, so cache state and limit reach
    /// the helper together.
    /// </summary>
    partial void OnRelayCacheEnabledChanged(bool value)
        => RelayCacheSettings.Apply(value, RelayCacheLimitGB);

    partial void OnRelayCacheLimitGBChanged(int value)
        => RelayCacheSettings.Apply(RelayCacheEnabled, value);

    /// <summary>
    /// Like the relay cache hooks, each search hook passes its own new value along with the current
    /// value of its partner.
    /// </summary>
    partial void OnIpadSearchSourceChanged(string value)
        => IpadSearchSettings.Apply(value, IpadSearchFolder);

    partial void OnIpadSearchFolderChanged(string value)
        => IpadSearchSettings.Apply(IpadSearchSource, value);

    [RelayCommand]
    private void OpenSpoutDownloadPage()
    {
        // UseShellExecute must be true for a web address to open in the default handler, because
        // otherwise Process.Start tries to run the string as an executable.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("https://github.com/leadedge/Spout2")
            {
                UseShellExecute = true
            });
    }

    /// <summary>
    /// Assigns through the generated properties rather than the fields, so bindings update and the
    /// Apply hooks fire for any value that differs from its default. These values must be kept in
    /// step with the field initializers above.
    /// </summary>
    [RelayCommand]
    private void ResetToDefaults()
    {
        Port = 0;
        AutoDiscover = true;
        ManualIp = string.Empty;
        ManualPort = 8080;
        SpoutSenderName = "StreamMix Display";
        GpuIndex = 0;
        OscPort = 8000;
        OscHost = "127.0.0.1";
        RelayCacheEnabled = true;
        RelayCacheLimitGB = AppConfig.Relay.CacheDefaultLimitGB;
        IpadSearchSource = "youtube";
        IpadSearchFolder = string.Empty;
        SendToIPadTab = "youtube";
    }

    /// <summary>
    /// Loads settings from %LocalAppData%\StreamMixDisplay\settings.json.
    /// Keeps defaults if the file is missing; logs read or parse errors.
    /// </summary>
    public void LoadFromStorage()
    {
        try
        {
            // A missing file is the normal first-run case and leaves every default in place.
            var filePath = SettingsFilePath;
            if (!File.Exists(filePath))
                return;

            var json = File.ReadAllText(filePath);
            // Malformed JSON throws here, before any property is assigned, so defaults survive and
            // the catch logs the error. A file containing just the literal null yields a null DTO.
            var dto = JsonSerializer.Deserialize<SettingsDto>(json);
            if (dto is null)
                return;

            if (dto.Port.HasValue)
            {
                Port = dto.Port.Value;
            }

            if (dto.AutoDiscover.HasValue)
            {
                AutoDiscover = dto.AutoDiscover.Value;
            }

            if (dto.ManualIp is not null)
            {
                ManualIp = dto.ManualIp;
            }

            if (dto.ManualPort.HasValue)
            {
                ManualPort = dto.ManualPort.Value;
            }

            // Blank or whitespace names are ignored, whereas ManualIp accepts an empty string.
            if (!string.IsNullOrWhiteSpace(dto.SpoutSenderName))
            {
                SpoutSenderName = dto.SpoutSenderName;
            }

            if (dto.GpuIndex.HasValue)
            {
                GpuIndex = dto.GpuIndex.Value;
            }

            // A stored port of 0 or a negative value is ignored. For example, 0 leaves OscPort at
            // 8000.
            if (dto.OscPort is > 0)
            {
                OscPort = dto.OscPort.Value;
            }

            if (!string.IsNullOrWhiteSpace(dto.OscHost))
            {
                OscHost = dto.OscHost;
            }

            // RelayCacheEnabled is assigned before the limit, so if both differ from their
            // defaults, Apply runs twice: first with the old limit, then with the loaded one.
            if (dto.RelayCacheEnabled.HasValue)
            {
                RelayCacheEnabled = dto.RelayCacheEnabled.Value;
            }

            if (dto.RelayCacheLimitGB.HasValue)
            {
                // The stored limit passes through ClampGB before it is assigned, so an edited file
                // cannot push an out-of-range value into the hook.
                RelayCacheLimitGB =
                    RelayCacheSettings.ClampGB(dto.RelayCacheLimitGB.Value);
            }

            if (dto.IpadSearchSource is not null)
            {
                // Only the exact, case-sensitive "localFiles" is kept. Anything else, for example
                // "LocalFiles", becomes "youtube".
                IpadSearchSource = dto.IpadSearchSource == "localFiles"
                    ? "localFiles"
                    : "youtube";
            }

            if (dto.IpadSearchFolder is not null)
            {
                IpadSearchFolder = dto.IpadSearchFolder;
            }

            if (dto.SendToIPadTab is not null)
            {
                // Normalized the same way, but the only value kept besides "youtube" is the exact
                // string "localFile".
                SendToIPadTab =
                    dto.SendToIPadTab == "localFile" ? "localFile" : "youtube";
            }
        }
        catch (Exception ex)
        {
            Log.App.Error("config_load_fail " + LogErrorFields.Fields(ex));
        }
    }

    /// <summary>
    /// Saves current settings to %LocalAppData%\StreamMixDisplay\settings.json.
    /// Logs any I/O errors.
    /// </summary>
    public void SaveToStorage()
    {
        try
        {
            // Does nothing if the folder already exists, and must run before the write below,
            // which cannot create missing directories.
            Directory.CreateDirectory(SettingsDirectory);

            // The ?? fallbacks cover string properties that a binding has set to null, so the
            // saved file matches what LoadFromStorage would accept. The limit is clamped again on
            // the way out.
            var dto = new SettingsDto
            {
                Port = Port,
                AutoDiscover = AutoDiscover,
                ManualIp = ManualIp ?? string.Empty,
                ManualPort = ManualPort,
                SpoutSenderName = SpoutSenderName ?? "StreamMix Display",
                GpuIndex = GpuIndex,
                OscPort = OscPort,
                OscHost = OscHost ?? "127.0.0.1",
                RelayCacheEnabled = RelayCacheEnabled,
                RelayCacheLimitGB =
                    RelayCacheSettings.ClampGB(RelayCacheLimitGB),
                IpadSearchSource = IpadSearchSource,
                IpadSearchFolder = IpadSearchFolder ?? string.Empty,
                SendToIPadTab = SendToIPadTab
            };

            var json = JsonSerializer.Serialize(
                dto,
                new JsonSerializerOptions { WriteIndented = true });

            // Replaces the whole file, so any keys this DTO does not know about are dropped.
            File.WriteAllText(SettingsFilePath, json);
        }
        catch (Exception ex)
        {
            // Save failures are only logged, so the caller gets no signal that the settings were
            // not persisted.
            Log.App.Error("config_save_fail " + LogErrorFields.Fields(ex));
        }
    }
}
