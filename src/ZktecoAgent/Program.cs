using Velopack;

namespace ZktecoAgent;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Velopack's install, update and uninstall hooks run first; AgentUpdater relies on them.
        VelopackApp.Build().Run();

        // The elevated child that ZkDriverManager starts: register the driver and report by exit code.
        if (args.Contains("--register-zkdll"))
            return ZkDriverManager.RegisterElevated() ? 0 : 1;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayContext(ZkDriverManager.EnsureRegistered()));
        return 0;
    }
}
