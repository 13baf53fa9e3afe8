// Portal stand-in: replaces the tenant portal ("gateway") that the agent's GatewayClient and
// AdvertisementClient call. No part of the product; it serves only those endpoints, working in
// the tenant database of db/schema.sql plus the tables of gateway.sql.
// Run: dotnet run --project stubs/gateway -- --urls http://127.0.0.1:5080
using System.Data.Common;
using Npgsql;

var builder = WebApplication.CreateBuilder(args);
var connString = builder.Configuration.GetConnectionString("Tenant")
    ?? "Host=127.0.0.1;Port=5432;Database=tenant;Username=agent;Password=agent";
await using var db = NpgsqlDataSource.Create(connString);
var app = builder.Build();

// A database fault answers 500 with its text, so the agent's message says what went wrong.
app.Use(async (ctx, next) =>
{
    try { await next(); }
    catch (DbException ex) when (!ctx.Response.HasStarted)
    {
        ctx.Response.StatusCode = 500;
        await ctx.Response.WriteAsJsonAsync(new { message = ex.Message });
    }
});

// The device's company, or null when it is unknown or not yet assigned.
async Task<string?> CompanyOf(string? serial)
{
    await using var cmd = db.CreateCommand("SELECT company FROM gateway_devices WHERE serial_number = $1");
    cmd.Parameters.AddWithValue(serial ?? "");
    return await cmd.ExecuteScalarAsync() as string;
}

const string NotAssigned = "Device is not assigned to a company yet";

