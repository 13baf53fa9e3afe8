using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Resources;

namespace ZktecoAgent;

/// <summary>
/// Brand images, loaded once from embedded resources, and a shared high-quality resize.
/// </summary>
public static class Brand
{
    public const string AppName = "ralbeVik Agent";
    private static Image? _mark, _logo, _wordmark;
    /// <summary>
    /// Images load on first use and are cached for the process lifetime; the instances are shared,
    /// so callers must not dispose them.
    /// </summary>
    public static Image Wordmark => _wordmark ??= Load("ZktecoAgent.ralbevik-wordmark.png");

    /// <summary>
    /// High-quality proportional resize to <paramref name="height"/>px.
    /// </summary>
    public static Bitmap Scaled(Image img, int height)
    {
        // Width keeps the aspect ratio, e.g. 400x100 at height 50 gives 200, and is never below 1.
        var width = Math.Max(1, (int)Math.Round(img.Width * (double)height / img.Height));
        // 32bpp ARGB keeps the source transparency.
        var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.HighQuality;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;
        using var ia = new ImageAttributes();
        // Avoid sampling beyond the image edge, which would darken the border.
        ia.SetWrapMode(WrapMode.TileFlipXY);
        g.DrawImage(img, new Rectangle(0, 0, width, height),
            0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
        return bmp;
    }
    public static Image Mark => _mark ??= Load("ZktecoAgent.ralbevik-mark.png");
    /// <summary>
    /// A misspelled resource name gives a null stream, and Image.FromStream then throws on first
    /// access.
    /// </summary>
    public static Image Logo => _logo ??= Load("ZktecoAgent.ralbevik-logo.png");

    // Loaded from the assembly's embedded resources.
    private static Image Load(string name)
        => Image.FromStream(typeof(Brand).Assembly.GetManifestResourceStream(name)!);
}
