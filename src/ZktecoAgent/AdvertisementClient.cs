using System.Drawing;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZktecoAgent;

/// <summary>
/// Reads the attendance kiosk advertisement settings from the server: the ad title text and
/// the slideshow images. The agent only reads them.
/// </summary>
public sealed class AdvertisementClient
{
    /// <summary>
    /// GET {gatewayUrl}/api/settings/advertisement → (ok, title text, image data URLs, autoplay, interval seconds).
    /// ok=false when the request fails or the server does not offer this endpoint.
    /// </summary>
    public async Task<(bool ok, string title, List<string> images, bool autoplay, int intervalSecs)> GetAsync(string gatewayUrl)
    {
        // Network, timeout and JSON errors all land in the catch below, so this call returns the
        // failure tuple instead of throwing.
        try
        {
            using var http = NetHelper.CreateClient(gatewayUrl, TimeSpan.FromSeconds(15));
            var resp = await http.GetAsync("api/settings/advertisement");
            // The failure tuple uses the same defaults as a missing setting: autoplay on, 5-second
            // interval.
            if (!resp.IsSuccessStatusCode) return (false, "", new List<string>(), true, 5);

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            string text = root.TryGetProperty("adTitle", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString()! : "";
            // Images may be missing — default to "no images", not an error.
            var imgs = new List<string>();
            if (root.TryGetProperty("adImages", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var el in arr.EnumerateArray())
                    if (el.ValueKind == JsonValueKind.String) { var s = el.GetString(); if (!string.IsNullOrEmpty(s)) imgs.Add(s); }

            // Autoplay stays on unless adSlideAutoplay is literally false; missing, null, a string
            // or true all mean on.
            bool autoplay = !root.TryGetProperty("adSlideAutoplay", out var a) || a.ValueKind != JsonValueKind.False;
            // Positive intervals are raised to at least 2 seconds, e.g. 1 becomes 2. Zero,
            // negative or non-integer values fall back to 5.
            int interval = root.TryGetProperty("adSlideInterval", out var iv) && iv.ValueKind == JsonValueKind.Number && iv.TryGetInt32(out var v) && v > 0
                ? Math.Max(2, v) : 5;
            return (true, text, imgs, autoplay, interval);
        }
        catch { return (false, "", new List<string>(), true, 5); }
    }

    /// <summary>Decodes a "data:image/&lt;fmt&gt;;base64,&lt;b64&gt;" data URL into a GDI+ Image. Throws if not valid.</summary>
    public static Image DecodeDataUrl(string dataUrl)
    {
        int comma = dataUrl.IndexOf(',');
        // Without a comma the whole string is taken as bare base64.
        string b64 = comma < 0 ? dataUrl : dataUrl[(comma + 1)..];
        using var ms = new MemoryStream(Convert.FromBase64String(b64));
        using var img = Image.FromStream(ms);
        // GDI+ reads lazily from the stream, so copy the pixels before the stream is closed.
        return new Bitmap(img);
    }
}
