using System.Diagnostics;
using System.Runtime.InteropServices;
using zkemkeeper;

namespace ZktecoAgent;

/// <summary>
/// Ensures the ZKTeco driver (zkemkeeper.dll) is COM-registered, copying the
/// bundled copy into the 32-bit system folder and registering it when needed.
/// </summary>
public static class ZkDriverManager
{
    private static string BundledDriverDir => Path.Combine(AppContext.BaseDirectory, "zkdriver");
    private static string InstallDir => Environment.GetFolderPath(Environment.SpecialFolder.SystemX86); // SysWOW64 - the 32-bit driver's real home
    private static string InstalledDllPath => Path.Combine(InstallDir, "zkemkeeper.dll");

    /// <summary>
    /// Checks the driver is usable, and registers it (with one UAC prompt, since
    /// writing to the system folder and HKLM both require elevation) only if it isn't.
    /// </summary>
    public static bool EnsureRegistered()
    {
        // An already usable driver means no UAC prompt at all; only a failed creation leads to
        // elevation.
        if (IsComRegistered())
        {
            AppLog.Info("ZKTeco driver already registered");
            return true;
        }

        AppLog.Info("ZKTeco driver not registered — requesting elevation to install it");
        if (!TryElevateAndRegister())
        {
            AppLog.Error("ZKTeco driver elevation/install failed or was declined", null);
            return false;
        }
        // Re-check: the elevated child reported success, but creating the object
        // is the only thing that actually proves the COM registration took.
        var ok = IsComRegistered();
        AppLog.Info(ok ? "ZKTeco driver registered successfully" : "ZKTeco driver still not usable after elevated install");
        return ok;
    }

    /// <summary>
    /// The actual proof the driver works: creating a CZKEMClass. Done on a
    /// dedicated STA thread so no live COM object lands on a caller's apartment,
    /// and the object is released explicitly.
    /// </summary>
    private static bool IsComRegistered()
    {
        // Written on the worker thread and read only after Join, which orders the write before the
        // read.
        bool ok = false;
        var t = new Thread(() =>
        {
            try
            {
                // Any exception from creating the object counts as not registered, whatever its
                // cause.
                var obj = new CZKEMClass();
                Marshal.ReleaseComObject(obj);
                ok = true;
            }
            catch { ok = false; }
        });
        // The apartment must be set before Start; it cannot be changed once the thread runs.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return ok;
    }

    private static bool TryElevateAndRegister()
    {
        try
        {
            // Verb "runas" only takes effect with UseShellExecute = true. It relaunches this same
            // executable elevated, with the --register-zkdll argument.
            var psi = new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = "--register-zkdll",
                UseShellExecute = true,
                Verb = "runas"
            };
            using var p = Process.Start(psi);
            if (p == null) return false;
            // A child still running after 60 s fails the HasExited check below and counts as
            // failure.
            p.WaitForExit(60_000);
            return p.HasExited && p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            // 1223 = ERROR_CANCELLED: the user dismissed the UAC prompt. Not a
            // failure worth an error log - they explicitly said no.
            AppLog.Info("ZKTeco driver install declined at the UAC prompt");
            return false;
        }
        catch (Exception ex)
        {
            AppLog.Error("Failed to launch elevated ZKTeco driver install", ex);
            return false;
        }
    }

    /// <summary>
    /// Runs inside the elevated child process: copies the bundled driver DLLs
    /// into the 32-bit system folder and COM-registers zkemkeeper.dll.
    /// </summary>
    public static bool RegisterElevated()
    {
        try
        {
            // Without the bundled folder, nothing is copied or registered.
            if (!Directory.Exists(BundledDriverDir))
            {
                AppLog.Error("ZKTeco driver folder missing from install: " + BundledDriverDir, null);
                return false;
            }
            // Every bundled *.dll is copied, not only zkemkeeper.dll, and copies already in place
            // are overwritten.
            foreach (var src in Directory.GetFiles(BundledDriverDir, "*.dll"))
            {
                var dest = Path.Combine(InstallDir, Path.GetFileName(src));
                try
                {
                    File.Copy(src, dest, overwrite: true);
                }
                catch (IOException ioe) when (File.Exists(dest))
                {
                    // A locked-but-present copy is still usable for registration,
                    // so keep going rather than abandoning the install.
                    AppLog.Info($"ZKTeco driver file in use, keeping existing copy: {dest} ({ioe.Message})");
                }
            }

            // /s stops regsvr32 from showing its own result dialog. The path is quoted so that a
            // path with spaces stays one argument.
            using var reg = Process.Start(new ProcessStartInfo("regsvr32.exe", $"/s \"{InstalledDllPath}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (reg == null) return false;
            reg.WaitForExit(30_000);
            // regsvr32 exits with 0 on success.
            return reg.ExitCode == 0;
        }
        catch (Exception ex)
        {
            AppLog.Error("Elevated ZKTeco driver registration failed", ex);
            return false;
        }
    }
}
