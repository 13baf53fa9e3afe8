/*
 * Device identity from GetInfoAsync; each text is trimmed, blank when unread.
 */
namespace StandaloneBridge.Models;

public sealed class DeviceInfo
{
    public string serialNumber { get; set; } = "";
    public string firmwareVersion { get; set; } = "";
    public string productCode { get; set; } = "";
}
