using StandaloneBridge.ComBridge;
using StandaloneBridge.Models;
using ZktecoAgent.UI;

namespace ZktecoAgent;

/// <summary>
/// Modal dialog to add or edit a <see cref="DeviceConfig"/> (plus test connection).
/// </summary>
public sealed class DeviceEditForm : Form
{
    // Column widths of the Connection and Device info cards and the gap between them.
    private const int ConnectionWidth = 440;
    private const int InfoWidth = 260;
    private const int CardGap = 16;

    /// <summary>
    /// Below this working-area width the two cards stack into one column
    /// instead of sitting side by side.
    /// </summary>
    private const int SideBySideMinWidth = ConnectionWidth + CardGap + InfoWidth + 100; // 816

    private readonly TextBox _name = new();
    private readonly TextBox _ip = new();
    private readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Value = 4370 };
    private readonly TextBox _password = new() { UseSystemPasswordChar = true };
    private readonly ToggleSwitch _enabled = new() { Checked = true, AccessibleName = "Enabled" };
    private readonly ToggleSwitch _clearAfterSync = new() { AccessibleName = "Clear device log buffer after a successful sync" };
    private readonly PillButton _testButton = new() { Text = "▶  Test Connection", Kind = PillKind.Secondary, Width = 180 };
    private readonly StatusChip _testResult = new() { Visible = false };
    /// <summary>
    /// UseMnemonic off so an ampersand in a serial or value shows literally instead of becoming an
    /// access-key underline.
    /// </summary>
    private readonly Label _infoSerial = new() { Text = "—", AutoSize = true, Font = Theme.BodyBold, ForeColor = Theme.TextPrimary, UseMnemonic = false };
    private readonly Label _infoCapacity = new() { Text = "—", AutoSize = true, Font = Theme.BodyBold, ForeColor = Theme.TextPrimary, UseMnemonic = false };
    private readonly PillButton _copySerialBtn = new() { Text = "📋", Kind = PillKind.Ghost, Width = 28, Height = 26, Padding = Padding.Empty };
    private readonly ToolTip _toolTip = new();
    private readonly PillButton _clearAdminBtn = new() { Text = "Clear Admin", Kind = PillKind.Danger, Enabled = false };
    private readonly PillButton _setTimeBtn = new() { Text = "Set Date & Time", Kind = PillKind.Secondary, Enabled = false };
    private readonly PillButton _downloadUsersBtn = new() { Text = "Download Users Data", Kind = PillKind.Secondary, Enabled = false };
    private readonly Label _actionResult = new() { AutoSize = true, Font = Theme.Small, ForeColor = Theme.TextMuted, UseMnemonic = false };

    private readonly Panel _scroll;
    private readonly Panel _footer;
    private readonly TableLayoutPanel _content;
    private readonly CardPanel[] _cards;
    private bool _fitted;
    /// <summary>
    /// Decided once from the screen under the cursor; moving the dialog to another screen does not
    /// change the layout.
    /// </summary>
    private readonly bool _stacked;
    private readonly bool _isNew;
    public DeviceConfig Device { get; }

    private readonly StaDispatcher _sta = new();
    /// <summary>
    /// Null until the first connection test.
    /// </summary>
    private DeviceSession? _session;

    public DeviceEditForm( DeviceConfig device, bool isNew )
    {
        Device = device;
        _isNew = isNew;
        Text = isNew ? "Add Device" : "Edit Device";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.Manual;
        Theme.ApplyBase( this );
        BackColor = Theme.Bg;
        Padding = new Padding( 0 );

        _name.Text = device.Name;
        _ip.Text = device.Ip;
        // NumericUpDown throws when Value is set outside Minimum..Maximum, so a stored port of 0
        // or above 65535 falls back to the default instead.
        _port.Value = device.Port is >= 1 and <= 65535 ? device.Port : 4370;
        _password.Text = device.CommPassword;
        _enabled.Checked = device.Enabled;
        _clearAfterSync.Checked = device.ClearLogsAfterSync;
        if ( !isNew && !string.IsNullOrWhiteSpace( device.SerialNumber ) )
            _infoSerial.Text = device.SerialNumber;

        // ── Layout ──────────────────────────────────────────────────────
        //
        //   Add Device
        //   ┌─ Connection ─────────────┐  ┌─ Device info ──────────┐
        //   ├─ Options ─────────────────────────────────────────────┤
        //                   [ OK ] [ Cancel ]
        //
        // The Connection and Device info cards size to their content; when they
        // sit side by side, EqualizeCards gives both the height of the taller one.
        _stacked = Screen.FromPoint( Cursor.Position ).WorkingArea.Width < SideBySideMinWidth;
        CardPanel connection = BuildConnectionCard( ConnectionWidth );
        CardPanel info = BuildInfoCard( InfoWidth );
        // Gap between the two cards, on whichever side they meet.
        info.Margin = _stacked ? new Padding( 0, CardGap, 0, 0 ) : new Padding( CardGap, 0, 0, 0 );
        _cards = [ connection, info ];

        TableLayoutPanel grid = new()
        {
            ColumnCount = _stacked ? 1 : 2,
            RowCount = _stacked ? 2 : 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding( 0, 0, 0, CardGap ),
        };
        grid.ColumnStyles.Add( new ColumnStyle( SizeType.AutoSize ) );
        if ( !_stacked )
            grid.ColumnStyles.Add( new ColumnStyle( SizeType.AutoSize ) );
        grid.Controls.Add( connection, 0, 0 );
        grid.Controls.Add( info, _stacked ? 0 : 1, _stacked ? 1 : 0 );

        // The Options card spans the card grid, so it is the same width.
        int gridWidth = _stacked ? Math.Max( ConnectionWidth, InfoWidth ) : ConnectionWidth + CardGap + InfoWidth;
        // The body: header, cards, Options, one per row.
        _content = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding( 24, 20, 24, 20 ),
        };
        for ( int i = 0; i < 3; i++ )
            _content.RowStyles.Add( new RowStyle( SizeType.AutoSize ) );
        _content.Controls.Add( BuildHeader( isNew ), 0, 0 );
        _content.Controls.Add( grid, 0, 1 );
        // With the default widths the Options card is 440 + 16 + 260 = 716 side by side, or 440
        // when stacked.
        _content.Controls.Add( BuildOptionsCard( gridWidth ), 0, 2 );

        // Keep the two cards the same height however their content grows.
        _content.SizeChanged += ( _, _ ) =>
        {
            // Layout during construction and before OnLoad also raises SizeChanged; until
            // FitToWorkingArea has run, the handler must not resize the form.
            if ( !_fitted )
                return;
            // Stacked cards sit in separate rows, so each keeps its own content height.
            if ( !_stacked )
                EqualizeCards();
            GrowToFit();
        };

        _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        _scroll.Controls.Add( _content );

        // ── Footer: clearly attached to the form, above a top divider ───
        PillButton ok = new() { Text = "OK", Kind = PillKind.Primary, Width = 100, Margin = Padding.Empty, DialogResult = DialogResult.OK };
        PillButton cancel = new() { Text = "Cancel", Kind = PillKind.Secondary, Width = 100, Margin = new Padding( 0, 0, 10, 0 ), DialogResult = DialogResult.Cancel };
        // This runs before the dialog closes with OK's result, so it can validate and keep the
        // dialog open.
        ok.Click += OkButton_Click;
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding( 24, 14, 24, 0 ),
        };
        // Right-to-left flow puts OK, added first, at the right edge; Cancel's 10 px right margin
        // is the gap between them.
        buttons.Controls.Add( ok );
        buttons.Controls.Add( cancel );

        _footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.Card };
        _footer.Paint += ( _, e ) =>
        {
            using Pen pen = new( Theme.Border );
            e.Graphics.DrawLine( pen, 0, 0, _footer.Width, 0 );
        };
        _footer.Controls.Add( buttons );

        Controls.Add( _scroll );   // Dock.Fill — the form is sized by FitToWorkingArea in OnLoad
        // Docked controls are laid out in reverse order of adding, so the footer, added after the
        // Fill panel, takes the bottom strip first and the scroll panel fills only what is left.
        // Adding them the other way round would let the scroll panel run under the footer.
        Controls.Add( _footer );
        AcceptButton = ok;
        CancelButton = cancel;

        _testButton.Click += TestButton_Click;

        _toolTip.SetToolTip( _copySerialBtn, "Copy serial number" );
        _copySerialBtn.Click += CopySerialBtn_Click;

        _clearAdminBtn.Click += ClearAdminBtn_Click;
        _setTimeBtn.Click += SetTimeBtn_Click;
        _downloadUsersBtn.Click += DownloadUsersBtn_Click;

        FormClosed += ( _, _ ) =>
        {
            _session?.DisconnectAsync();
            _sta.Dispose();
            _toolTip.Dispose();
        };
    }

    // ── Sizing ───────────────────────────────────────────────────────────
    // Side by side, the Connection and Device info cards are given the same
    // height; the dialog is then sized to its content within the screen.

    protected override void OnLoad( EventArgs e )
    {
        // Equalizing first makes the content's preferred size include the shared card height that
        // the form is sized to.
        if ( !_stacked )
            EqualizeCards();
        FitToWorkingArea( (Owner is not null
            ? Screen.FromControl( Owner )
            : Screen.FromPoint( Cursor.Position )).WorkingArea );
        // Only from here on does content growth, such as a longer test result or serial, resize
        // the dialog.
        _fitted = true;
        base.OnLoad( e );
        // When editing a device with an IP, the test starts by itself; the task is not awaited,
        // and its own catch shows any failure in the result chip.
        if ( !_isNew && !string.IsNullOrWhiteSpace( _ip.Text ) )
            _ = TestConnectionAsync();
    }

    /// <summary>
    /// Gives every card in the grid the same height, so the grid is as tall as
    /// the tallest of them and each card fills its row to the bottom.
    /// </summary>
    private void EqualizeCards()
    {
        // PreferredSize is measured at the card's own width (the MinimumSize
        // floor), so the tallest card's content sets the shared height.
        int height = _cards.Max( c => c.PreferredSize.Height );
        // Assigning only on a change avoids setting the floor again when it is already right,
        // since each assignment can relayout the content and raise its SizeChanged.
        foreach ( CardPanel c in _cards )
            if ( c.MinimumSize.Height != height )
                c.MinimumSize = new Size( c.MinimumSize.Width, height );
    }

    /// <summary>
    /// Grows the dialog to fit its (now growable) content, capped at the screen.
    /// </summary>
    private void GrowToFit()
    {
        Rectangle area = Screen.FromControl( this ).WorkingArea;
        int wanted = _content.Height + _footer.Height;
        // Client height that fits the working area once the caption and borders are taken off.
        // With an area 1040 tall and 39 of frame, fit is 1001; content 900 plus the 60 footer
        // gives 960.
        int fit = area.Height - (Height - ClientSize.Height);
        int height = Math.Min( wanted, fit );
        // The dialog only ever grows here; when content shrinks, the form keeps its current
        // height.
        if ( height <= ClientSize.Height )
            return;
        ClientSize = new Size( ClientSize.Width, height );
        // Growing downward can push the bottom edge off screen, so the form moves up, but never
        // above the area's top.
        if ( Bottom > area.Bottom )
            Top = Math.Max( area.Top, area.Bottom - Height );
    }

    /// <summary>
    /// Sizes the dialog to the content's preferred size, capped at the working
    /// area, and centres it on its owner (or the area), kept on screen.
    /// </summary>
    private void FitToWorkingArea( Rectangle area )
    {
        Size pref = _content.PreferredSize;
        int width = pref.Width;
        int height = pref.Height + _footer.Height;
        // Non-client width (borders) is taken off so the whole window, not only its client area,
        // fits the screen.
        int maxWidth = area.Width - (Width - ClientSize.Width);
        int maxHeight = area.Height - (Height - ClientSize.Height);
        // The vertical scrollbar takes its width out of the client area; adding it here keeps the
        // content's full width visible beside it.
        if ( height > maxHeight )
            width += SystemInformation.VerticalScrollBarWidth; // a scrollbar will appear

        ClientSize = new Size( Math.Min( width, maxWidth ), Math.Min( height, maxHeight ) );

        // Centred on the owner when there is one, otherwise on the working area itself.
        Rectangle parent = Owner?.Bounds ?? area;
        int left = parent.Left + (parent.Width - Width) / 2;
        int top = parent.Top + (parent.Height - Height) / 2;
        // Math.Clamp throws when its minimum exceeds its maximum, so each upper bound is raised to
        // at least the lower one. When the dialog is wider than the area it sits at the left edge:
        // area 0..800 with Width 900 gives Clamp(left, 0, Max(0, -100)) = 0.
        Location = new Point(
            Math.Clamp( left, area.Left, Math.Max( area.Left, area.Right - Width ) ),
            Math.Clamp( top, area.Top, Math.Max( area.Top, area.Bottom - Height ) ) );
    }

    // ── Layout helpers ───────────────────────────────────────────────────

    private static FlowLayoutPanel VStack()
        => new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };

    private static CardPanel NewCard( int width ) => new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        // Minimum width only; EqualizeCards sets the height floor.
        MinimumSize = new Size( width, 0 ),
        Padding = new Padding( 20, 18, 23, 21 ),
        Margin = Padding.Empty,
    };

    /// <summary>
    /// Content width inside the padding: 440 - (20 + 23) = 397 for Connection, 260 - 43 = 217 for
    /// Device info.
    /// </summary>
    private static int InnerWidth( CardPanel card ) => card.MinimumSize.Width - card.Padding.Horizontal;

    /// <summary>Adds content docked to the top of the card.</summary>
    private static void AddContent( CardPanel card, Control content )
    {
        content.Dock = DockStyle.Top;
        card.Controls.Add( content );
    }

    private static Label SectionTitle( string text ) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Theme.SubHeading,
        ForeColor = Theme.TextPrimary,
        Margin = new Padding( 0, 0, 0, 14 ),
        UseMnemonic = false,
    };

    /// <summary>The "Add Device" title with its device icon.</summary>
    private Control BuildHeader( bool isNew )
    {
        RoundedInfoBox icon = new()
        {
            Size = new Size( 44, 44 ),
            Padding = new Padding( 4 ),
            Margin = new Padding( 0, 0, 12, 0 ),
        };
        icon.Controls.Add( new Label
        {
            Text = isNew ? "➕" : "🖥️",
            Font = Theme.Heading,
            ForeColor = Theme.AccentSolid,
            BackColor = Theme.AccentSoft,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            UseMnemonic = false,
        } );

        Label title = new()
        {
            Text = isNew ? "Add Device" : "Edit Device",
            Font = Theme.Heading,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = Padding.Empty,
        };

        TableLayoutPanel header = new()
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding( 0, 0, 0, CardGap )
        };
        header.ColumnStyles.Add( new ColumnStyle( SizeType.AutoSize ) );
        header.ColumnStyles.Add( new ColumnStyle( SizeType.AutoSize ) );
        header.Controls.Add( icon, 0, 0 );
        header.Controls.Add( title, 1, 0 );
        return header;
    }

    private CardPanel BuildConnectionCard( int width )
    {
        CardPanel card = NewCard( width );
        int inner = InnerWidth( card );

        FlowLayoutPanel stack = VStack();
        stack.Controls.Add( SectionTitle( "Connection" ) );
        stack.Controls.Add( Field( "Device name", new RoundedHost( _name, 34 ) { Width = inner },
            new Padding( 0, 0, 0, 14 ) ) );
        stack.Controls.Add( Field( "Device IP address", new RoundedHost( _ip, 34 ) { Width = inner },
            new Padding( 0, 0, 0, 14 ) ) );

        FlowLayoutPanel portRow = new()
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding( 0, 0, 0, 18 ),
        };
        const int portWidth = 120;
        portRow.Controls.Add( Field( "Port", new RoundedHost( _port, 34 ) { Width = portWidth },
            new Padding( 0, 0, 12, 0 ) ) );
        // The password box fills the rest of the row: 397 - 120 - 12 = 265 px.
        portRow.Controls.Add( Field( "Comm password", new RoundedHost( _password, 34 ) { Width = inner - portWidth - 12 },
            Padding.Empty ) );
        stack.Controls.Add( portRow );

        _testButton.Margin = new Padding( 0, 0, 0, 10 );
        stack.Controls.Add( _testButton );
        _testResult.MaxWidth = inner;
        // Reserve at least 30px for the result chip, which grows as its text changes.
        Panel testResultHolder = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size( inner, 30 ),
            Margin = Padding.Empty,
        };
        testResultHolder.Controls.Add( _testResult );
        stack.Controls.Add( testResultHolder );

        AddContent( card, stack );
        return card;
    }

    private CardPanel BuildInfoCard( int width )
    {
        CardPanel card = NewCard( width );
        int inner = InnerWidth( card );

        FlowLayoutPanel stack = VStack();
        stack.Controls.Add( SectionTitle( "Device info" ) );
        stack.Controls.Add( SerialInfoItem( "Serial no.", _infoSerial, _copySerialBtn, inner ) );
        stack.Controls.Add( InfoItem( "Device capacity", _infoCapacity, inner ) );
        // Rule in the gap between the info items and the action buttons.
        stack.Controls.Add( new Panel
        {
            Width = inner,
            Height = 1,
            BackColor = Theme.Border,
            Margin = new Padding( 0, 2, 0, 14 ),
        } );

        foreach ( PillButton b in new[] { _clearAdminBtn, _setTimeBtn, _downloadUsersBtn } )
        {
            b.Width = inner;
            b.Margin = new Padding( 0, 0, 0, 8 );
            stack.Controls.Add( b );
        }
        // A zero maximum height with a fixed width lets the AutoSize label wrap at the card's
        // inner width and grow downward.
        _actionResult.MaximumSize = new Size( inner, 0 );
        _actionResult.Margin = new Padding( 0, 4, 0, 0 );
        stack.Controls.Add( _actionResult );

        AddContent( card, stack );
        return card;
    }

    private CardPanel BuildOptionsCard( int width )
    {
        CardPanel card = NewCard( width );
        card.Padding = new Padding( 20, 14, 23, 17 );
        FlowLayoutPanel row = new()
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
        };
        row.Controls.Add( ToggleItem( _enabled, "Enabled", new Padding( 0, 0, 36, 0 ) ) );
        row.Controls.Add( ToggleItem( _clearAfterSync, "Clear device log buffer after a successful sync", Padding.Empty ) );

        AddContent( card, row );
        return card;
    }

    /// <summary>Small caption above an input, as in the design.</summary>
    private static Control Field( string caption, Control host, Padding margin )
    {
        Control block = VStack();
        block.Margin = margin;
        block.Controls.Add( new Label
        {
            Text = caption,
            Font = Theme.SmallBold,
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            Margin = new Padding( 0, 0, 0, 5 ),
            UseMnemonic = false,
        } );
        host.Margin = Padding.Empty; // the host's own margin would stack with the card padding
        block.Controls.Add( host );
        return block;
    }

    /// <summary>Label / value pair in the device info card.</summary>
    private static Control InfoItem( string caption, Label value, int width )
    {
        value.MaximumSize = new Size( width, 0 );   // so a long value wraps
        value.Margin = Padding.Empty;               // spacing comes from the stack below
        Control block = VStack();
        block.Margin = new Padding( 0, 0, 0, 12 );
        block.Controls.Add( new Label
        {
            Text = caption,
            Font = Theme.SmallBold,
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            Margin = new Padding( 0, 0, 0, 2 ),
            UseMnemonic = false,
        } );
        block.Controls.Add( value );
        return block;
    }

    /// <summary>
    /// Label / value pair whose value is followed by a small copy button on
    /// the same row.
    /// </summary>
    private static Control SerialInfoItem( string caption, Label value, Control copyButton, int width )
    {
        // The serial gets the inner width less the copy button and its gap: 217 - 28 - 6 = 183 px
        // in the info card.
        value.MaximumSize = new Size( width - copyButton.Width - 6, 0 );   // so a long serial number wraps
        value.Margin = Padding.Empty;
        copyButton.Margin = new Padding( 6, 0, 0, 0 );

        FlowLayoutPanel row = new()
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
        };
        row.Controls.Add( value );
        row.Controls.Add( copyButton );

        Control block = VStack();
        block.Margin = new Padding( 0, 0, 0, 12 );
        block.Controls.Add( new Label
        {
            Text = caption,
            Font = Theme.SmallBold,
            ForeColor = Theme.TextMuted,
            AutoSize = true,
            Margin = new Padding( 0, 0, 0, 2 ),
            UseMnemonic = false,
        } );
        block.Controls.Add( row );
        return block;
    }

    private static Control ToggleItem( ToggleSwitch toggle, string text, Padding margin )
    {
        Label label = new()
        {
            Text = text,
            Font = Theme.Body,
            ForeColor = Theme.TextPrimary,
            AutoSize = true,
            Cursor = Cursors.Hand,
            Margin = new Padding( 10, 3, 0, 0 ),
            UseMnemonic = false,
        };
        // Clicking the caption flips the switch, so the whole row acts as one target.
        label.Click += ( _, _ ) => toggle.Checked = !toggle.Checked;
        toggle.Margin = Padding.Empty;

        FlowLayoutPanel row = new()
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = margin,
        };
        row.Controls.Add( toggle );
        row.Controls.Add( label );
        return row;
    }

    private void OkButton_Click( object? sender, EventArgs e )
    {
        if ( string.IsNullOrWhiteSpace( _name.Text ) || string.IsNullOrWhiteSpace( _ip.Text ) )
        {
            MessageBox.Show( this, "Device name and IP address are required.", "eHajiri Agent",
                MessageBoxButtons.OK, MessageBoxIcon.Warning );
            // The OK button's own DialogResult would close the dialog after this handler;
            // resetting it to None keeps the dialog open so the user can fill in the missing
            // fields.
            DialogResult = DialogResult.None;
            return;
        }

        // Device is written only here, so Cancel leaves it untouched. Name and IP are trimmed; the
        // password is kept exactly as typed.
        Device.Name = _name.Text.Trim();
        Device.Ip = _ip.Text.Trim();
        Device.Port = (int)_port.Value;
        Device.CommPassword = _password.Text;
        Device.Enabled = _enabled.Checked;
        Device.ClearLogsAfterSync = _clearAfterSync.Checked;
    }
    /// <summary>
    /// "Test Connection" button. Connects to the device at the IP/port in the
    /// form and, on success, reads its info — reusing the shared per-device
    /// session (<see cref="_session"/>) instead of opening a duplicate one.
    /// </summary>
    private async void TestButton_Click( object? sender, EventArgs e )
    {
        if (string.IsNullOrWhiteSpace(_ip.Text))
        {
            MessageBox.Show(this, "Enter the device IP address first.", "eHajiri Agent",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await TestConnectionAsync();
    }

    /// <summary>
    /// Connects (or reconnects) to the device and refreshes its info. Shared by
    /// the manual "Test Connection" button and the automatic run when editing an
    /// existing device.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        _testButton.Enabled = false;
        _testResult.Visible = true;
        _testResult.SetPending("Connecting…");
        // The action buttons stay disabled unless this test connects; a failed retest leaves them
        // off even if an earlier one succeeded.
        _clearAdminBtn.Enabled = false;
        _setTimeBtn.Enabled = false;
        _downloadUsersBtn.Enabled = false;

        try
        {
            // One session per dialog: later tests reconnect through the same one, and the action
            // buttons use it too.
            _session ??= new DeviceSession(_sta);
            // The test uses the values currently in the form, not the saved Device, so unsaved
            // edits can be tried before OK.
            ZkResult<bool> connected = await _session.ConnectAsync(new ConnectRequest { ip = _ip.Text.Trim(), port = (int)_port.Value, password = _password.Text });

            if (!connected.ok)
            {
                // The SDK code is appended only when it is present and non-zero; errorCode 5 gives
                // "Failed: <error> (SDK error 5)".
                string code = connected.errorCode is { } k and not 0 ? $" (SDK error {k})" : "";
                _testResult.SetFailure("Failed: " + connected.error + code);
                return;
            }

            ZkResult<DeviceInfo> info = await _session.GetInfoAsync();
            // "unavailable" and "—" are the placeholders CopySerialBtn_Click refuses to copy;
            // changing one text means changing both.
            _infoSerial.Text = info.ok ? info.data!.serialNumber : "unavailable";

            ZkResult<string> cap = await _session.GetCapacityAsync();
            _infoCapacity.Text = cap.ok ? cap.data ?? "—" : "unavailable";

            _testResult.SetSuccess(info.ok
                ? "Connected — firmware " + info.data!.firmwareVersion
                : "Connected (device info unavailable)");

            // Enable device action buttons now that the device is connected
            _clearAdminBtn.Enabled = true;
            _setTimeBtn.Enabled = true;
            _downloadUsersBtn.Enabled = true;
        }
        catch (Exception ex)
        {
            _testResult.SetFailure("Failed: " + ex.Message);
        }
        finally
        {
            // Runs on every path, including the early return on a failed connect and a thrown
            // exception.
            _testButton.Enabled = true;
        }
    }

    /// <summary>
    /// "Copy" button next to the serial number. Does nothing while the serial
    /// is not yet known (incl. "—" / "unavailable" placeholders).
    /// </summary>
    private void CopySerialBtn_Click(object? sender, EventArgs e)
    {
        string serial = _infoSerial.Text;
        // These strings must match the placeholders set in the field initializer and in
        // TestConnectionAsync.
        if (string.IsNullOrWhiteSpace(serial) || serial == "—" || serial == "unavailable")
            return;

        try { Clipboard.SetText(serial); }
        catch { /* clipboard busy — ignore */ }
    }

    /// <summary>
    /// "Clear Admin" button — asks for confirmation, then clears administrator
    /// privileges on the device.
    /// </summary>
    private async void ClearAdminBtn_Click(object? sender, EventArgs e)
    {
        DialogResult confirm = MessageBox.Show(this,
            "Clear administrator privileges on this device? Admin users remain but lose admin rights.",
            "eHajiri Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
            return;

        // The action buttons are enabled only after a successful connect, which has created the
        // session; RunDeviceActionAsync also returns when it is null.
        await RunDeviceActionAsync("Clear Admin", () => _session!.ClearAdminAsync());
    }

    /// <summary>
    /// "Set Date & Time" button — sets the device clock.
    /// </summary>
    private async void SetTimeBtn_Click(object? sender, EventArgs e)
        => await RunDeviceActionAsync("Set Date & Time", () => _session!.SetTimeAsync(new TimeRequest { time = null }));

    private async Task RunDeviceActionAsync(string label, Func<Task<ZkResult<bool>>> action)
    {
        if (_session is null)
            return;

        _actionResult.ForeColor = Theme.TextMuted;
        _actionResult.Text = label + "…";
        try
        {
            ZkResult<bool> result = await action();
            _actionResult.ForeColor = result.ok ? Theme.Success : Theme.Danger;
            _actionResult.Text = result.ok ? label + ": OK" : label + " failed — " + result.error;
        }
        catch (Exception ex)
        {
            _actionResult.ForeColor = Theme.Danger;
            _actionResult.Text = label + " failed — " + ex.Message;
        }
    }

    /// <summary>"Download Users Data" button — saves the device's user list to a CSV file.</summary>
    private async void DownloadUsersBtn_Click(object? sender, EventArgs e)
    {
        if (_session is null)
            return;

        _actionResult.ForeColor = Theme.TextMuted;
        _actionResult.Text = "Download Users Data…";
        try
        {
            // The users are read before asking for a file name, so a failed read never opens the save
            // dialog.
            ZkResult<List<UserEntry>> result = await _session.GetUsersAsync();
            if (!result.ok)
            {
                _actionResult.ForeColor = Theme.Danger;
                _actionResult.Text = "Download Users Data failed — " + result.error;
                return;
            }

            using SaveFileDialog dialog = new()
            {
                FileName = _name.Text.Trim() + "_users.csv",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                _actionResult.ForeColor = Theme.TextMuted;
                _actionResult.Text = "Cancelled.";
                return;
            }

            var sb = new System.Text.StringBuilder();
            // Column order here must match the order of values written for each user below.
            sb.AppendLine("EnrollNumber,Name,Password,Privilege,Enabled,CardNumber");
            // Text fields go through CsvEscape: a,b becomes "a,b" and 5"x becomes "5""x"; a missing
            // card number is written as an empty field.
            foreach (UserEntry u in result.data!)
                sb.AppendLine(string.Join(",",
                    u.enrollNumber,
                    CsvEscape(u.name),
                    CsvEscape(u.password),
                    u.privilege,
                    u.enabled,
                    CsvEscape(u.cardNumber ?? "")));
            // This replaces any existing file of that name; SaveFileDialog asks before overwriting by
            // default.
            File.WriteAllText(dialog.FileName, sb.ToString());
            _actionResult.ForeColor = Theme.Success;
            _actionResult.Text = $"Saved {result.data.Count} user(s) to {dialog.FileName}";
        }
        catch (Exception ex)
        {
            // A locked or unwritable file, or a read that throws, is reported here instead of
            // escaping the async void handler.
            _actionResult.ForeColor = Theme.Danger;
            _actionResult.Text = "Download Users Data failed — " + ex.Message;
        }
    }

    /// <summary>Minimal CSV field escaping — quotes the field if it needs it.</summary>
    private static string CsvEscape( string field )
        => field.Contains(',') || field.Contains('"') || field.Contains('\n')
            ? "\"" + field.Replace( "\"", "\"\"" ) + "\""
            : field;
}
