namespace StandaloneBridge.Models;

public sealed class TimeRequest
{
    /// <summary>The time to set; null means the PC's local time now.</summary>
    public DateTime? time { get; set; }
}
