/*
 * Checks that AdvertisementClient reads the portal's advertisement JSON: an empty image entry is
 * not counted, a non-boolean autoplay or a zero interval falls back to true and 5 seconds, and a
 * non-JSON body gives ok false with defaults.
 */
namespace ZktecoAgent.Tests;

public class AdvertisementClientTests
{
    [Theory]
    [InlineData("""{"adTitle":"Hi","adImages":["data:image/png;base64,AA",""],"adSlideAutoplay":false,"adSlideInterval":1}""", true, "Hi", 1, false, 2)]
    [InlineData("""{"adSlideAutoplay":"no","adSlideInterval":0}""", true, "", 0, true, 5)]
    [InlineData("""not json""", false, "", 0, true, 5)]
    public async Task The_advertisement_follows_the_portal_settings(string json, bool ok, string title, int images, bool autoplay, int interval)
    {
        using var gw = new FakeGateway();
        gw.Answer("api/settings/advertisement", json);
        // The base URL is passed without its trailing slash, and the client must still reach
        // api/settings/advertisement under it.
        var ad = await new AdvertisementClient().GetAsync(gw.Url.TrimEnd('/'));
        Assert.Equal((ok, title, images, autoplay, interval), (ad.ok, ad.title, ad.images.Count, ad.autoplay, ad.intervalSecs));
    }
}
