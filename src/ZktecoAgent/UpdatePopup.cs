using ZktecoAgent.UI;

namespace ZktecoAgent;

/// <summary>
/// The "a new version is available" popup. It counts down from
/// <see cref="CountdownSeconds"/> and installs automatically when the count
/// reaches zero, so a clinic's update never stalls on someone replying to a
/// prompt. The buttons still give an operator the "install right now" and
/// "later" choices that the countdown alone cannot express.
/// </summary>
public sealed class UpdatePopup : Form
{
    public const int CountdownSeconds = 60;

    private readonly Label _countdown;
    private readonly PillButton _updateNow;
    private readonly PillButton _later;
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
    /// <summary>
    /// Seconds still to go; the 1000 ms timer takes one off per tick, so the default install fires
    /// after 60 ticks.
    /// </summary>
    private int _left = CountdownSeconds;
    /// <summary>
    /// Set by the first Decide call; any later button click, tick or close is ignored, so Decided
    /// is raised only once.
    /// </summary>
    private bool _decided;

    /// <summary>Fires once, true = install now, false = postpone.</summary>
    public event Action<bool>? Decided;

    public UpdatePopup(Version installed, LatestRelease latest)
    {
        Text = "ralbeVik Agent update";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Theme.ApplyBase(this);
        BackColor = Theme.Card;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Only the width matters here; OnLoad replaces the height with the height of the laid-out
        // content.
        ClientSize = new Size(440, 10);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true,
            ColumnCount = 1, Padding = new Padding(20, 18, 20, 16),
            BackColor = Theme.Card,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        layout.Controls.Add(new Label
        {
            Text = "🔔  New version available", AutoSize = true,
            Font = Theme.Heading, ForeColor = Theme.TextPrimary,
            Margin = new Padding(0, 0, 0, 6),
        });
        layout.Controls.Add(new Label
        {
            Text = $"ralbeVik Agent {latest.Version} is ready to install (this PC has {installed}).",
            AutoSize = true, MaximumSize = new Size(400, 0),
            ForeColor = Theme.TextPrimary, Margin = new Padding(0, 0, 0, 8),
        });

        if (latest.Notes != null)
        {
            layout.Controls.Add(new Label
            {
                Text = "What's new", AutoSize = true, Font = Theme.SmallBold,
                ForeColor = Theme.TextMuted, Margin = new Padding(0, 0, 0, 2),
            });
            layout.Controls.Add(new Label
            {
                Text = latest.Notes.Length > 600 ? latest.Notes[..600] + "…" : latest.Notes,
                AutoSize = true, MaximumSize = new Size(400, 0),
                Font = Theme.Small, ForeColor = Theme.TextPrimary,
                BackColor = Theme.Bg,
                Padding = new Padding(8, 6, 8, 6),
                Margin = new Padding(0, 0, 0, 10),
            });
        }

        layout.Controls.Add(new Label
        {
            // Restarting means a short gap in taking logs; say so in the dialog
            // that causes it.
            Text = "The agent closes for about a minute while it updates, then starts again by itself. " +
                   "Logs on the device are not lost — they are sent once it is back.",
            AutoSize = true, MaximumSize = new Size(400, 0),
            Font = Theme.Small, ForeColor = Theme.TextMuted,
            Margin = new Padding(0, 0, 0, 10),
        });

        _countdown = new Label
        {
            AutoSize = true, Font = Theme.BodyBold,
            ForeColor = Color.FromArgb(146, 64, 14),
            BackColor = Theme.WarningSoft,
            Padding = new Padding(10, 6, 10, 6),
            Margin = new Padding(0, 0, 0, 12),
        };
        layout.Controls.Add(_countdown);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill, Margin = new Padding(0), WrapContents = false,
        };
        _updateNow = new PillButton
        {
            Text = "Update Now", Kind = PillKind.Primary, Width = 130,
            Margin = new Padding(8, 0, 0, 0),
        };
        _later = new PillButton
        {
            Text = "Later (1 hour)", Kind = PillKind.Secondary, Width = 130,
            Margin = new Padding(0),
        };
        _updateNow.Click += (_, _) => Decide(true);
        _later.Click += (_, _) => Decide(false);
        buttons.Controls.Add(_updateNow);
        buttons.Controls.Add(_later);
        layout.Controls.Add(buttons);

        Controls.Add(layout);
        // Enter presses Update Now.
        AcceptButton = _updateNow;

        // Fill the label before the first paint. The timer only starts in OnLoad, so the count
        // cannot run down before the popup is on screen.
        ShowCountdown();
        _tick.Tick += (_, _) =>
        {
            _left--;
            ShowCountdown();
            if (_left <= 0) Decide(true);   // countdown done -> install automatically
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Size to content, then bottom-right - the corner a desktop notification
        // would occupy, minus a margin so it does not sit hard against the edge.
        ClientSize = new Size(ClientSize.Width, Controls[0].Height);
        // Falls back to a 1280x720 area when no primary screen is reported.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        // Width and Height include the window frame, so the whole window ends 12 px from the
        // working area's edges, which leave out the taskbar.
        Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
        _tick.Start();
    }

    // Closing by any means other than a button counts as "later" - never a
    // surprise update from something the operator did not intend as a choice.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // close: false because the form is already closing; calling Close again from here would
        // re-enter the close.
        if (!_decided) Decide(install: false, close: false);
        base.OnFormClosing(e);
    }

    private void ShowCountdown()
    {
        _countdown.Text = $"⏳  Updating automatically in {_left} second{(_left == 1 ? "" : "s")}";
    }

    private void Decide(bool install, bool close = true)   // close=false when already closing
    {
        if (_decided) return;
        // Set before Decided is raised, so a handler that closes the form reaches OnFormClosing
        // with the choice already made, and no second event fires.
        _decided = true;
        _tick.Stop();
        Decided?.Invoke(install);
        if (close) Close();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not in a components container, so the form disposes it itself.
        if (disposing) _tick.Dispose();
        base.Dispose(disposing);
    }
}
