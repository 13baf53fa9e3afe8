namespace StandaloneBridge.Models;

public sealed class ConnectRequest
{
    public string ip { get; set; } = "";
    public int port { get; set; } = 4370;
    /// <summary>The device's numeric comm key; blank means 0.</summary>
    public string? password { get; set; }
}
