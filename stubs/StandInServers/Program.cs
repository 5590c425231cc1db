// Stand-in servers for telveTia (see StandInServer.cs): runs them by hand on 127.0.0.1.
// dotnet run --project stubs/StandInServers -- [--port 5080] [--data <folder with products-telveTia.json and packages/>]
namespace StandInServers;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 5080;
        string? data = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--data") data = Path.GetFullPath(args[i + 1]);
        }
        using var server = new StandInServer(port, data) { OnLog = Console.WriteLine };
        server.Start();
        Console.WriteLine($"Stand-in servers on {server.BaseUrl} (packages: {server.PackageDir})");
        Console.WriteLine($"Point telveTia at them: \"ServiceBaseUrl\": \"{server.BaseUrl}\" in config.json.");
        Console.WriteLine("Confirm a QR login: open the QR code's URL (/scan?event_key=...). Enter or Ctrl+C stops.");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        _ = Task.Run(() => { if (Console.ReadLine() != null) done.Set(); });
        done.Wait();
    }
}
