/*
 * Holds the agent's settings and device list and saves them as indented JSON in config.json under
 * the per-user application data folder. Load falls back to defaults when the file is missing or
 * unreadable, then fills in the default gateway URL if none is stored. Save writes while holding
 * SyncRoot. On disk the gateway URL is kept only in its protected form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZktecoAgent;

public sealed class AgentConfig
{
    public string DbHost { get; set; } = "";
    public int DbPort { get; set; } = 5432;
    public string DbName { get; set; } = "";
    public string DbUser { get; set; } = "";
    public string DbPassword { get; set; } = "";

    const string DefaultGatewayUrl = "https://portal.timeclock.example";

    [JsonIgnore]
    public string GatewayUrl
    {
        // Unprotect is given the default URL as its fallback value.
        get => SecretProtector.Unprotect(GatewayUrlProtected, DefaultGatewayUrl);
        set => GatewayUrlProtected = SecretProtector.Protect(string.IsNullOrWhiteSpace(value) ? DefaultGatewayUrl : value.Trim());
    }

    public string GatewayUrlProtected { get; set; } = "";

    public string LicenseAdminUsername { get; set; } = "";
    public string LicenseAdminDisplayName { get; set; } = "";
    public bool LicenseAdminLoggedIn { get; set; }
    public int PollIntervalSeconds { get; set; } = 60;
    /// <summary>Start with Windows. On by default.</summary>
    public bool StartWithWindows { get; set; } = true;

    public List<DeviceConfig> Devices { get; set; } = new();

    [JsonIgnore]
    public object SyncRoot { get; } = new();

    public static string ConfigDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ralbeVik", "ZktecoAgent");

    private static string ConfigPath => Path.Combine(ConfigDir, "config.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static AgentConfig Load()
    {
        AgentConfig c;
        try
        {
            var json = File.ReadAllText(ConfigPath);
            // A file holding JSON null deserializes to null, so a fresh config is used instead.
            c = JsonSerializer.Deserialize<AgentConfig>(json) ?? new AgentConfig();
        }
        catch { c = new AgentConfig(); }
        // Repair config files that lack a gateway URL.
        if (string.IsNullOrWhiteSpace(c.GatewayUrlProtected))
            c.GatewayUrl = DefaultGatewayUrl;
        return c;
    }

    public void Save()
    {
        lock (SyncRoot)
        {
            // Creates the folder on first save so WriteAllText does not fail on a missing
            // directory.
            Directory.CreateDirectory(ConfigDir);
            var json = JsonSerializer.Serialize(this, JsonOptions);
            File.WriteAllText(ConfigPath, json);
        }
    }
}
