/*
 * Checks GatewayClient against a FakeGateway: the method, path, query and JSON body each call
 * sends, how answers decode into result tuples, and how error statuses and refused connections
 * turn into messages instead of exceptions. A last test saves AgentConfig and checks that the
 * gateway URL is not written in plain text and loads back trimmed; the config folder is the temp
 * one set up in TestConfigHome.
 */
using StandaloneBridge.Models;

namespace ZktecoAgent.Tests;

public class GatewayClientTests
{
    private readonly GatewayClient _client = new();

    [Fact]
    public async Task Calls_reach_the_portal_api_and_decode_its_answers()
    {
        using var gw = new FakeGateway();
        // A base URL with a path and no trailing slash: requests must land under it, not replace it.
        var url = gw.Url + "t";
        // Answers are keyed by path without a leading slash, so they include the "t/" prefix.
        gw.Answer("t/api/agent/devices/register", """{"registered":true,"assigned":false,"message":"Waiting"}""");
        gw.Answer("t/api/agent/logs", """{"assigned":true,"inserted":2}""");
        gw.Answer("t/api/agent/employees", """{"assigned":true,"employees":[{"pin":"7","fullName":"Ann"},{"pin":"8","fullName":"Bo"}]}""");
        gw.Answer("t/api/agent/employees/name", """{"assigned":true,"matched":true}""");
        gw.Answer("t/api/agent/login", """{"displayName":"Ann Admin"}""");

        // The tuple is registered, assigned and the portal's message.
        Assert.Equal((true, false, "Waiting"), await _client.RegisterAsync(url, "SN 1", "Door", "F22", "Ann Admin"));
        var log = new AttLogEntry { enrollNumber = 7, year = 2024, month = 5, day = 1, hour = 8, verifyMode = 1, inOutMode = 1 };
        // When the answer carries no message, the message is "OK"; the last item is the portal's
        // inserted count.
        Assert.Equal((true, true, "OK", 2), await _client.PushLogsAsync(url, "SN 1", new List<AttLogEntry> { log }));
        var (ok, assigned, error, employees) = await _client.GetEmployeesAsync(url, "SN 1");
        Assert.Equal((true, true, "OK"), (ok, assigned, error));
        Assert.Equal(new[] { "7=Ann", "8=Bo" }, employees.Select(e => e.Pin + "=" + e.FullName));
        Assert.Equal((true, true, true, "OK"), await _client.UpdateEmployeeNameAsync(url, "SN 1", "7", "Ann"));
        Assert.Equal((true, "Ann Admin", "OK"), await _client.LoginAsync(url, "ann", "pw"));

        var r = gw.Requests;
        // Only the employees read is a GET; its serial goes into the query URL-encoded, so "SN 1"
        // becomes SN%201.
        Assert.Equal(new[] { "POST /t/api/agent/devices/register", "POST /t/api/agent/logs",
            "GET /t/api/agent/employees?serialNumber=SN%201", "POST /t/api/agent/employees/name", "POST /t/api/agent/login" },
            r.Select(x => x.Method + " " + x.PathAndQuery));
        Assert.Equal("""{"serialNumber":"SN 1","name":"Door","productCode":"F22","registeredBy":"Ann Admin"}""", r[0].Body);
        // Only the start of the body is compared, so the log's other fields can follow in any
        // form.
        Assert.Contains("""{"serialNumber":"SN 1","logs":[{"enrollNumber":7,"year":2024,"month":5,"day":1,"hour":8,""", r[1].Body);
        Assert.Equal("""{"serialNumber":"SN 1","pin":"7","fullName":"Ann"}""", r[3].Body);
        Assert.Equal("""{"username":"ann","password":"pw"}""", r[4].Body);
    }

    [Theory]
    [InlineData(503, """{"message":"restarting"}""", "HTTP 503 restarting")]
    [InlineData(500, "", "HTTP 500 Internal Server Error")]
    public async Task An_error_status_fails_with_a_message_starting_HTTP_and_its_code(int status, string json, string expected)
    {
        using var gw = new FakeGateway();
        gw.Answer("api/agent/devices/register", json, status);
        gw.Answer("api/agent/logs", json, status);
        // Even a valid employee list is dropped on an error status, so the list comes back empty.
        gw.Answer("api/agent/employees", """{"assigned":true,"employees":[{"pin":"7"}]}""", status);
        gw.Answer("api/agent/login", json, status);

        Assert.Equal((false, false, expected), await _client.RegisterAsync(gw.Url, "SN1", "Door", null, ""));
        Assert.Equal((false, false, expected, 0), await _client.PushLogsAsync(gw.Url, "SN1", new List<AttLogEntry>()));
        var (ok, assigned, _, employees) = await _client.GetEmployeesAsync(gw.Url, "SN1");
        Assert.Equal((false, false, 0), (ok, assigned, employees.Count));
        Assert.Equal((false, "", expected), await _client.LoginAsync(gw.Url, "ann", "bad"));
    }

    [Fact]
    public async Task A_refused_connection_fails_with_the_exception_message_and_does_not_throw()
    {
        var url = $"http://127.0.0.1:{FakeGateway.FreePort()}/";
        var (registered, assigned, message) = await _client.RegisterAsync(url, "SN1", "Door", null, "");
        Assert.False(registered || assigned);
        Assert.False(string.IsNullOrEmpty(message));
        // Only error statuses give messages starting "HTTP ", so a connection failure must carry
        // some other text.
        Assert.DoesNotMatch("^HTTP ", message);
        Assert.False((await _client.PushLogsAsync(url, "SN1", new List<AttLogEntry>())).ok);
        Assert.False((await _client.LoginAsync(url, "ann", "pw")).ok);
    }

    [Fact]
    public void GatewayUrl_is_saved_protected_and_loads_back()
    {
        // The spaces around the URL check that loading gives it back trimmed.
        var config = new AgentConfig { GatewayUrl = " http://127.0.0.1:5080/portal " };
        config.Save();
        // The address must not appear as plain text in config.json.
        Assert.DoesNotContain("127.0.0.1:5080", File.ReadAllText(Path.Combine(AgentConfig.ConfigDir, "config.json")));
        Assert.Equal("http://127.0.0.1:5080/portal", AgentConfig.Load().GatewayUrl);
    }
}
