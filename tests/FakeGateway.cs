using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

// Tests share one config folder and key store (below), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZktecoAgent.Tests;

/// <summary>
/// A portal for tests: an HttpListener on 127.0.0.1 at a free port that records every request
/// and answers each path (no query, no leading slash, e.g. "api/agent/logs") with the status and
/// JSON set by <see cref="Answer"/>; a path with no answer gets 404.
/// </summary>
public sealed class FakeGateway : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (int status, string json)> _answers = new();
    private readonly List<(string Method, string PathAndQuery, string Body)> _requests = new();

    /// <summary>The base URL, ending in a slash.</summary>
    public string Url { get; }

    public FakeGateway()
    {
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>A loopback port with nothing listening on it (also good for a refused connection).</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Answer(string path, string json, int status = 200)
    {
        lock (_answers) _answers[path] = (status, json);
    }

    /// <summary>The requests so far (method, path with query, body), oldest first.</summary>
    public List<(string Method, string PathAndQuery, string Body)> Requests
    {
        get { lock (_requests) return new(_requests); }
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; } // closed
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
            // Recorded before answering, so a caller sees it once its call returns.
            lock (_requests) _requests.Add((ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, body));
            (int status, string json) answer;
            lock (_answers)
                if (!_answers.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out answer)) answer = (404, "");
            var bytes = Encoding.UTF8.GetBytes(answer.json);
            ctx.Response.StatusCode = answer.status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// Keeps every test off the real config.json and key store: on Mono, ApplicationData (and with it
/// AgentConfig.ConfigDir and ProtectedData's keys) follows XDG_CONFIG_HOME, set here for this test
/// process to a temp folder before any test runs.
/// </summary>
internal static class TestConfigHome
{
    [ModuleInitializer]
    internal static void Init()
    {
        // The exit hook below does not always run under the test host, so older folders go here.
        foreach (var old in Directory.GetDirectories(Path.GetTempPath(), "zkagent-tests-*"))
            if (Directory.GetCreationTimeUtc(old) < DateTime.UtcNow.AddHours(-1))
                try { Directory.Delete(old, true); } catch { }
        var dir = Path.Combine(Path.GetTempPath(), "zkagent-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
    }
}
