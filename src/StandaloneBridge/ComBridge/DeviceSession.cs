using StandaloneBridge.Models;
using zkemkeeper;

namespace StandaloneBridge.ComBridge;

/// <summary>
/// One device connection on one driver object. Every driver call runs on the STA dispatcher, and
/// every call answers a ZkResult: a driver failure carries the driver's error code, and nothing
/// the device does throws.
/// </summary>
public sealed class DeviceSession
{
    // The driver addresses a device by machine number; a networked device is always 1.
    private const int Machine = 1;

    private readonly StaDispatcher _sta;
    // Created on the STA thread at first use, so the COM object lives in that apartment.
    private CZKEMClass? _zk;
    private volatile bool _connected;

    public DeviceSession(StaDispatcher sta) { _sta = sta; }

    public bool IsConnected => _connected;

    /// <summary>Connects, dropping any earlier connection first, so a retest can change the address.</summary>
    public Task<ZkResult<bool>> ConnectAsync(ConnectRequest request) => Run(zk =>
    {
        var password = request.password?.Trim() ?? "";
        int commKey = 0;
        if (password.Length > 0 && !int.TryParse(password, out commKey))
            return ZkResult<bool>.Failure("The comm password must be a number (the comm key)");
        if (_connected)
        {
            zk.Disconnect();
            _connected = false;
        }
        zk.SetCommPassword(commKey);
        if (!zk.Connect_Net(request.ip, request.port))
            return Fail<bool>(zk, $"Could not connect to {request.ip}:{request.port}");
        _connected = true;
        return ZkResult<bool>.Success(true);
    }, needsConnection: false);

    /// <summary>Succeeds also when not connected, so callers may drop a connection freely.</summary>
    public Task<ZkResult<bool>> DisconnectAsync() => Run(zk =>
    {
        if (_connected) zk.Disconnect();
        _connected = false;
        return ZkResult<bool>.Success(true);
    }, needsConnection: false);

    public Task<ZkResult<List<AttLogEntry>>> GetLogsAsync() => Run(zk => Disabled(zk, () =>
    {
        var logs = new List<AttLogEntry>();
        if (!zk.ReadGeneralLogData(Machine))
        {
            // The driver answers false with code 0 when the log buffer is empty.
            int code = 0;
            zk.GetLastError(ref code);
            return code == 0 ? ZkResult<List<AttLogEntry>>.Success(logs) : ZkResult<List<AttLogEntry>>.Failure("Reading the attendance logs failed", code);
        }
        int workCode = 0;
        while (zk.SSR_GetGeneralLogData(Machine, out var enroll, out var verify, out var inOut,
                   out var year, out var month, out var day, out var hour, out var minute, out var second, ref workCode))
        {
            // Enroll numbers are numeric on the devices served; any other is skipped.
            if (!int.TryParse(enroll, out var enrollNumber)) continue;
            logs.Add(new AttLogEntry
            {
                enrollNumber = enrollNumber, year = year, month = month, day = day, hour = hour, minute = minute,
                second = second, verifyMode = verify, inOutMode = inOut, workCode = workCode
            });
        }
        return ZkResult<List<AttLogEntry>>.Success(logs);
    }));

    /// <summary>The serial is required; firmware and product code stay blank where a device lacks them.</summary>
    public Task<ZkResult<DeviceInfo>> GetInfoAsync() => Run(zk =>
    {
        if (!zk.GetSerialNumber(Machine, out var serial))
            return Fail<DeviceInfo>(zk, "Reading the serial number failed");
        string firmware = "";
        if (!zk.GetFirmwareVersion(Machine, ref firmware)) firmware = "";
        if (!zk.GetProductCode(Machine, out var product)) product = "";
        return ZkResult<DeviceInfo>.Success(new DeviceInfo
        {
            serialNumber = serial?.Trim() ?? "", firmwareVersion = firmware?.Trim() ?? "", productCode = product?.Trim() ?? ""
        });
    });

    /// <summary>E.g. "Users 5/3000 · Fingerprints 1/3000 · Faces 1/400 · Logs 620/100000"; a figure the device lacks is left out.</summary>
    public Task<ZkResult<string>> GetCapacityAsync() => Run(zk =>
    {
        // Status numbers of GetDeviceStatus: held, then capacity.
        var parts = new List<string>();
        foreach (var (label, held, capacity) in new[] { ("Users", 2, 8), ("Fingerprints", 3, 7), ("Faces", 21, 22), ("Logs", 6, 9) })
        {
            int h = 0, c = 0;
            if (zk.GetDeviceStatus(Machine, held, ref h) && zk.GetDeviceStatus(Machine, capacity, ref c))
                parts.Add($"{label} {h}/{c}");
        }
        return parts.Count > 0 ? ZkResult<string>.Success(string.Join(" · ", parts)) : Fail<string>(zk, "Reading the device capacity failed");
    });

    public Task<ZkResult<List<UserEntry>>> GetUsersAsync() => Run(zk => Disabled(zk, () =>
    {
        if (!zk.ReadAllUserID(Machine))
            return Fail<List<UserEntry>>(zk, "Reading the users failed");
        var users = new List<UserEntry>();
        while (zk.SSR_GetAllUserInfo(Machine, out var enroll, out var name, out var password, out var privilege, out var enabled))
        {
            if (!int.TryParse(enroll, out var enrollNumber)) continue;
            // The card belongs to the user just read; "0" means none.
            var card = zk.GetStrCardNumber(out var c) && !string.IsNullOrWhiteSpace(c) && c != "0" ? c : null;
            users.Add(new UserEntry
            {
                enrollNumber = enrollNumber, name = name ?? "", password = password ?? "", privilege = privilege,
                enabled = enabled, cardNumber = card
            });
        }
        return ZkResult<List<UserEntry>>.Success(users);
    }));

