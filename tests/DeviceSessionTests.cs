using StandaloneBridge.ComBridge;
using StandaloneBridge.Models;

namespace ZktecoAgent.Tests;

/// <summary>
/// DeviceSession on the driver stand-in, whose devices are files in ZK_DEVICES_DIR.
/// </summary>
public sealed class DeviceSessionTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temp folder, which Dispose deletes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zkdev-" + Guid.NewGuid().ToString("N"));
    private readonly StaDispatcher _sta = new();

    public DeviceSessionTests()
    {
        Directory.CreateDirectory(_dir);
        // The device's file is looked up in this folder by address and port, which is why port
        // 4371 finds no device.
        Environment.SetEnvironmentVariable("ZK_DEVICES_DIR", _dir);
        // User 1 has card "0" and user 2 card "777"; each log line begins with enroll number, time
        // and verify mode.
        File.WriteAllText(Path.Combine(_dir, "127.0.0.1_4370.json"), """
            {"serial":"T1","firmware":"F","product":"P","commKey":1234,"clock":"",
             "users":[{"id":"1","name":"Admin","password":"99","card":"0","privilege":3,"enabled":true},
                      {"id":"2","name":"Bo","password":"","card":"777","privilege":0,"enabled":false}],
             "fingers":[],"faces":[],
             "logs":["1,2025-01-02 08:00:00,1,0,0","2,2025-01-02 08:05:00,15,1,0"]}
            """);
    }

    public void Dispose()
    {
        _sta.Dispose();
        Directory.Delete(_dir, true);
    }

    private async Task<DeviceSession> ConnectedAsync()
    {
        var session = new DeviceSession(_sta);
        // Fails the test at once if the file's comm key is not accepted.
        Assert.True((await session.ConnectAsync(new ConnectRequest { ip = "127.0.0.1", port = 4370, password = "1234" })).ok);
        return session;
    }

    [Theory]
    [InlineData(4371, "1234", true)]   // no device at the address: SyncEngine reports it Offline
    [InlineData(4370, "", true)]       // blank is comm key 0, which the device refuses
    [InlineData(4370, "12a4", false)]  // not a comm key at all
    public async Task Connect_fails_without_the_device_or_its_comm_key(int port, string password, bool driverError)
    {
        var session = new DeviceSession(_sta);
        var r = await session.ConnectAsync(new ConnectRequest { ip = "127.0.0.1", port = port, password = password });
        Assert.False(r.ok);
        Assert.False(session.IsConnected);
        Assert.False(string.IsNullOrEmpty(r.error));
        // errorCode is nonzero only when the connect reached the driver; "12a4" is refused before
        // that, with a message but code 0.
        Assert.Equal(driverError, r.errorCode != 0);
    }

    [Fact]
    public async Task A_call_while_not_connected_fails_with_a_message()
    {
        var r = await new DeviceSession(_sta).GetUsersAsync();
        Assert.False(r.ok);
        Assert.Contains("Not connected", r.error);
    }

    [Fact]
    public async Task Setting_only_the_name_keeps_the_other_fields_for_another_session()
    {
        var writer = await ConnectedAsync();
        var before = (await writer.GetUsersAsync()).data!;
        foreach (var u in before)
        {
            var r = await writer.SetUserAsync(new UserEntry
            {
                enrollNumber = u.enrollNumber, name = u.name + " X", password = u.password,
                privilege = u.privilege, enabled = u.enabled, cardNumber = u.cardNumber
            });
            Assert.True(r.ok);
        }

        // A fresh session rereads the device, so the comparison sees the stored users.
        var after = (await (await ConnectedAsync()).GetUsersAsync()).data!;
        Assert.Equal(
            before.Select(u => (u.enrollNumber, u.name + " X", u.password, u.privilege, u.enabled, u.cardNumber)),
            after.Select(u => (u.enrollNumber, u.name, u.password, u.privilege, u.enabled, u.cardNumber)));
        Assert.Equal("777", after[1].cardNumber);
        // Card "0" reads back as null, while "777" stays as it is.
        Assert.Null(after[0].cardNumber);
    }

    [Fact]
    public async Task Logs_are_read_whole_and_an_emptied_buffer_reads_as_no_logs()
    {
        var session = await ConnectedAsync();
        var logs = (await session.GetLogsAsync()).data!;
        // Each tuple is enroll number, hour, minute and verify mode, taken from the two file lines
        // in order.
        Assert.Equal(new[] { (1, 8, 0, 1), (2, 8, 5, 15) }, logs.Select(l => (l.enrollNumber, l.hour, l.minute, l.verifyMode)));

        Assert.True((await session.ClearLogsAsync()).ok);
        // A new session shows the clear was stored, and an empty buffer is a success with an empty
        // list rather than an error.
        var again = await (await ConnectedAsync()).GetLogsAsync();
        Assert.True(again.ok);
        Assert.Empty(again.data!);
    }
}
