/*
 * Reads and writes a PostgreSQL database using connection details passed into every call. Each
 * public method builds its own connection string, opens a fresh connection, runs one statement or
 * one prepared statement repeatedly, and disposes the connection before returning. Calls share no
 * state beyond the year constant. Exceptions are caught and returned as a false Success flag with
 * the exception message, so callers must check the flag rather than expect a throw. Attendance
 * logs are filtered for plausible dates before insert, and employee names are read and updated by
 * matching users.device_id against a device pin.
 */
using Npgsql;
using NpgsqlTypes;
using StandaloneBridge.Models;

namespace ZktecoAgent;

public sealed class DatabaseClient
{
    /// <summary>Logs whose year is older than this are treated as garbled device reads, not
    /// real punches.</summary>
    private const int MinPlausibleYear = 2001;

    private static string BuildConnectionString(
        string host, int port, string database, string username, string password)
    {
        // Timeout is Npgsql's connection-open timeout in seconds, so an unreachable host makes
        // OpenAsync fail after about ten seconds.
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = port,
            Database = database,
            Username = username,
            Password = password,
            Timeout = 10,
        };
        return builder.ConnectionString;
    }

    public async Task<(bool Success, string Message)> TestConnectionAsync(
        string host, int port, string database, string username, string password)
    {
        try
        {
            await using var conn = new NpgsqlConnection(
                BuildConnectionString(host, port, database, username, password));
            await conn.OpenAsync();
            // Opening the connection already proves reachability and credentials; the trivial
            // query also confirms the server answers commands.
            using var cmd = new NpgsqlCommand("SELECT 1", conn);
            await cmd.ExecuteScalarAsync();
            return (true, "Connected");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Insert attendance logs directly into the cloud `zkteco_attendance_logs` table,
    /// resolving employee_id from the users table by pin=device_id. Postgres-side
    /// ON CONFLICT (device_sn, pin, check_time) DO NOTHING deduplicates any re-pushes
    /// of logs already in the DB — no local tracking needed.
    /// </summary>
    public async Task<(bool Success, string Message, int InsertedCount)> PushLogsAsync(
        string host, int port, string database, string username, string password,
        string serialNumber, List<AttLogEntry> logs)
    {
        // An empty batch succeeds with zero inserted without opening a connection, so it cannot
        // fail on an unreachable database.
        if (logs.Count == 0)
            return (true, "OK", 0);

        try
        {
            await using var conn = new NpgsqlConnection(
                BuildConnectionString(host, port, database, username, password));
            await conn.OpenAsync();

            // employee_id comes from a scalar subquery; a pin with no matching user yields NULL
            // and the log is still stored. A conflicting row affects zero rows, so re-pushed logs
            // add nothing to the count.
            using var cmd = new NpgsqlCommand(@"INSERT INTO zkteco_attendance_logs
                    (device_sn, pin, check_time, check_type, verify_type, work_code, raw_line, employee_id)
                  VALUES (@device_sn, @pin, @check_time, @check_type, @verify_type, @work_code, @raw_line,
                    (SELECT id FROM users WHERE device_id = @pin LIMIT 1))
                  ON CONFLICT (device_sn, pin, check_time) DO NOTHING", conn);
            var pDeviceSn = cmd.Parameters.Add("device_sn", NpgsqlDbType.Varchar);
            var pPin = cmd.Parameters.Add("pin", NpgsqlDbType.Varchar);
            var pCheckTime = cmd.Parameters.Add("check_time", NpgsqlDbType.Timestamp);
            var pCheckType = cmd.Parameters.Add("check_type", NpgsqlDbType.Smallint);
            var pVerifyType = cmd.Parameters.Add("verify_type", NpgsqlDbType.Smallint);
            var pWorkCode = cmd.Parameters.Add("work_code", NpgsqlDbType.Integer);
            var pRawLine = cmd.Parameters.Add("raw_line", NpgsqlDbType.Text);
            // The statement is prepared once and its parameter objects are reused for every log by
            // reassigning Value.
            await cmd.PrepareAsync();

            var inserted = 0;
            // Taken from the local clock, so a device log stamped in a later year than the agent
            // machine's clock is dropped.
            var currentYear = DateTime.Now.Year;
            foreach (var log in logs)
            {
                // Skipped logs are neither counted nor reported; for example a log read as year
                // 1999 never reaches the database.
                if (log.year < MinPlausibleYear || log.year > currentYear)
                    continue;

                DateTime checkTime;
                try
                {
                    // Out-of-range fields such as month 13 or day 30 in February throw here and
                    // the log is skipped. The value has Unspecified kind and is stored as a
                    // timestamp without time zone.
                    checkTime = new DateTime(log.year, log.month, log.day, log.hour, log.minute, log.second);
                }
                catch (ArgumentOutOfRangeException)
                {
                    continue; // impossible calendar date wild-read garbage
                }

                pDeviceSn.Value = serialNumber;
                pPin.Value = log.enrollNumber.ToString();
                pCheckTime.Value = checkTime;
                pCheckType.Value = (short)log.inOutMode;
                pVerifyType.Value = (short)log.verifyMode;
                pWorkCode.Value = log.workCode;
                pRawLine.Value = $"AGENT_DIRECT_DB enroll={log.enrollNumber} verify={log.verifyMode} inout={log.inOutMode}";

                // Adds 1 for a new row and 0 when the conflict clause discards a duplicate.
                inserted += await cmd.ExecuteNonQueryAsync();
            }

            return (true, "OK", inserted);
        }
        catch (Exception ex)
        {
            // No transaction wraps the loop, so inserts executed before an error remain in the
            // table while the result reports zero inserted.
            return (false, ex.Message, 0);
        }
    }

    public async Task<(bool Success, string Message, List<TenantEmployee> Employees)> GetEmployeesAsync(
        string host, int port, string database, string username, string password)
    {
        try
        {
            await using var conn = new NpgsqlConnection(
                BuildConnectionString(host, port, database, username, password));
            await conn.OpenAsync();

            using var cmd = new NpgsqlCommand(
                "SELECT device_id, full_name FROM users WHERE device_id IS NOT NULL AND device_id != ''", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            var employees = new List<TenantEmployee>();
            while (await reader.ReadAsync())
            {
                employees.Add(new TenantEmployee
                {
                    Pin = reader.GetString(0),
                    FullName = reader.IsDBNull(1) ? "" : reader.GetString(1),
                });
            }
            return (true, "OK", employees);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, new List<TenantEmployee>());
        }
    }

    public async Task<(bool Success, bool Updated, string Message)> UpdateEmployeeNameAsync(
        string host, int port, string database, string username, string password,
        string pin, string fullName)
    {
        try
        {
            await using var conn = new NpgsqlConnection(
                BuildConnectionString(host, port, database, username, password));
            await conn.OpenAsync();

            using var cmd = new NpgsqlCommand(
                "UPDATE users SET full_name = @full_name WHERE device_id = @pin", conn);
            cmd.Parameters.Add("full_name", NpgsqlDbType.Varchar).Value = fullName;
            cmd.Parameters.Add("pin", NpgsqlDbType.Varchar).Value = pin;
            var rows = await cmd.ExecuteNonQueryAsync();
            // The update touches every user sharing that device_id; Updated is false, not an
            // error, when the pin matches no user.
            return (true, rows > 0, "OK");
        }
        catch (Exception ex)
        {
            return (false, false, ex.Message);
        }
    }
}
