using System.Net.Http.Json;
using System.Text.Json;
using StandaloneBridge.Models;

namespace ZktecoAgent;

/// <summary>
/// The tenant portal's agent API, JSON over HTTP. No call throws: a non-success answer gives a
/// message that begins "HTTP &lt;code&gt;", a failed request the exception's message.
/// </summary>
public sealed class GatewayClient
{
    /// <summary>POST api/agent/devices/register → (registered, assigned to a company, message).</summary>
    public async Task<(bool registered, bool assigned, string message)> RegisterAsync(
        string url, string serial, string name, string? productCode, string registeredBy)
    {
        var (ok, root, message) = await SendAsync(url, "api/agent/devices/register",
            new { serialNumber = serial, name, productCode, registeredBy });
        return (ok, ok && Bool(root, "assigned"), message);
    }

    /// <summary>POST api/agent/logs → (ok, assigned, message, rows inserted).</summary>
    public async Task<(bool ok, bool assigned, string message, int inserted)> PushLogsAsync(
        string url, string serial, List<AttLogEntry> logs)
    {
        var (ok, root, message) = await SendAsync(url, "api/agent/logs", new { serialNumber = serial, logs });
        int inserted = ok && root.TryGetProperty("inserted", out var n) && n.ValueKind == JsonValueKind.Number ? n.GetInt32() : 0;
        return (ok, ok && Bool(root, "assigned"), message, inserted);
    }

    /// <summary>GET api/agent/employees → (ok, assigned, error, the tenant's employees).</summary>
    public async Task<(bool ok, bool assigned, string error, List<TenantEmployee> employees)> GetEmployeesAsync(
        string url, string serial)
    {
        var (ok, root, message) = await SendAsync(url, "api/agent/employees?serialNumber=" + Uri.EscapeDataString(serial), null);
        var employees = new List<TenantEmployee>();
        if (ok && root.TryGetProperty("employees", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var e in arr.EnumerateArray())
                employees.Add(new TenantEmployee { Pin = Str(e, "pin"), FullName = Str(e, "fullName") });
        return (ok, ok && Bool(root, "assigned"), message, employees);
    }

    /// <summary>POST api/agent/employees/name → (ok, assigned, whether an employee matched the pin, message).</summary>
    public async Task<(bool ok, bool assigned, bool matched, string message)> UpdateEmployeeNameAsync(
        string url, string serial, string pin, string fullName)
    {
        var (ok, root, message) = await SendAsync(url, "api/agent/employees/name",
            new { serialNumber = serial, pin, fullName });
        return (ok, ok && Bool(root, "assigned"), ok && Bool(root, "matched"), message);
    }

    /// <summary>POST api/agent/login with a portal account → (ok, display name, message).</summary>
    public async Task<(bool ok, string displayName, string message)> LoginAsync(string url, string username, string password)
    {
        var (ok, root, message) = await SendAsync(url, "api/agent/login", new { username, password });
        return (ok, ok ? Str(root, "displayName") : "", message);
    }

    /// <summary>
    /// GET when <paramref name="body"/> is null, else POST it as JSON. ok is true for a success
    /// status; the message is the answer's own "message", or "OK".
    /// </summary>
    private static async Task<(bool ok, JsonElement root, string message)> SendAsync(string url, string path, object? body)
    {
        try
        {
            using var http = NetHelper.CreateClient(url, TimeSpan.FromSeconds(30));
            using var resp = body is null ? await http.GetAsync(path) : await http.PostAsJsonAsync(path, body);
            var text = await resp.Content.ReadAsStringAsync();
            JsonElement root = default;
            try { root = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { }
            var message = Str(root, "message");
            if (!resp.IsSuccessStatusCode)
                return (false, root, $"HTTP {(int)resp.StatusCode} {(message.Length > 0 ? message : resp.ReasonPhrase)}");
            return (true, root, message.Length > 0 ? message : "OK");
        }
        catch (Exception ex)
        {
            return (false, default, ex.Message);
        }
    }

    private static bool Bool(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static string Str(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : "";
}
