using System.Security.Cryptography;
using System.Text;

namespace ZktecoAgent;

/// <summary>
/// Protects a setting for the current Windows user (DPAPI), as base64 text that JSON can hold.
/// </summary>
public static class SecretProtector
{
    public static string Protect(string value)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    /// <summary>The plain value, or <paramref name="fallback"/> for a blank or unreadable one.</summary>
    public static string Unprotect(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return fallback;
        }
    }
}