    /// <summary>Writes every field; the card is always set, since the driver keeps the last one given.</summary>
    public Task<ZkResult<bool>> SetUserAsync(UserEntry user) => Run(zk => Disabled(zk, () =>
    {
        zk.SetStrCardNumber(string.IsNullOrWhiteSpace(user.cardNumber) ? "0" : user.cardNumber!.Trim());
        if (!zk.SSR_SetUserInfo(Machine, user.enrollNumber.ToString(), user.name, user.password, user.privilege, user.enabled))
            return Fail<bool>(zk, $"Writing user {user.enrollNumber} failed");
        zk.RefreshData(Machine);
        return ZkResult<bool>.Success(true);
    }));

    public Task<ZkResult<bool>> ClearLogsAsync() =>
        Write(zk => zk.ClearGLog(Machine), "Clearing the attendance logs failed");

    public Task<ZkResult<bool>> ClearAdminAsync() =>
        Write(zk => zk.ClearAdministrators(Machine), "Clearing the administrators failed");

    public Task<ZkResult<bool>> SetTimeAsync(TimeRequest request)
    {
        var t = request.time ?? DateTime.Now;
        return Write(zk => zk.SetDeviceTime2(Machine, t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second), "Setting the device time failed");
    }

    public Task<ZkResult<FingerprintTemplate>> GetFingerprintAsync(int enrollNumber, int fingerIndex) => Run(zk =>
        zk.SSR_GetUserTmpStr(Machine, enrollNumber.ToString(), fingerIndex, out var data, out var length)
            ? ZkResult<FingerprintTemplate>.Success(new FingerprintTemplate
            {
                enrollNumber = enrollNumber, fingerIndex = fingerIndex, templateData = data ?? "", templateLength = length
            })
            : Fail<FingerprintTemplate>(zk, $"No fingerprint {fingerIndex} for user {enrollNumber}"));

    public Task<ZkResult<bool>> SetFingerprintAsync(int enrollNumber, int fingerIndex, string templateData) =>
        Write(zk => zk.SSR_SetUserTmpStr(Machine, enrollNumber.ToString(), fingerIndex, templateData),
            $"Writing fingerprint {fingerIndex} for user {enrollNumber} failed");

    public Task<ZkResult<bool>> DeleteFingerprintAsync(int enrollNumber, int fingerIndex) =>
        Write(zk => zk.SSR_DelUserTmpExt(Machine, enrollNumber.ToString(), fingerIndex),
            $"Deleting fingerprint {fingerIndex} for user {enrollNumber} failed");

    public Task<ZkResult<FaceTemplate>> GetFaceAsync(int enrollNumber, int faceIndex) => Run(zk =>
    {
        string data = "";
        int length = 0;
        return zk.GetUserFaceStr(Machine, enrollNumber.ToString(), faceIndex, ref data, ref length)
            ? ZkResult<FaceTemplate>.Success(new FaceTemplate
            {
                enrollNumber = enrollNumber, faceIndex = faceIndex, templateData = data ?? "", templateLength = length
            })
            : Fail<FaceTemplate>(zk, $"No face {faceIndex} for user {enrollNumber}");
    });

    public Task<ZkResult<bool>> SetFaceAsync(int enrollNumber, int faceIndex, string templateData) =>
        Write(zk => zk.SetUserFaceStr(Machine, enrollNumber.ToString(), faceIndex, templateData, templateData.Length),
            $"Writing face {faceIndex} for user {enrollNumber} failed");

    public Task<ZkResult<bool>> DeleteFaceAsync(int enrollNumber, int faceIndex) =>
        Write(zk => zk.DelUserFace(Machine, enrollNumber.ToString(), faceIndex),
            $"Deleting face {faceIndex} for user {enrollNumber} failed");

    /// <summary>Runs one call on the STA thread; a thrown driver error becomes a Failure.</summary>
    private Task<ZkResult<T>> Run<T>(Func<CZKEMClass, ZkResult<T>> call, bool needsConnection = true) => _sta.InvokeAsync(() =>
    {
        if (needsConnection && !_connected) return ZkResult<T>.Failure("Not connected to the device");
        try
        {
            _zk ??= new CZKEMClass();
            return call(_zk);
        }
        catch (Exception ex)
        {
            return ZkResult<T>.Failure("Device driver error: " + ex.Message);
        }
    });

    /// <summary>One write with the device held disabled, then its data refreshed.</summary>
    private Task<ZkResult<bool>> Write(Func<CZKEMClass, bool> write, string failure) => Run(zk => Disabled(zk, () =>
    {
        if (!write(zk)) return Fail<bool>(zk, failure);
        zk.RefreshData(Machine);
        return ZkResult<bool>.Success(true);
    }));

    /// <summary>Keeps the device's keypad and sensor off during a bulk read or write.</summary>
    private ZkResult<T> Disabled<T>(CZKEMClass zk, Func<ZkResult<T>> work)
    {
        zk.EnableDevice(Machine, false);
        try
        {
            return work();
        }
        finally
        {
            zk.EnableDevice(Machine, true);
        }
    }

    /// <summary>Takes the driver's error code for the call that just failed.</summary>
    private static ZkResult<T> Fail<T>(CZKEMClass zk, string message)
    {
        int code = 0;
        zk.GetLastError(ref code);
        return ZkResult<T>.Failure(message, code);
    }
}
