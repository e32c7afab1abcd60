using System.Runtime.CompilerServices;

namespace StreamMixDisplay.Tests.Helpers;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a temporary folder before any test runs,
/// so settings.json, peer-id.txt and the log ring stay out of the user's home.
/// </summary>
internal static class TestDataHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "smd-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); } catch { }
        };
    }
}
