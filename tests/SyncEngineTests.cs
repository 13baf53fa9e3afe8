/*
 * Drives SyncEngine.SyncNowAsync against a device file in a temp ZK_DEVICES_DIR and a FakeGateway.
 * The gateway registers the device as assigned, accepts logs and returns one employee whose name
 * differs from the device's. Each test rewrites the device file between syncs and reads the pushes
 * back from the gateway's request list. The checks cover the per-device watermark
 * (SyncedLogCount), status text, batching, names sent to the device, and clearing logs after a
 * sync.
 */
using System.Text.Json;

namespace ZktecoAgent.Tests;

/// <summary>
/// SyncEngine as the tray runs it: a stand-in device file in ZK_DEVICES_DIR, a fake portal, one
/// Sync Now per step.
/// </summary>
public sealed class SyncEngineTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zksync-" + Guid.NewGuid().ToString("N"));
    private readonly FakeGateway _gw = new();
    private readonly DeviceConfig _device = new() { Name = "Door", Ip = "127.0.0.1", Port = 4370 };
    private readonly AgentConfig _config;
    private readonly SyncEngine _engine;

    public SyncEngineTests()
    {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("ZK_DEVICES_DIR", _dir);
        // The config holds this same _device object, so its status and watermark can be read
        // straight from it after each sync.
        _config = new AgentConfig { GatewayUrl = _gw.Url, Devices = { _device } };
        _engine = new SyncEngine(_config);
        _gw.Answer("api/agent/devices/register", """{"registered":true,"assigned":true}""");
        _gw.Answer("api/agent/logs", """{"assigned":true,"inserted":1}""");
        _gw.Answer("api/agent/employees", """{"assigned":true,"employees":[{"pin":"1","fullName":"Tenant Name"}]}""");
    }

    public void Dispose()
    {
        _engine.Dispose();
        _gw.Dispose();
        Directory.Delete(_dir, true);
    }

    private string DeviceFile => Path.Combine(_dir, "127.0.0.1_4370.json");

    /// <summary>Writes the device with <paramref name="count"/> logs, one a minute from 2025-01-01 08:00.</summary>
    private void WriteDevice(int count, string serial = "SN1")
    {
        // Log i is at 08:00 plus i minutes, so with four logs the newest one is at 08:03:00.
        var logs = Enumerable.Range(0, count)
            .Select(i => $"1,{new DateTime(2025, 1, 1, 8, 0, 0).AddMinutes(i):yyyy-MM-dd HH:mm:ss},1,0,0");
        File.WriteAllText(DeviceFile, JsonSerializer.Serialize(new
        {
            serial, firmware = "F", product = "P", commKey = 0, clock = "",
            users = new[] { new { id = "1", name = "Device Name", password = "", card = "0", privilege = 0, enabled = true } },
            fingers = Array.Empty<string>(), faces = Array.Empty<string>(), logs,
        }));
    }

    /// <summary>Runs one sync and gives the number of logs in each push it sent.</summary>
    private async Task<int[]> SyncAsync()
    {
        int before = _gw.Requests.Count;
        await _engine.SyncNowAsync();
        // Counts only the log pushes sent during this sync, one array length per request, so {
        // 500, 500, 200 } means three batches.
        return _gw.Requests.Skip(before).Where(r => r.PathAndQuery == "/api/agent/logs")
            .Select(r => JsonDocument.Parse(r.Body).RootElement.GetProperty("logs").GetArrayLength()).ToArray();
    }

    [Fact]
    public async Task Sync_pushes_only_new_logs_and_the_whole_buffer_for_a_new_serial_or_a_shorter_buffer()
    {
        WriteDevice(3);
        Assert.Equal(new[] { 3 }, await SyncAsync());
        Assert.Equal(("OK", "SN1", 3), (_device.Status, _device.SerialNumber, _device.SyncedLogCount));

        WriteDevice(5);
        // Five logs over a watermark of 3 send the last two; a sync with nothing new sends no push
        // at all.
        Assert.Equal(new[] { 2 }, await SyncAsync());
        Assert.Empty(await SyncAsync());

        WriteDevice(5, serial: "SN2");   // another device at the same address
        // A new serial at the same address resets the watermark, so all five go up.
        Assert.Equal(new[] { 5 }, await SyncAsync());
        WriteDevice(4, serial: "SN2");   // the device lost logs: the watermark no longer fits
        // Four logs under a watermark of 5 mean the buffer shrank, so all four are sent and the
        // watermark becomes 4.
        Assert.Equal(new[] { 4 }, await SyncAsync());
        Assert.Equal(4, _device.SyncedLogCount);
    }

    [Fact]
    public async Task More_than_500_new_logs_go_in_batches_of_500_with_the_watermark()
    {
        WriteDevice(1200);
        Assert.Equal(new[] { 500, 500, 200 }, await SyncAsync());
        Assert.Equal(1200, _device.SyncedLogCount);
        // The saved config carries the watermark, so a restart does not send them again.
        Assert.Equal(1200, AgentConfig.Load().Devices.Single().SyncedLogCount);
    }

    [Fact]
    public async Task An_unassigned_device_is_Pending_and_its_watermark_stays()
    {
        WriteDevice(600);
        _gw.Answer("api/agent/logs", """{"assigned":false,"inserted":0}""");
        // Only the first batch of 500 goes out; after the answer with assigned false the device is
        // Pending and the watermark stays at 0.
        Assert.Equal(new[] { 500 }, await SyncAsync());
        Assert.Equal(("Pending", 0), (_device.Status, _device.SyncedLogCount));
        // Names are not pushed to a device that awaits assignment.
        Assert.DoesNotContain(_gw.Requests, r => r.PathAndQuery.StartsWith("/api/agent/employees"));
    }

    [Fact]
    public async Task A_refused_push_is_Push_failed_with_the_HTTP_code_and_resumes_next_sync()
    {
        WriteDevice(2);
        _gw.Answer("api/agent/logs", """{"message":"down"}""", 503);
        await SyncAsync();
        Assert.Equal("Push failed", _device.Status);
        // LastError starts with the code in the same "HTTP 503" form that GatewayClient uses.
        Assert.StartsWith("HTTP 503", _device.LastError);

        _gw.Answer("api/agent/logs", """{"assigned":true,"inserted":2}""");
        // The failed push left the watermark at 0, so the next sync sends both logs again.
        Assert.Equal(new[] { 2 }, await SyncAsync());
        Assert.Equal("OK", _device.Status);
    }

    [Fact]
    public async Task A_device_without_its_file_is_Offline_and_reported()
    {
        var changed = new List<string>();
        _engine.DeviceStatusChanged += d => changed.Add(d.Status);
        // No device file is written, so the connect fails; DeviceStatusChanged fires once with
        // Offline and the gateway gets no request, not even a register.
        await SyncAsync();
        Assert.Equal(new[] { "Offline" }, changed);
        Assert.Empty(_gw.Requests);
    }

    [Fact]
    public async Task After_a_sync_tenant_names_reach_the_device_and_its_logs_are_cleared_when_asked()
    {
        WriteDevice(3);
        _device.ClearLogsAfterSync = true;
        await SyncAsync();

        var file = File.ReadAllText(DeviceFile);
        // The tenant's name for pin 1 has replaced "Device Name" in the device file.
        Assert.Contains("Tenant Name", file);
        Assert.Contains("\"logs\": []", file);
        // Clearing the device resets the watermark to 0, matching its now empty buffer.
        Assert.Equal(0, _device.SyncedLogCount);
    }

    [Fact]
    public async Task A_punch_made_during_the_sync_is_not_cleared_and_goes_up_next_sync()
    {
        WriteDevice(3);
        _device.ClearLogsAfterSync = true;
        // An employee punches once the push is done, while the names sync.
        bool punched = false;
        // The file is rewritten only on the first status change, which comes after the logs were
        // read and before the clear, so it adds an 08:03 log that the push never saw.
        _engine.DeviceStatusChanged += _ => { if (!punched) { punched = true; WriteDevice(4); } };

        Assert.Equal(new[] { 3 }, await SyncAsync());
        // The unpushed 08:03 log survives the clear, so the clear removes only logs that were
        // sent.
        Assert.Contains("08:03:00", File.ReadAllText(DeviceFile));
        // The next sync pushes just that one log and, since clearing is still on, empties the
        // buffer.
        Assert.Equal(new[] { 1 }, await SyncAsync());
        Assert.Contains("\"logs\": []", File.ReadAllText(DeviceFile));
    }
}
