/*
 * Starts the agent's own executable with --register-zkdll, through mono when the tests run on
 * Mono, and expects it to exit with code 1 within a minute when the bundled driver folder is
 * absent.
 */
using System.Diagnostics;

namespace ZktecoAgent.Tests;

public class ProgramTests
{
    [Fact]
    public void Register_zkdll_exits_1_without_the_bundled_driver_folder()
    {
        // The program's own exe, started as ZkDriverManager's elevated child is started.
        var exe = typeof(AgentConfig).Assembly.Location;
        bool mono = Type.GetType("Mono.Runtime") is not null;
        var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + "--register-zkdll")
        {
            UseShellExecute = false,
        };
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(60_000));
        Assert.Equal(1, p.ExitCode);
    }
}
