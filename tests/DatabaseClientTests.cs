/*
 * Runs DatabaseClient against a live PostgreSQL database. Each test seeds a users row through
 * Scalar, calls the client with the same connection settings, and then checks both the returned
 * tuple and the table itself. xUnit builds a new instance for every test, so each test gets its
 * own pin and serial. The tests cover log inserts with filtering and deduplication, employee reads
 * and name updates, and failure on a wrong password.
 */
using Npgsql;
using StandaloneBridge.Models;

namespace ZktecoAgent.Tests;

/// <summary>
/// DatabaseClient against the tenant database that .ci/run starts (db/schema.sql on 127.0.0.1, role
/// agent/agent, database tenant; PGPORT picks the port).
/// </summary>
public class DatabaseClientTests
{
    internal const string Host = "127.0.0.1", Db = "tenant", User = "agent", Password = "agent";
    /// <summary>
    /// Falls back to 5432, PostgreSQL's default port, when PGPORT is unset or not a number.
    /// </summary>
    internal static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("PGPORT"), out var p) ? p : 5432;

    private readonly DatabaseClient _client = new();
    // A pin and serial of this run's own, so runs never see each other's rows.
    private readonly string _pin = new Random().Next(100_000, 999_999).ToString();
    /// <summary>
    /// "TEST" plus the first 12 hex digits of a new GUID gives a 16-character serial.
    /// </summary>
    private readonly string _serial = "TEST" + Guid.NewGuid().ToString("N")[..12];

    private static object? Scalar(string sql, params (string, object)[] args)
    {
        using var conn = new NpgsqlConnection($"Host={Host};Port={Port};Database={Db};Username={User};Password={Password}");
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Every log is at 09:00 plus the given second, so two calls with equal arguments give
    /// identical entries.
    /// </summary>
    private static AttLogEntry Log(int enroll, int year, int month, int day, int second = 0) =>
        new() { enrollNumber = enroll, year = year, month = month, day = day, hour = 9, second = second, verifyMode = 1, inOutMode = 0 };

    [Fact]
    public async Task PushLogs_inserts_plausible_logs_once_and_resolves_the_employee()
    {
        var userId = Scalar("INSERT INTO users (device_id, full_name) VALUES (@pin, 'Asha') RETURNING id", ("pin", _pin));
        // The pin as an int is the enroll number, and the count below shows the client links these
        // logs to the seeded user's id through it.
        int enroll = int.Parse(_pin);
        var logs = new List<AttLogEntry>
        {
            Log(enroll, 2024, 5, 1),
            Log(enroll, 2024, 5, 1),              // duplicate of the first
            Log(enroll, 2024, 5, 2),
            Log(enroll, 1999, 5, 1),              // before 2001: a garbled read
            Log(enroll, DateTime.Now.Year + 1, 1, 1), // in the future
            Log(enroll, 2023, 2, 30),             // no such date
        };

        var (ok, message, inserted) = await _client.PushLogsAsync(Host, Port, Db, User, Password, _serial, logs);
        Assert.True(ok, message);
        // Of six logs only those for 1 and 2 May 2024 go in; the duplicate, the 1999 year, next
        // year and 30 February are all left out.
        Assert.Equal(2, inserted);
        Assert.Equal(2L, Scalar("SELECT count(*) FROM zkteco_attendance_logs WHERE device_sn = @sn AND employee_id = @id",
            ("sn", _serial), ("id", userId!)));

        // A re-push of logs already stored inserts nothing.
        var again = await _client.PushLogsAsync(Host, Port, Db, User, Password, _serial, logs);
        // A second push of the same logs is a success that inserts nothing, not an error.
        Assert.Equal((true, 0), (again.Success, again.InsertedCount));
    }

    [Fact]
    public async Task Employees_and_name_updates_follow_the_users_table()
    {
        Scalar("INSERT INTO users (device_id, full_name) VALUES (@pin, 'Old Name')", ("pin", _pin));

        var updated = await _client.UpdateEmployeeNameAsync(Host, Port, Db, User, Password, _pin, "New Name");
        Assert.Equal((true, true), (updated.Success, updated.Updated));
        var unmatched = await _client.UpdateEmployeeNameAsync(Host, Port, Db, User, Password, "no-such-pin", "Nobody");
        // A pin that matches no users row still succeeds, with Updated false.
        Assert.Equal((true, false), (unmatched.Success, unmatched.Updated));

        var (ok, _, employees) = await _client.GetEmployeesAsync(Host, Port, Db, User, Password);
        Assert.True(ok);
        Assert.Contains(employees, e => e.Pin == _pin && e.FullName == "New Name");
    }

    [Fact]
    public async Task A_wrong_password_fails_every_call_with_the_server_message()
    {
        Assert.Equal((true, "Connected"), await _client.TestConnectionAsync(Host, Port, Db, User, Password));

        var test = await _client.TestConnectionAsync(Host, Port, Db, User, "wrong");
        Assert.False(test.Success);
        // The server's own error text is passed through, so it names the password failure.
        Assert.Contains("password", test.Message);
        var push = await _client.PushLogsAsync(Host, Port, Db, User, "wrong", _serial, new() { Log(1, 2024, 1, 1) });
        Assert.False(push.Success);
        var names = await _client.UpdateEmployeeNameAsync(Host, Port, Db, User, "wrong", _pin, "x");
        Assert.False(names.Success);
    }
}
