// PLACEHOLDER (signatures only) — replaced by the device-layer work.
using StandaloneBridge.Models;

namespace StandaloneBridge.ComBridge;

public sealed class DeviceSession
{
    private readonly StaDispatcher _sta;
    public DeviceSession(StaDispatcher sta) { _sta = sta; }
    public bool IsConnected => false;
    public Task<ZkResult<bool>> ConnectAsync(ConnectRequest request) => throw new NotImplementedException();
    public Task<ZkResult<bool>> DisconnectAsync() => throw new NotImplementedException();
    public Task<ZkResult<List<AttLogEntry>>> GetLogsAsync() => throw new NotImplementedException();
    public Task<ZkResult<DeviceInfo>> GetInfoAsync() => throw new NotImplementedException();
    public Task<ZkResult<string>> GetCapacityAsync() => throw new NotImplementedException();
    public Task<ZkResult<List<UserEntry>>> GetUsersAsync() => throw new NotImplementedException();
    public Task<ZkResult<bool>> SetUserAsync(UserEntry user) => throw new NotImplementedException();
    public Task<ZkResult<bool>> ClearLogsAsync() => throw new NotImplementedException();
    public Task<ZkResult<bool>> ClearAdminAsync() => throw new NotImplementedException();
    public Task<ZkResult<bool>> SetTimeAsync(TimeRequest request) => throw new NotImplementedException();
    public Task<ZkResult<FingerprintTemplate>> GetFingerprintAsync(int enrollNumber, int fingerIndex) => throw new NotImplementedException();
    public Task<ZkResult<bool>> SetFingerprintAsync(int enrollNumber, int fingerIndex, string templateData) => throw new NotImplementedException();
    public Task<ZkResult<bool>> DeleteFingerprintAsync(int enrollNumber, int fingerIndex) => throw new NotImplementedException();
    public Task<ZkResult<FaceTemplate>> GetFaceAsync(int enrollNumber, int faceIndex) => throw new NotImplementedException();
    public Task<ZkResult<bool>> SetFaceAsync(int enrollNumber, int faceIndex, string templateData) => throw new NotImplementedException();
    public Task<ZkResult<bool>> DeleteFaceAsync(int enrollNumber, int faceIndex) => throw new NotImplementedException();
}
