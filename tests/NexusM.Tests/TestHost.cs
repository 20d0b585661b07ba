using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;

// The hosts bind fixed UDP ports and share the program's folder: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NexusM.Tests;

/// <summary>
/// Starts the real program (Program.cs) from the test output folder, which is the program's
/// folder: NexusM.conf, data/, certs/ and assets/ live there.
/// </summary>
public static class TestHost
{
    public static readonly string ProgramDir = AppContext.BaseDirectory;

    /// <summary>Writes NexusM.conf, clears what earlier starts left unless told not to, and starts the host.</summary>
    public static WebApplicationFactory<Program> Start(string conf, bool clean = true)
    {
        SqliteConnection.ClearAllPools();
        if (clean)
            foreach (var dir in new[] { "data", "assets", "certs" }.Select(d => Path.Combine(ProgramDir, d)))
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        File.WriteAllText(Path.Combine(ProgramDir, "NexusM.conf"), conf);
        var factory = new WebApplicationFactory<Program>();
        _ = factory.Services;
        return factory;
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "nexusm-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Waits until a socket of this network namespace is bound to the UDP port.</summary>
    public static Task<bool> UdpPortBound(int port) =>
        WaitFor(() => File.ReadLines("/proc/net/udp").Skip(1).Any(line => line.Trim().Split(' ')[1].EndsWith($":{port:X4}")), 10);

    /// <summary>Polls until the condition holds or the time is up.</summary>
    public static async Task<bool> WaitFor(Func<bool> condition, int seconds)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
            if (condition()) return true;
        return condition();
    }
}
