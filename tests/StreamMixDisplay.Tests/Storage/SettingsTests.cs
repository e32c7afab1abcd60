/*
 * Checks SettingsViewModel persistence through the single settings.json under the test data root.
 * One test saves non-default values and loads them into a fresh instance. The others write the
 * file by hand: truncated JSON must leave every default in place and the file unchanged, and
 * values outside their range must be reset on load.
 */
using StreamMixDisplay.Tests.Helpers;
using StreamMixDisplay.ViewModels;
using Xunit;

namespace StreamMixDisplay.Tests.Storage;

// Both tests use the one settings.json under the tests' LocalApplicationData (Helpers/TestDataHome.cs),
// so they stay in one class and run one after the other.
public class SettingsTests
{
    private static readonly string SettingsFile = Path.Combine(TestDataHome.Root, "StreamMixDisplay", "settings.json");

    [Fact]
    public void SaveThenLoadRoundTripsEverySetting()
    {
        // Every field is set away from its default, so a field that is not saved or not loaded
        // shows up as a mismatch.
        var saved = new SettingsViewModel
        {
            Port = 9100, AutoDiscover = false, ManualIp = "127.0.0.1", ManualPort = 9200,
            SpoutSenderName = "Stage Left", GpuIndex = 1, OscPort = 9300, OscHost = "0.0.0.0",
            RelayCacheEnabled = false, RelayCacheLimitGB = 42, IpadSearchSource = "localFiles",
            IpadSearchFolder = "/media/videos", SendToIPadTab = "localFile",
        };
        saved.SaveToStorage();
        Assert.True(File.Exists(SettingsFile));

        var loaded = new SettingsViewModel();
        loaded.LoadFromStorage();
        Assert.Equal(
            (saved.Port, saved.AutoDiscover, saved.ManualIp, saved.ManualPort, saved.SpoutSenderName, saved.GpuIndex, saved.OscPort),
            (loaded.Port, loaded.AutoDiscover, loaded.ManualIp, loaded.ManualPort, loaded.SpoutSenderName, loaded.GpuIndex, loaded.OscPort));
        Assert.Equal(
            (saved.OscHost, saved.RelayCacheEnabled, saved.RelayCacheLimitGB, saved.IpadSearchSource, saved.IpadSearchFolder, saved.SendToIPadTab),
            (loaded.OscHost, loaded.RelayCacheEnabled, loaded.RelayCacheLimitGB, loaded.IpadSearchSource, loaded.IpadSearchFolder, loaded.SendToIPadTab));
    }

    [Fact]
    public void CorruptFileKeepsDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // The JSON is cut off partway through, so it cannot be parsed at all.
        File.WriteAllText(SettingsFile, "{\"oscPort\": 9400, \"manualIp\": ");

        var settings = new SettingsViewModel();
        settings.LoadFromStorage();
        // 8000, an empty ManualIp and AutoDiscover true are the defaults; the 9400 that appears
        // before the break is not applied.
        Assert.Equal((8000, "", true), (settings.OscPort, settings.ManualIp, settings.AutoDiscover));
        // A failed load does not rewrite or delete the file.
        Assert.Equal("{\"oscPort\": 9400, \"manualIp\": ", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void LoadNormalizesValuesOutsideTheirRange()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, """
            {"oscPort": 0, "oscHost": " ", "spoutSenderName": "", "relayCacheLimitGB": 500,
             "ipadSearchSource": "LocalFiles", "sendToIPadTab": "other", "manualIp": ""}
            """);

        // ManualIp is preset so the test can show that the empty string in the file replaces it.
        var settings = new SettingsViewModel { ManualIp = "127.0.0.1" };
        settings.LoadFromStorage();
        Assert.Equal((8000, "127.0.0.1", "StreamMix Display", 100), (settings.OscPort, settings.OscHost, settings.SpoutSenderName, settings.RelayCacheLimitGB));
        // "LocalFiles" differs from "localFiles" only by case, yet it falls back to youtube just
        // as the unknown tab "other" does.
        Assert.Equal(("youtube", "youtube", ""), (settings.IpadSearchSource, settings.SendToIPadTab, settings.ManualIp));
    }
}
