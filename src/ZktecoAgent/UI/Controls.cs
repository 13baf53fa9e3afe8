/*
 * Owner-drawn WinForms controls that paint rounded shapes from Theme.RoundedPath using Theme
 * colours. Each one turns on double-buffered user painting, so OnPaint draws its whole surface
 * without flicker. Hover, press, focus and checked state live in private fields, and every change
 * calls Invalidate to repaint. CardPanel and ToggleSwitch first clear to the parent's colour so
 * the area outside their rounded corners matches the surroundings.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace ZktecoAgent.UI;

/// <summary>
/// A panel that paints its own rounded, bordered white background over the
/// parent's background colour - so there's no hard rectangular edge where the
/// "card" meets the window.
/// </summary>
public sealed class CardPanel : Panel
{
    public CardPanel()
    {
        // UserPaint with AllPaintingInWmPaint skips the separate background erase and leaves all
        // drawing to OnPaint; ResizeRedraw repaints on every size change because the rounded
        // outline depends on size.
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint, true);
        BackColor = Theme.Card;
        // The 20 px padding keeps docked children inside the 16 px default corner radius.
        Padding = new Padding(20);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Radius { get; set; } = 16;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing with the parent's colour makes the corners outside the rounded path blend in;
        // Theme.Bg is used when there is no parent yet.
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The face is 3 px smaller than the control so the shadow, offset by 2 px, still fits: on
        // a 200×100 card the face spans 0..197 by 0..97 and the shadow spans 2..199 by 2..99.
        var rect = new Rectangle(0, 0, Width - 3, Height - 3);
        // The shadow is filled first, so the face painted afterwards covers all of it except a
        // thin strip on the right and bottom.
        using (var path = Theme.RoundedPath(new Rectangle(rect.X + 2, rect.Y + 2, rect.Width, rect.Height), Radius))
        using (var shadow = new SolidBrush(Color.FromArgb(14, 0, 0, 0)))
        {
            g.FillPath(shadow, path); // subtle drop shadow, a few px off
        }

        using var bgPath = Theme.RoundedPath(rect, Radius);
        using (var fill = new SolidBrush(Theme.Card)) g.FillPath(fill, bgPath);
        using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, bgPath);
    }
}

public enum PillKind { Primary, Secondary, Danger, Ghost, Flat }

/// <summary>
/// An owner-drawn pill-shaped button; colour distinguishes priority
/// (primary/danger/ghost/flat/secondary).
/// </summary>
public sealed class PillButton : Button
{
    /// <summary>
    /// Set only by the mouse handlers below and read only in OnPaint.
    /// </summary>
    private bool _hover, _pressed;

    public PillButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Font = Theme.BodyBold;
        Cursor = Cursors.Hand;
        Height = 32;
        Padding = new Padding(14, 0, 14, 0);

        MouseEnter += (_, _) => { _hover = true; Invalidate(); };
        // Leaving also clears the pressed flag, so dragging off with the button held does not
        // leave it drawn pressed.
        MouseLeave += (_, _) => { _hover = false; _pressed = false; Invalidate(); };
        MouseDown += (_, _) => { _pressed = true; Invalidate(); };
        MouseUp += (_, _) => { _pressed = false; Invalidate(); };
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PillKind Kind { get; set; } = PillKind.Secondary;

    protected override void OnPaint(PaintEventArgs pe)
    {
        var g = pe.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        // A radius of half the height gives fully round ends; the default height of 32 gives a
        // radius of 16.
        using var path = Theme.RoundedPath(rect, Height / 2);

        Color fill, text, border;
        switch (Kind)
        {
            // An enabled Primary button paints its gradient and text and returns early, skipping
            // the shared fill, border and disabled code below; a disabled one falls through to
            // that shared code.
            case PillKind.Primary:
                text = Color.White;
                border = Color.Transparent;
                if (Enabled)
                {
                    // Enabled primary buttons get the accent gradient, darkened while pressed.
                    using var gradient = Theme.AccentBrush(new Rectangle(0, 0, Math.Max(Width, 1), Math.Max(Height, 1)));
                    // Pressing darkens every gradient colour 12% toward black.
                    if (_pressed) gradient.LinearColors = gradient.LinearColors.Select(c => Darken(c, 0.12f)).ToArray();
                    g.FillPath(gradient, path);
                    DrawCenteredText(g, text);
                    return;
                }
                fill = Lighten(Theme.AccentSolid, 0.55f);
                break;
            case PillKind.Danger:
                fill = _pressed ? Darken(Theme.Danger, 0.1f) : _hover ? Lighten(Theme.Danger, 0.08f) : Theme.Danger;
                text = Color.White;
                border = Color.Transparent;
                break;
            case PillKind.Ghost:
                fill = _hover ? Theme.AccentSoft : Color.Transparent;
                text = Theme.TextPrimary;
                border = Color.Transparent;
                break;
            case PillKind.Flat:
                // The flat greys step darker from rest to hover to pressed.
                fill = _pressed ? Color.FromArgb(221, 221, 225) : _hover ? Color.FromArgb(230, 230, 234) : Color.FromArgb(241, 241, 244);
                text = Theme.TextPrimary;
                border = Color.Transparent;
                break;
            default: // Secondary
                fill = _hover ? Theme.AccentSoft : Theme.Card;
                text = Theme.TextPrimary;
                border = Theme.Border;
                break;
        }

        // This overrides fill and text for every kind that reaches here, whatever its hover or
        // pressed state.
        if (!Enabled)
        {
            fill = Kind == PillKind.Flat ? Color.FromArgb(248, 248, 249) : Color.FromArgb(240, 240, 242);
            text = Theme.TextMuted;
        }

        using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
        // Transparent means no outline; in the switch above only Secondary sets a visible border.
        if (border != Color.Transparent) using (var pen = new Pen(border)) g.DrawPath(pen, path);

        DrawCenteredText(g, text);
    }

    private void DrawCenteredText(Graphics g, Color color)
    {
        // NoPrefix draws "&" literally instead of as a mnemonic underline.
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, color, flags);
    }

    private static Color Lighten(Color c, float amt) => Blend(c, Color.White, amt);
    private static Color Darken(Color c, float amt) => Blend(c, Color.Black, amt);
    /// <summary>
    /// Each channel moves linearly toward the target: amt 0 keeps c and 1 gives the target. For
    /// example, lightening R=200 by 0.5 gives 200+55×0.5=227.5, which is truncated to 227. The
    /// result is always opaque because alpha is not passed.
    /// </summary>
    private static Color Blend(Color c, Color target, float amt)
        => Color.FromArgb((int)(c.R + (target.R - c.R) * amt), (int)(c.G + (target.G - c.G) * amt), (int)(c.B + (target.B - c.B) * amt));
}

/// <summary>
/// Rounded wrapper around a WinForms single-line input - WinForms textboxes
/// can't have rounded corners themselves. Draw the rounded border + white fill
/// on a host panel, then host the real input inside it with its own border
/// stripped (BorderStyle.None).
/// </summary>
public sealed class RoundedHost : Panel
{
    /// <summary>
    /// Set on Enter and Leave, which fire when focus enters or leaves the host, including its
    /// child. It switches the border to the accent colour.
    /// </summary>
    private bool _focused;

    public RoundedHost(Control child, int height = 34)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Card;
        Height = height;
        child.Font = Theme.Body;
        // The child's font is set first so its height reflects that font. The top padding then
        // centres it: height 34 with a 23 px child gives (34−23)/2=5. Max(0,…) stops a taller
        // child from producing negative padding.
        Padding = new Padding(10, Math.Max(0, (height - child.Height) / 2), 10, 0);
        // Stripping the native borders leaves the painted rounded border as the only visible edge.
        if (child is TextBoxBase tb) tb.BorderStyle = BorderStyle.None;
        if (child is NumericUpDown nud) nud.BorderStyle = BorderStyle.None;
        child.Dock = DockStyle.Fill;
        Controls.Add(child);
        Enter += (_, _) => { _focused = true; Invalidate(); };
        Leave += (_, _) => { _focused = false; Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = Theme.RoundedPath(rect, 8);
        using (var fill = new SolidBrush(Theme.Card)) g.FillPath(fill, path);
        using (var pen = new Pen(_focused ? Theme.AccentSolid : Theme.Border)) g.DrawPath(pen, path);
    }
}

/// <summary>The soft-blue rounded info box.</summary>
public sealed class RoundedInfoBox : Panel
{
    public RoundedInfoBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // The 14 px padding keeps content clear of the 10 px corners drawn below.
        Padding = new Padding(14);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = Theme.RoundedPath(rect, 10);
        using (var fill = new SolidBrush(Theme.AccentSoft)) g.FillPath(fill, path);
    }
}

/// <summary>
/// A pill-shaped, tinted status display: pending, success or failure text on a
/// matching tinted background.
/// </summary>
public sealed class StatusChip : FlowLayoutPanel
{
    /// <summary>
    /// UseMnemonic is false so an "&amp;" in status text is shown as written.
    /// </summary>
    private readonly Label _label = new()
    {
        AutoSize = true, Font = Theme.Small, BackColor = Color.Transparent, Margin = new Padding(0), UseMnemonic = false
    };
    /// <summary>
    /// Set by Apply and read by OnPaint.
    /// </summary>
    private Color _fill = Theme.AccentSoft;
    private Color _border = Theme.Border;

    public StatusChip()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AutoSize = true;
        // GrowAndShrink lets the chip fit its label plus padding, smaller as well as larger.
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        WrapContents = false;
        FlowDirection = FlowDirection.LeftToRight;
        Padding = new Padding(12, 7, 12, 7);
        Margin = new Padding(0);
        Controls.Add(_label);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int MaxWidth
    {
        set
        {
            // Caps the chip's width; the label wraps inside the padding.
            MaximumSize = new Size(value, 0);
            // The label's width excludes the chip's 24 px horizontal padding, so MaxWidth 300 lets
            // text wrap at 276. A height of 0 leaves height unlimited.
            _label.MaximumSize = new Size(Math.Max(0, value - Padding.Horizontal), 0);
        }
    }

    /// <summary>
    /// Each state sets fill, border and text colour: pending is soft accent with muted text,
    /// success is green and failure is red.
    /// </summary>
    public void SetPending(string text) => Apply(text, Theme.AccentSoft, Theme.Border, Theme.TextMuted);
    public void SetSuccess(string text) => Apply(text, Theme.SuccessSoft, Theme.Success, Theme.Success);
    public void SetFailure(string text) => Apply(text, Theme.DangerSoft, Theme.Danger, Theme.Danger);

    private void Apply(string text, Color fill, Color border, Color textColor)
    {
        _label.Text = text;
        _label.ForeColor = textColor;
        _fill = fill;
        _border = border;
        // Any status update also shows the chip, so a hidden chip reappears.
        Visible = true;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        // The radius is capped at 16 so a tall, wrapped chip keeps modest corners: height 30 gives
        // 15, height 60 gives 16.
        using var path = Theme.RoundedPath(rect, Math.Min(Height / 2, 16));
        using (var fill = new SolidBrush(_fill)) g.FillPath(fill, path);
        using (var pen = new Pen(_border)) g.DrawPath(pen, path);
    }
}

/// <summary>
/// An owner-drawn on/off switch: an accent track with a white knob on the right when on, a grey
/// track with the knob on the left when off. A click flips it.
/// </summary>
public sealed class ToggleSwitch : Control
{
    private bool _checked;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Size = new Size(40, 22);
        Cursor = Cursors.Hand;
    }

    public event EventHandler? CheckedChanged;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Checked
    {
        get => _checked;
        set
        {
            // Assigning the current value returns early, so CheckedChanged fires only on a real
            // change, whether from a click or from code.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        // The value flips before base.OnClick, so Click handlers already see the new state.
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Corners outside the track show the parent's colour.
        g.Clear(Parent?.BackColor ?? Theme.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = Theme.RoundedPath(rect, Height / 2))
        using (var track = new SolidBrush(_checked ? Theme.AccentSolid : Color.FromArgb(209, 213, 219)))
            g.FillPath(track, path);
        // The knob sits 3 px inside the track, at its right end when on.
        int knob = Height - 6;
        // With the default 40×22 size the knob is 16 px. It sits at x=3 when off and at
        // x=40−16−4=20 when on, ending at 36, 3 px short of the track's right edge at 39.
        int x = _checked ? Width - knob - 4 : 3;
        using var white = new SolidBrush(Color.White);
        g.FillEllipse(white, x, 3, knob, knob);
    }
}
