using System.Diagnostics;
using Xunit;

namespace Launchers.Tests;

// Needs the launcher built first (dotnet build Launchers/BudgetWindow.csproj, which also publishes the server into
// its app/ folder), plus mono, xvfb and xauth. Its smoke run uses 127.0.0.1:5193, not the Mac launcher's port.
public class WindowsLauncherTests
{
    /// <summary>A launcher's build output for the configuration this test project was built in.</summary>
    internal static (string Dir, string Configuration) LauncherOutput(string framework)
    {
        var testDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var configuration = Directory.GetParent(testDir)!.Name;
        var root = testDir;
        while (!Directory.Exists(Path.Combine(root, "Launchers"))) root = Path.GetDirectoryName(root)!;
        return (Path.Combine(root, "Launchers", "bin", configuration, framework), configuration);
    }

    [Fact]
    public void SmokeRunUnderMonoAndXvfbPassesAndStopsServer()
    {
        var (dir, configuration) = LauncherOutput("net48");
        var server = Path.Combine(dir, "app", "HouseholdBudget.exe");
        Assert.True(File.Exists(Path.Combine(dir, "BudgetWindow.exe")) && File.Exists(server), $"build first: dotnet build Launchers/BudgetWindow.csproj -c {configuration}");
        var result = Path.Combine(dir, "smoke-result.txt");
        File.Delete(result);

        var start = new ProcessStartInfo("xvfb-run") { WorkingDirectory = dir, ArgumentList = { "-a", "mono", "BudgetWindow.exe" } };
        start.Environment["BRILEMEX_SMOKE"] = "1";
        using var launcher = Process.Start(start)!;
        if (!launcher.WaitForExit(TimeSpan.FromMinutes(3))) launcher.Kill(entireProcessTree: true);
        launcher.WaitForExit();

        Assert.Equal(0, launcher.ExitCode);
        Assert.StartsWith("PASS", File.ReadAllText(result));
        Assert.DoesNotContain(Process.GetProcesses(), p =>
        {
            try { return p.MainModule?.FileName == server; }
            catch (Exception) { return false; } // it ended meanwhile, or is not ours to read
        });
    }
}
