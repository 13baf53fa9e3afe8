using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace ZktecoAgent.UI;

public enum DeviceState { Online, Offline, Error, Pending, Unknown }

/// <summary>
/// The agent's device status icons - green check, red X and amber clock -
/// drawn as geometric primitives on a filled circle.
/// </summary>
public static class StatusIcon
{
    /// <summary>Maps a device's status string onto the icon set.</summary>
    public static DeviceState FromStatus(string? status) => status switch
    {
        "OK" => DeviceState.Online,
        "Offline" => DeviceState.Offline,
        "Error" or "Push failed" => DeviceState.Error,
        "Pending" => DeviceState.Pending,
        _ => DeviceState.Unknown,   // Never tested - neither good nor bad yet
    };

    /// <summary>Maps a status string to the short caption shown next to the icon.</summary>
    public static string Caption(string? status) => status switch
    {
        "OK" => "Online",
        "Offline" or "Error" or "Push failed" or "Pending" => status!,
        _ => "Not synced yet",
    };

    /// <summary>The fill colour of each state's icon.</summary>
    public static Color ColorOf(DeviceState state) => state switch
    {
        DeviceState.Online => Theme.Success,
        DeviceState.Offline or DeviceState.Error => Theme.Danger,
        DeviceState.Pending => Theme.Warning,
        _ => Grey,
    };

    private static readonly Color Grey = Color.FromArgb(156, 163, 175);

    /// <summary>Draws the coloured circle and its white mark into <paramref name="r"/>.</summary>
    public static void Draw(Graphics g, Rectangle r, DeviceState state)
    {
        // The caller's smoothing mode is saved here and restored at the end, leaving the Graphics
        // as it was.
        var oldMode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var ring = new SolidBrush(ColorOf(state))) g.FillEllipse(ring, r);

        // Every mark point is a fraction of r, so the marks scale with any icon size.
        float x = r.X, y = r.Y, w = r.Width, h = r.Height;
        // The stroke width is a seventh of the icon width, about 2.3 px for a 16 px icon; the 1.6
        // floor applies below about 11 px.
        using var pen = new Pen(Color.White, Math.Max(1.6f, w / 7f))
        {
            StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round,
        };
        // Unknown matches no case, so it is drawn as a plain grey circle.
        switch (state)
        {
            case DeviceState.Online:
                // For a 16 px icon at 0,0, the check runs from (4.5,8.3) to (7.0,10.9) to
                // (11.5,5.6).
                g.DrawLines(pen, new PointF[]
                {
                    new(x + w * 0.28f, y + h * 0.52f), new(x + w * 0.44f, y + h * 0.68f), new(x + w * 0.72f, y + h * 0.35f),
                });
                break;
            case DeviceState.Offline:
            // Offline and Error draw the same red X; only the caption tells them apart.
            case DeviceState.Error:
                g.DrawLine(pen, x + w * 0.33f, y + h * 0.33f, x + w * 0.67f, y + h * 0.67f);
                g.DrawLine(pen, x + w * 0.67f, y + h * 0.33f, x + w * 0.33f, y + h * 0.67f);
                break;
            case DeviceState.Pending:
                // Clock hands.
                g.DrawLine(pen, x + w * 0.5f, y + h * 0.28f, x + w * 0.5f, y + h * 0.52f);
                g.DrawLine(pen, x + w * 0.5f, y + h * 0.52f, x + w * 0.68f, y + h * 0.62f);
                break;
        }
        g.SmoothingMode = oldMode;
    }
}

/// <summary>
/// A status label - the status icon with the text rendered to its right -
/// owner-drawn onto a transparent background so the parent shows through.
/// </summary>
public sealed class IconLabel : Control
{
    private const int IconSize = 16, Gap = 6;
    private DeviceState _state;

    public IconLabel()
    {
        // SupportsTransparentBackColor must be set before BackColor can be set to Transparent;
        // without it the assignment throws.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Font = Theme.BodyBold;
        ForeColor = Theme.TextPrimary;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DeviceState State
    {
        get => _state;
        set { _state = value; Invalidate(); }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        var textSize = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding);
        // Icon, gap, text and 2 px of slack: text measuring 50x15 gives 74x18.
        return new Size(IconSize + Gap + textSize.Width + 2, Math.Max(IconSize, textSize.Height) + 2);
    }

    // The size follows the text and font, so it is recomputed when either changes.
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // The size follows the text directly rather than through AutoSize.
        Size = GetPreferredSize(Size.Empty);
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Size = GetPreferredSize(Size.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Centres the icon vertically: an 18 px high control puts it at y 1.
        int iconY = (Height - IconSize) / 2;
        StatusIcon.Draw(e.Graphics, new Rectangle(0, iconY, IconSize, IconSize), _state);

        // The text starts at 22 px, right after the icon and the gap.
        var textBounds = new Rectangle(IconSize + Gap, 0, Width - IconSize - Gap, Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, ForeColor,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
    }
}
