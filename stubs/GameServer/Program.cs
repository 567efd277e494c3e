// Stand-in for the game's server: runs GameServer until Ctrl+C or SIGTERM.
// Usage: GameServer [settings.json] [version.json] [bundles folder]
using System.Runtime.InteropServices;

internal static class Program
{
    private static void Main(string[] args)
    {
        // Settings and bundles relative to the current directory; version.json is copied beside the program.
        string settingsPath = args.Length > 0 ? args[0] : Path.Combine("Resources", "AppEnvironmentSettings.json");
        string versionPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "version.json");
        string bundlesPath = args.Length > 2 ? args[2] : Path.Combine("stubs", "GameServer", "bundles");

        var server = new GameServer(Path.GetFullPath(settingsPath), Path.GetFullPath(versionPath), Path.GetFullPath(bundlesPath));
        server.Start();
        foreach (var p in server.Prefixes) Console.WriteLine("Listening on " + p);

        // Stdin is not watched (it may be /dev/null); only a signal ends the program.
        var done = new ManualResetEventSlim();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
        done.Wait();

        server.Stop();
        Console.WriteLine("Stopped");
    }
}
