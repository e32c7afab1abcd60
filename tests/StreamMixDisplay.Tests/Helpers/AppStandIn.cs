// Stand-in for the WinUI application class (src/App.xaml.cs), which needs XAML and stays out of the
// test build. It declares only the static member that the view models call.
namespace StreamMixDisplay;

public partial class App
{
    internal static void WriteCrashLog(string source, string detail) { }
}
