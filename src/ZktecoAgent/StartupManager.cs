/*
 * Turns launch at Windows sign-in on or off through a value under the current user's Run key, and
 * reports whether that value exists.
 */
using Microsoft.Win32;

namespace ZktecoAgent;

public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ZktecoAgent";

    public static void SetEnabled(bool enabled)
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (runKey is null)
        {
            return;
        }
        if (enabled)
        {
            // Quoted so an executable path containing spaces runs as one command.
            runKey.SetValue(ValueName, $"\"{Application.ExecutablePath}\"");
        }
        else
        {
            runKey.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }

    public static bool IsEnabled()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Any stored value counts, whatever path it holds.
        return runKey?.GetValue(ValueName) is not null;
    }
}
