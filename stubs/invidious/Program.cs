// A stand-in for an Invidious server: the app's Invidious client can't reach a real instance here,
// so this small program answers the API calls the app makes, from a catalogue of videos it makes itself.
// Run: dotnet run --project stubs/invidious [port]
namespace InvidiousStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 0;
        await using var server = await StandInServer.StartAsync(port);
        Console.WriteLine($"Invidious stand-in: instance {server.Instance} (self-signed HTTPS), videos {string.Join(", ", server.VideoIds)}");
        Console.WriteLine("Ctrl+C stops it.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }
}
