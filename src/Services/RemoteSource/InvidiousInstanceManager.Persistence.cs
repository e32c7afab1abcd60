using System.Net.Http;
using StreamMixDisplay.Utilities;

namespace StreamMixDisplay.Services.RemoteSource;

internal sealed partial class InvidiousInstanceManager
{
    private readonly object _saveGate = new();

    /// <summary>The client that probes the instances; the UI thumbnail fetcher shares it.</summary>
    internal HttpClient Http => _http;

    /// <summary>Writes the user instances and the fallback toggle to the settings path, in the shape that
    /// LoadFromDisk reads. A failure is logged, and the settings in memory stay in force.</summary>
    public void SaveToDisk()
    {
        ConfigDto dto;
        lock (_gate)
        {
            dto = new ConfigDto
            {
                UserInstances = _userInstances.Select(i => new InstanceDto { Host = i.Host, Proxy = i.Proxy.ToWire() }).ToList(),
                DefaultFallbackEnabled = _defaultFallbackEnabled,
            };
        }
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(dto);
            // Written beside the file and moved into place, so a crash cannot leave a truncated file.
            lock (_saveGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_settingsPath))!);
                var temp = _settingsPath + ".tmp";
                File.WriteAllText(temp, json);
                File.Move(temp, _settingsPath, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.App.Error($"config_save_fail reason=invidious {LogErrorFields.Fields(ex)}");
        }
    }
}