app.MapPost("/api/agent/devices/register", async (RegisterRequest r) =>
{
    if (string.IsNullOrWhiteSpace(r.SerialNumber))
        return Results.BadRequest(new { message = "serialNumber is required" });
    // Every sync registers again: name and product code follow the device; the first admin stays.
    await using var cmd = db.CreateCommand(@"INSERT INTO gateway_devices (serial_number, name, product_code, registered_by)
        VALUES ($1, $2, $3, $4)
        ON CONFLICT (serial_number) DO UPDATE SET name = EXCLUDED.name, product_code = EXCLUDED.product_code,
            registered_by = COALESCE(NULLIF(gateway_devices.registered_by, ''), EXCLUDED.registered_by)
        RETURNING company");
    cmd.Parameters.AddWithValue(r.SerialNumber);
    cmd.Parameters.AddWithValue((object?)r.Name ?? DBNull.Value);
    cmd.Parameters.AddWithValue((object?)r.ProductCode ?? DBNull.Value);
    cmd.Parameters.AddWithValue((object?)r.RegisteredBy ?? DBNull.Value);
    var company = await cmd.ExecuteScalarAsync() as string;
    return Results.Ok(new { registered = true, assigned = company != null,
        message = company != null ? "Assigned to " + company : NotAssigned });
});

app.MapPost("/api/agent/logs", async (PushRequest r) =>
{
    if (await CompanyOf(r.SerialNumber) is null)
        return Results.Ok(new { assigned = false, inserted = 0, message = NotAssigned });
    // As the agent's direct-database push: employee by users.device_id = pin, re-pushes ignored.
    await using var conn = await db.OpenConnectionAsync();
    await using var tx = await conn.BeginTransactionAsync();
    await using var cmd = new NpgsqlCommand(@"INSERT INTO zkteco_attendance_logs
            (device_sn, pin, check_time, check_type, verify_type, work_code, raw_line, employee_id)
        VALUES ($1, $2, $3, $4, $5, $6, $7, (SELECT id FROM users WHERE device_id = $2 LIMIT 1))
        ON CONFLICT (device_sn, pin, check_time) DO NOTHING", conn, tx);
    int inserted = 0;
    foreach (var l in r.Logs ?? [])
    {
        if (l.year < 2001 || l.year > DateTime.Now.Year) continue; // unset or wild-read clock
        DateTime time;
        try { time = new DateTime(l.year, l.month, l.day, l.hour, l.minute, l.second); }
        catch (ArgumentOutOfRangeException) { continue; } // a garbled punch is skipped, not fatal
        cmd.Parameters.Clear();
        cmd.Parameters.AddWithValue(r.SerialNumber!);
        cmd.Parameters.AddWithValue(l.enrollNumber.ToString());
        cmd.Parameters.AddWithValue(time);
        cmd.Parameters.AddWithValue((short)l.inOutMode);
        cmd.Parameters.AddWithValue((short)l.verifyMode);
        cmd.Parameters.AddWithValue(l.workCode);
        cmd.Parameters.AddWithValue($"AGENT_GATEWAY enroll={l.enrollNumber} verify={l.verifyMode} inout={l.inOutMode}");
        inserted += await cmd.ExecuteNonQueryAsync();
    }
    await tx.CommitAsync();
    return Results.Ok(new { assigned = true, inserted, message = $"{inserted} log(s) stored" });
});

app.MapGet("/api/agent/employees", async (string? serialNumber) =>
{
    var employees = new List<object>();
    if (await CompanyOf(serialNumber) is null)
        return Results.Ok(new { assigned = false, employees, message = NotAssigned });
    await using var cmd = db.CreateCommand(
        "SELECT device_id, COALESCE(full_name, '') FROM users WHERE device_id IS NOT NULL AND device_id != ''");
    await using var reader = await cmd.ExecuteReaderAsync();
    while (await reader.ReadAsync())
        employees.Add(new { pin = reader.GetString(0), fullName = reader.GetString(1) });
    return Results.Ok(new { assigned = true, employees });
});

app.MapPost("/api/agent/employees/name", async (NameRequest r) =>
{
    if (await CompanyOf(r.SerialNumber) is null)
        return Results.Ok(new { assigned = false, matched = false, message = NotAssigned });
    await using var cmd = db.CreateCommand("UPDATE users SET full_name = $1 WHERE device_id = $2");
    cmd.Parameters.AddWithValue(r.FullName ?? "");
    cmd.Parameters.AddWithValue(r.Pin ?? "");
    bool matched = await cmd.ExecuteNonQueryAsync() > 0;
    return Results.Ok(new { assigned = true, matched, message = matched ? "Name updated" : "No employee with that pin" });
});

app.MapPost("/api/agent/login", async (LoginRequest r) =>
{
    await using var cmd = db.CreateCommand("SELECT display_name FROM gateway_accounts WHERE username = $1 AND password = $2");
    cmd.Parameters.AddWithValue(r.Username ?? "");
    cmd.Parameters.AddWithValue(r.Password ?? "");
    return await cmd.ExecuteScalarAsync() is string displayName
        ? Results.Ok(new { displayName, message = "Signed in" })
        : Results.Json(new { message = "Wrong username or password" }, statusCode: 401);
});

app.MapGet("/api/settings/advertisement", async () =>
{
    await using var cmd = db.CreateCommand(
        "SELECT ad_title, ad_images, ad_slide_autoplay, ad_slide_interval FROM gateway_advertisement LIMIT 1");
    await using var reader = await cmd.ExecuteReaderAsync();
    if (!await reader.ReadAsync())
        return Results.NotFound(new { message = "No advertisement set" });
    return Results.Ok(new { adTitle = reader.GetString(0), adImages = reader.GetFieldValue<string[]>(1),
        adSlideAutoplay = reader.GetBoolean(2), adSlideInterval = reader.GetInt32(3) });
});

app.Run();

record RegisterRequest(string? SerialNumber, string? Name, string? ProductCode, string? RegisteredBy);
record PushRequest(string? SerialNumber, List<LogEntry>? Logs);
record LogEntry(int enrollNumber, int year, int month, int day, int hour, int minute, int second,
    int verifyMode, int inOutMode, int workCode);
record NameRequest(string? SerialNumber, string? Pin, string? FullName);
record LoginRequest(string? Username, string? Password);
