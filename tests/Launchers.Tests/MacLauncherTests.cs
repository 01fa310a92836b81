/*
 * Runs the built Mac launcher in smoke mode. It checks that the launcher exits with 0, prints the
 * login pass line, starts the published server from its app folder while running, and leaves no
 * server behind. The net10.0 build is located with WindowsLauncherTests.LauncherOutput, and the
 * process list is polled every 100 ms until the launcher exits or three minutes pass.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

namespace Launchers.Tests;

public class MacLauncherTests
{
    [Fact]
    public async Task SmokeRunRendersLoginAndStopsServer()
    {
        var dir = WindowsLauncherTests.LauncherOutput("net10.0").Dir;
        var server = Path.Combine(dir, "app", "HouseholdBudget");
        Assert.True(File.Exists(server), "the build did not place the server at " + server);
        using (var probe = new TcpClient())
            Assert.ThrowsAny<SocketException>(() => probe.Connect("127.0.0.1", 5187)); // another program would answer for the server

        var start = new ProcessStartInfo(Path.Combine(dir, "MacLauncher")) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["BRILEMEX_SMOKE"] = "1";
        using var launcher = Process.Start(start)!;
        var output = launcher.StandardOutput.ReadToEndAsync();
        // Standard error is read as well, so a full pipe cannot stall the launcher.
        _ = launcher.StandardError.ReadToEndAsync();
        var serverSeen = false;
        var clock = Stopwatch.StartNew();
        while (!launcher.WaitForExit(100) && clock.Elapsed < TimeSpan.FromMinutes(3))
            serverSeen |= ServersRunning(server) > 0;
        if (!launcher.HasExited) launcher.Kill(entireProcessTree: true);
        launcher.WaitForExit();

        Assert.Equal(0, launcher.ExitCode);
        Assert.Contains("PASS Mac desktop rendered Tallywoven login", await output);
        Assert.True(serverSeen, "no server ran from " + server);
        Assert.Equal(0, ServersRunning(server));
    }

    /// <summary>
    /// Matching on the full executable path leaves out HouseholdBudget processes started from other
    /// locations.
    /// </summary>
    static int ServersRunning(string path) => Process.GetProcessesByName("HouseholdBudget").Count(p =>
    {
        try { return p.MainModule?.FileName == path; }
        catch (Exception) { return false; } // it ended meanwhile
    });
}
