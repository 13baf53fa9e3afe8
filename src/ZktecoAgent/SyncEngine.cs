using StandaloneBridge.ComBridge;
using StandaloneBridge.Models;

namespace ZktecoAgent;

/// <summary>
/// The tray agent's background loop: on each tick, picks every enabled device, pulls its
/// attendance logs from the device and pushes them to the tenant database or the gateway.
///
/// Devices are polled sequentially within a tick, one after the other.
/// </summary>
public sealed class SyncEngine : IDisposable
{
    private readonly AgentConfig _config;
    private System.Threading.Timer? _timer;
    private int _tickInProgress;

    /// <summary>Raised after a device's status/sync metadata changes. May fire on a background thread.</summary>
    public event Action<DeviceConfig>? DeviceStatusChanged;

    // Direct-COM path: a dedicated STA thread, plus one COM session per device (keyed by device Id).
    private readonly StaDispatcher _sta = new();
    private readonly Dictionary<string, DeviceSession> _sessions = new();
    private readonly DatabaseClient _db = new();
    private readonly GatewayClient _gateway = new();

    public SyncEngine(AgentConfig config)
    {
        _config = config;
    }

    public void Start()
    {
        Stop();
        // The interval has a floor of 15 seconds, so a configured value of 5 still polls every 15
        // seconds.
        var interval = TimeSpan.FromSeconds(Math.Max(15, _config.PollIntervalSeconds));
        // The first tick fires immediately. The returned task is discarded, so a timer tick never
        // waits on a running sync.
        _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, TimeSpan.Zero, interval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Restart()
    {
        Start();
    }

    /// <summary>Manually trigger an immediate sync, independent of the timer.</summary>
    public Task SyncNowAsync() => TickAsync();

    /// <summary>
    /// Drops a device's cached connection so the next sync reconnects with freshly saved settings
    /// (e.g. after the user edits the device's IP/port/communication password).
    /// </summary>
    public void ResetDevice(string deviceId)
    {
        // The session is removed before it disconnects, so the next sync builds a new session with
        // the current settings.
        lock (_sessions)
        {
            if (_sessions.Remove(deviceId, out var session))
            {
                _ = session.DisconnectAsync();
            }
        }
    }

    private async Task TickAsync()
    {
        // A manual Sync Now that arrives during a running tick also returns here without syncing.
        // The check and the set are one atomic step, so a timer tick and Sync Now can't both pass.
        if (Interlocked.Exchange(ref _tickInProgress, 1) == 1)
        {
            return;
        }
        try
        {
            // A sync needs either a tenant database connection or a gateway URL.
            bool hasDirectDb = !string.IsNullOrWhiteSpace(_config.DbHost)
                            && !string.IsNullOrWhiteSpace(_config.DbName);
            bool hasGateway = !string.IsNullOrWhiteSpace(_config.GatewayUrl);
            if (!hasDirectDb && !hasGateway)
            {
                AppLog.Info("Sync skipped — no database connection or gateway URL configured");
                return;
            }

            List<DeviceConfig> enabledDevices;
            lock (_config.SyncRoot)
            {
                enabledDevices = _config.Devices.Where(d => d.Enabled).ToList();
            }

            // Sequential, not parallel: one device at a time.
            foreach (var device in enabledDevices)
            {
                // Skip a device the user deleted after this tick took its snapshot.
                lock (_config.SyncRoot)
                {
                    // The device list may change while an earlier device is awaited, so membership
                    // is checked again under the lock.
                    if (!_config.Devices.Contains(device)) continue;
                }
                await SyncDeviceAsync(device);
            }
        }
        finally
        {
            // This is reset in finally so an exception in a tick cannot block every later tick.
            Volatile.Write(ref _tickInProgress, 0);
        }
    }

    public DeviceSession GetOrCreateSession(string deviceId)
    {
        // The UI thread (ResetDevice) and the sync tick both reach the map.
        lock (_sessions)
        {
            if (!_sessions.TryGetValue(deviceId, out var session))
            {
                session = new DeviceSession(_sta);
                _sessions[deviceId] = session;
            }
            return session;
        }
    }

    private async Task SyncDeviceAsync(DeviceConfig device)
    {
        var session = GetOrCreateSession(device.Id);
        try
        {
            // Ensure connected (the session caches the connection; reconnect if it has gone away).
            if (!session.IsConnected)
            {
                var connectResult = await session.ConnectAsync(new ConnectRequest
                {
                    ip = device.Ip,
                    port = device.Port,
                    password = device.CommPassword
                });
                if (!connectResult.ok)
                {
                    SetStatus(device, "Offline", connectResult.error);
                    return;
                }
            }

            var logsResult = await session.GetLogsAsync();
            if (!logsResult.ok)
            {
                // Disconnecting forces a fresh connection on the next tick instead of reusing a
                // session that just failed.
                await session.DisconnectAsync();
                SetStatus(device, "Error", logsResult.error);
                return;
            }

            var logs = logsResult.data ?? new List<AttLogEntry>();

            var infoResult = await session.GetInfoAsync();
            // A new serial number means the stored watermark describes another device's buffer, so
            // progress restarts from zero.
            if (infoResult.ok
                && !string.IsNullOrWhiteSpace(infoResult.data?.serialNumber)
                && device.SerialNumber != infoResult.data.serialNumber)
            {
                device.SerialNumber = infoResult.data.serialNumber;
                device.SyncedLogCount = 0;
                device.SyncedLogLastKey = null;
                _config.Save();
            }

            // Logs are keyed by serial number on the server side of both paths, so nothing is
            // pushed without one.
            if (string.IsNullOrWhiteSpace(device.SerialNumber))
            {
                // Never push without a serial number.
                SetStatus(device, "Error", "Device serial number unknown — device info unavailable this tick");
                return;
            }
            // This is computed after any serial-number reset above, so a replaced device gets its
            // whole buffer.
            var newLogs = NewLogsSinceWatermark(device, logs);

            bool pendingAssignment = false;
            bool ok; string message; int inserted;
            if (!string.IsNullOrWhiteSpace(_config.GatewayUrl))
            {
                // Gateway mode: register the device on every sync.
                var (registered, registeredAssigned, _) = await _gateway.RegisterAsync(
                    _config.GatewayUrl, device.SerialNumber, device.Name, infoResult.data?.productCode,
                    _config.LicenseAdminDisplayName);
                ok = true; message = "OK"; inserted = 0;
                // With nothing to push, the registration tells whether the device awaits assignment;
                // otherwise the push responses below decide it.
                bool assigned = newLogs.Count == 0 ? !registered || registeredAssigned : true;

                // Upload in chunks of at most 500 logs. Progress is committed per chunk, so an
                // interrupted upload resumes from the last acknowledged chunk.
                int batchSize = 500;
                // This is the number of logs already synced. For example, with 1200 logs and a
                // watermark of 200, newLogs holds 1000 and offset is 200.
                int offset = logs.Count - newLogs.Count;
                if (newLogs.Count > batchSize)
                    AppLog.Info($"{device.Name}: pushing {newLogs.Count} log(s) in batches of {batchSize}");
                for (int start = 0; start < newLogs.Count; start += batchSize)
                {
                    var batch = newLogs.GetRange(start, Math.Min(batchSize, newLogs.Count - start));
                    var (chunkOk, chunkAssigned, chunkMessage, chunkInserted) = await _gateway.PushLogsAsync(
                        _config.GatewayUrl, device.SerialNumber, batch);
                    if (!chunkOk)
                    {
                        ok = false;
                        message = $"{chunkMessage} (sent {start} of {newLogs.Count} new log(s); will resume next sync)";
                        AppLog.Info($"{device.Name}: push failed after {start}/{newLogs.Count} log(s): {chunkMessage}");
                        break;
                    }
                    if (!chunkAssigned)
                    {
                        // Progress from earlier acknowledged chunks stays committed; the
                        // unassigned chunk and those after it are sent again later.
                        assigned = false; // stop pushing the rest
                        break;
                    }
                    inserted += chunkInserted;
                    // Continuing the example, after the first chunk of 500 the count becomes 200 +
                    // 0 + 500 = 700.
                    device.SyncedLogCount = offset + start + batch.Count;
                    device.SyncedLogLastKey = LogKey(batch[^1]);
                    _config.Save();
                }
                // A failed push reports "Push failed" rather than Pending, even if the device is
                // unassigned.
                pendingAssignment = ok && !assigned;
            }
            else
            {
                var (dbOk, dbMessage, dbInserted) = await _db.PushLogsAsync(
                    _config.DbHost, _config.DbPort, _config.DbName, _config.DbUser, _config.DbPassword,
                    device.SerialNumber, newLogs);
                ok = dbOk; message = dbMessage; inserted = dbInserted;
            }
            if (!ok)
            {
                SetStatus(device, "Push failed", message);
                return;
            }
            // Direct-DB mode commits the watermark only once every log actually went through.
            if (!pendingAssignment && newLogs.Count > 0 && string.IsNullOrWhiteSpace(_config.GatewayUrl))
            {
                // newLogs.Count > 0 implies logs is non-empty, so logs[^1] is valid here.
                device.SyncedLogCount = logs.Count;
                device.SyncedLogLastKey = LogKey(logs[^1]);
                _config.Save();
            }
            device.LastSyncAt = DateTime.Now;
            SetStatus(device, pendingAssignment ? "Pending" : "OK",
                pendingAssignment ? "Registered — waiting to be assigned to a company in timeclock-portal.example" : null);
            if (newLogs.Count > 0)
            {
                AppLog.Info($"{device.Name}: fetched {newLogs.Count} new log(s), inserted {inserted}");
            }

            // Push the tenant's employee names to the device, unless it is still awaiting assignment.
            if (!pendingAssignment)
            {
                // Runs after the status is set, so a name-sync failure never changes the reported
                // status.
                await SyncNamesToDeviceAsync(device, session, device.SerialNumber);
            }

            // After a successful push, optionally wipe the device's stored logs (per-device
            // toggle) and reset the watermark. Skipped while awaiting assignment, and while the
            // device holds punches recorded since the fetch: those are pushed first, next sync.
            if (device.ClearLogsAfterSync && logs.Count > 0 && !pendingAssignment)
            {
                var current = await session.GetLogsAsync();
                if (current.ok && current.data?.Count == logs.Count && (await session.ClearLogsAsync()).ok)
                {
                    device.SyncedLogCount = 0;
                    device.SyncedLogLastKey = null;
                    _config.Save();
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Error($"Sync failed for device {device.Name}", ex);
            // Any exception drops the connection so the next tick reconnects.
            await session.DisconnectAsync();
            SetStatus(device, "Error", ex.Message);
        }
    }

    /// <summary>
    /// Pushes the tenant's employee names onto any user on this device whose name differs.
    /// Best-effort: a failure here is logged but never fails the attendance sync itself.
    /// </summary>
    private async Task SyncNamesToDeviceAsync(DeviceConfig device, DeviceSession session, string serialNumber)
    {
        try
        {
            List<TenantEmployee> employees;
            if (!string.IsNullOrWhiteSpace(_config.GatewayUrl))
            {
                // Gateway mode: names come from the gateway.
                var (ok, assigned, _, byGateway) = await _gateway.GetEmployeesAsync(_config.GatewayUrl, serialNumber);
                if (!ok || !assigned)
                {
                    return; // nothing to sync for this device
                }
                employees = byGateway;
            }
            else
            {
                var (ok, _, byDb) = await _db.GetEmployeesAsync(
                    _config.DbHost, _config.DbPort, _config.DbName, _config.DbUser, _config.DbPassword);
                if (!ok)
                {
                    return;
                }
                employees = byDb;
            }
            // A duplicate Pin makes ToDictionary throw; the catch below then skips the whole name
            // sync for this tick.
            var byPin = employees.Where(e => !string.IsNullOrWhiteSpace(e.FullName))
                                 .ToDictionary(e => e.Pin, e => e.FullName);
            if (byPin.Count == 0)
            {
                return;
            }

            // Read the device's user table once, then only write the users whose name differs.
            var usersResult = await session.GetUsersAsync();
            if (!usersResult.ok)
            {
                return;
            }
            int updated = 0;
            foreach (var user in usersResult.data)
            {
                // Pins are strings, so the device's numeric enroll number is converted before
                // lookup.
                if (!byPin.TryGetValue(user.enrollNumber.ToString(), out var wantedName)) continue;
                if (wantedName == user.name) continue;
                // All other fields are copied from the device record so that only the name
                // changes.
                var result = await session.SetUserAsync(new UserEntry
                {
                    enrollNumber = user.enrollNumber,
                    name = wantedName,
                    password = user.password,
                    privilege = user.privilege,
                    enabled = user.enabled,
                    cardNumber = user.cardNumber
                });
                if (result.ok) updated++;
            }
            if (updated > 0)
            {
                AppLog.Info($"{device.Name}: synced {updated} device user name(s) from tenant Staff Detail");
            }
        }
        catch (Exception ex)
        {
            AppLog.Error($"Name sync failed for device {device.Name}", ex);
        }
    }

    /// <summary>
    /// A log's identity key (enroll number, timestamp, verify mode, in/out mode), used as the
    /// watermark of the last log already synced.
    /// </summary>
    private static string LogKey(AttLogEntry e) =>
        $"{e.enrollNumber}|{e.year:D4}{e.month:D2}{e.day:D2}{e.hour:D2}{e.minute:D2}{e.second:D2}|{e.verifyMode}|{e.inOutMode}";

    /// <summary>
    /// The logs the device holds beyond the last batch synced. The entry at the watermark index
    /// must match the stored key; otherwise the whole buffer is returned.
    /// </summary>
    private static List<AttLogEntry> NewLogsSinceWatermark(DeviceConfig device, List<AttLogEntry> logs)
    {
        int synced = device.SyncedLogCount;
        // The length check keeps the index in range after the device has lost logs. For example, a
        // watermark of 3 over 5 logs whose third key matches returns the last 2. A mismatch or a
        // shorter buffer returns everything.
        if (synced > 0 && synced <= logs.Count && LogKey(logs[synced - 1]) == device.SyncedLogLastKey)
        {
            return logs.GetRange(synced, logs.Count - synced);
        }
        return logs;
    }

    /// <summary>
    /// Status strings are compared literally by the tray ("OK", "Offline", "Push failed").
    /// </summary>
    private void SetStatus(DeviceConfig device, string status, string? error)
    {
        device.Status = status;
        device.LastError = error;
        DeviceStatusChanged?.Invoke(device);
    }

    public void Dispose()
    {
        Stop();
        // The disconnects are queued before the dispatcher stops, which still runs queued work.
        lock (_sessions)
        {
            foreach (var session in _sessions.Values) _ = session.DisconnectAsync();
        }
        _sta.Dispose();
    }
}

public sealed class TenantEmployee
{
    /// <summary>ZKTeco enrollment number (the device's own user ID), as a string for consistent comparison.</summary>
    public string Pin { get; set; } = "";
    public string FullName { get; set; } = "";
}
