using System.Text.Json.Serialization;

namespace ZktecoAgent;

public sealed class DeviceConfig
{
    /// <summary>
    /// Each new instance gets a fresh id; on load, deserialization replaces it with the stored id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Ip { get; set; } = "";
    public int Port { get; set; } = 4370;
    public string CommPassword { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>Remove attendance logs from the device after syncing. Off by default.</summary>
    public bool ClearLogsAfterSync { get; set; } = false;

    /// <summary>Log rows this device has already synced.</summary>
    public int SyncedLogCount { get; set; }

    /// <summary>Key of the newest synced log row.</summary>
    public string? SyncedLogLastKey { get; set; }

    /// <summary>
    /// The runtime-only state below is not written to config.json and resets on every start.
    /// </summary>
    [JsonIgnore]
    public string Status { get; set; } = "Not synced yet";
    [JsonIgnore]
    public DateTime? LastSyncAt { get; set; }
    [JsonIgnore]
    public string? LastError { get; set; }
    [JsonIgnore]
    public bool Selected { get; set; }
}
