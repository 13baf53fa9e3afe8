namespace ZktecoAgent;

public static class NetHelper
{
    /// <summary>
    /// An HttpClient with the given timeout whose relative requests land under
    /// <paramref name="baseUrl"/>, whether or not it ends in a slash; no base address for null.
    /// </summary>
    public static HttpClient CreateClient(string? baseUrl, TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        // Without the trailing slash a relative path would replace the base's last segment.
        if (!string.IsNullOrWhiteSpace(baseUrl))
            http.BaseAddress = new Uri(baseUrl!.TrimEnd('/') + "/");
        return http;
    }
}
