/*
 * Keeps one DeviceSession per device id, made on first request; all sessions share this manager's
 * single STA dispatcher.
 */
namespace StandaloneBridge.ComBridge;

public sealed class SessionManager
{
    private readonly StaDispatcher _sta = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, DeviceSession> _sessions = new();

    public DeviceSession GetOrCreate(int deviceId) =>
        _sessions.GetOrAdd(deviceId, _ => new DeviceSession(_sta));
}
