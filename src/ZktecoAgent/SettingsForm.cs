/*
 * Builds and runs the agent's settings window over an AgentConfig and SyncEngine it is handed. The
 * constructor copies the stored values into the Connection and Options fields, builds six tab
 * pages, and subscribes to device status and download progress events, which it drops again when
 * the form closes. Device list changes, sign-in and sign-out write the configuration at once
 * through SaveConfig, while Save copies the field values back, saves, applies the start-up setting
 * and restarts the sync engine. Events from other threads reach the controls only through OnUi,
 * and each await rechecks IsDisposed before touching a control.
 */
using ZktecoAgent.UI;

namespace ZktecoAgent;

/// <summary>
/// The agent's settings window: devices, connection, portal sign-in, options, logs and about, one
/// tab each. Device actions and sign-in save at once; the fields of Connection and Options are
/// written by Save.
/// </summary>
public sealed class SettingsForm : Form
{
    // Every page is laid out at fixed positions inside the same 840 px wide area.
    private const int PageWidth = 840;
    /// <summary>
    /// Space between the window edge and the cards; with it the client width comes to 840 + 2 × 16
    /// + 8 = 880 px.
    /// </summary>
    private const int Gap = 16;

    /// <summary>
    /// Its device list is read and changed here only inside lock(SyncRoot); scalar settings are
    /// assigned directly.
    /// </summary>
    private readonly AgentConfig _config;
    private readonly SyncEngine _syncEngine;
    /// <summary>
    /// Used only by Test connection, with the values typed in the fields.
    /// </summary>
    private readonly DatabaseClient _db = new();
    /// <summary>
    /// Used only for portal sign-in.
    /// </summary>
    private readonly GatewayClient _gateway = new();
    /// <summary>
    /// Serves only the device rows' error labels; emptied at each rebuild and disposed when the
    /// form closes.
    /// </summary>
    private readonly ToolTip _toolTip = new();
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill, Padding = new Point( 14, 6 ) };
    /// <summary>
    /// Kept in a field so the tab change handler can recognise it and reload the log only when this
    /// page is shown.
    /// </summary>
    private readonly TabPage _logsPage = Page( "Logs" );

    // Devices
    private readonly FlowLayoutPanel _deviceList = new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
        Location = new Point( Gap, 60 ), Size = new Size( PageWidth, 404 ), Margin = Padding.Empty,
    };
    /// <summary>
    /// A field so SyncNowClick can disable it while a sync runs, which stops a second click from
    /// starting an overlapping run.
    /// </summary>
    private readonly PillButton _syncNowBtn = new() { Text = "⟳  Sync now", Kind = PillKind.Secondary };

    // Connection
    private readonly TextBox _gatewayUrl = new();
    private readonly TextBox _dbHost = new();
    /// <summary>
    /// 5432 is only the initial value; the constructor replaces it with the stored port.
    /// </summary>
    private readonly NumericUpDown _dbPort = new() { Minimum = 1, Maximum = 65535, Value = 5432 };
    private readonly TextBox _dbName = new();
    private readonly TextBox _dbUser = new();
    private readonly TextBox _dbPassword = new() { UseSystemPasswordChar = true };
    private readonly PillButton _testDbBtn = new() { Text = "▶  Test connection", Kind = PillKind.Secondary, Width = 170 };
    /// <summary>
    /// Hidden until a test reports; its MaxWidth is the card's inner width, PageWidth less the
    /// card's 20 + 23 side padding.
    /// </summary>
    private readonly StatusChip _dbResult = new() { Visible = false, MaxWidth = PageWidth - 43 };

    // Portal sign-in
    private readonly TextBox _loginUser = new();
    private readonly TextBox _loginPassword = new() { UseSystemPasswordChar = true };
    /// <summary>
    /// Holds the username and password fields and the Sign in button, so ShowSignInState can hide
    /// them as one block.
    /// </summary>
    private readonly FlowLayoutPanel _signInFields = VStack();
    /// <summary>
    /// UseMnemonic is off so an ampersand in a name shows as itself instead of underlining the next
    /// letter.
    /// </summary>
    private readonly Label _signedInAs = new() { AutoSize = true, Font = Theme.BodyBold, ForeColor = Theme.TextPrimary, UseMnemonic = false, Margin = new Padding( 0, 0, 0, 12 ) };
    private readonly PillButton _signOutBtn = new() { Text = "Sign out", Kind = PillKind.Secondary, Width = 110 };
    private readonly PillButton _signInBtn = new() { Text = "Sign in", Kind = PillKind.Primary, Width = 110, Margin = new Padding( 0, 0, 0, 10 ) };
    private readonly StatusChip _loginResult = new() { Visible = false, MaxWidth = PageWidth - 43 };

    // Options
    private readonly NumericUpDown _pollInterval = new() { Minimum = 15, Maximum = 86400 };
    private readonly ToggleSwitch _startWithWindows = new() { AccessibleName = "Start with Windows" };

    // Logs
    private readonly TextBox _log = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = Theme.Mono,
        BorderStyle = BorderStyle.None, BackColor = Theme.Card, Dock = DockStyle.Fill,
    };

    // About
    private readonly Label _latestVersion = new() { AutoSize = true, Font = Theme.Body, ForeColor = Theme.TextMuted, Text = "Latest version: checking…", Margin = new Padding( 0, 0, 0, 14 ) };
    private readonly PillButton _checkUpdatesBtn = new() { Text = "Check for updates", Kind = PillKind.Primary, Width = 170, Margin = new Padding( 0, 0, 0, 10 ) };
    /// <summary>
    /// Shown by the first download progress event, and hidden again once an update check ends.
    /// </summary>
    private readonly ProgressBar _progress = new() { Width = 300, Height = 8, Visible = false, Margin = new Padding( 0, 0, 0, 10 ) };
    private readonly StatusChip _updateResult = new() { Visible = false, MaxWidth = 360 };
    /// <summary>
    /// Stays hidden unless LoadAdvertisementAsync decodes at least one image.
    /// </summary>
    private readonly CardPanel _adCard = new() { Visible = false, Padding = new Padding( 20, 16, 23, 19 ) };
    private readonly Label _adTitle = new() { AutoSize = true, Font = Theme.SubHeading, ForeColor = Theme.TextPrimary, UseMnemonic = false, MaximumSize = new Size( 360, 0 ), Margin = new Padding( 0, 0, 0, 10 ) };
    private readonly PictureBox _adPicture = new() { Size = new Size( 360, 220 ), SizeMode = PictureBoxSizeMode.Zoom, Margin = Padding.Empty, BackColor = Theme.Card };
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so its handler may touch the picture box directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _adTimer = new();
    /// <summary>
    /// The form owns these images; they are disposed in the FormClosed handler after the picture
    /// box lets go of its image.
    /// </summary>
    private readonly List<Image> _adImages = new();
    /// <summary>
    /// Index of the slide shown; ShowAdImage keeps it within the list by taking it modulo the
    /// count.
    /// </summary>
    private int _adIndex;

    /// <summary>
    /// Reports only a successful Save; a failed save is shown by SaveConfig's message box instead.
    /// </summary>
    private readonly StatusChip _saveResult = new() { Visible = false };

    /// <summary>Raised by Exit agent; the tray program shuts down.</summary>
    public event Action? ExitRequested;

    /// <summary>
    /// Fills the fields from the config before building the pages, and subscribes to the outside
    /// events last; FormClosed undoes those subscriptions.
    /// </summary>
    public SettingsForm( AgentConfig config, SyncEngine syncEngine )
    {
        _config = config;
        _syncEngine = syncEngine;
        Text = "ralbeVik Agent — Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Theme.ApplyBase( this );
        // 880 × 640: the 840 px pages plus a gap on each side plus 8; BuildFooter places its
        // buttons from this width, so it must be set first.
        ClientSize = new Size( PageWidth + 2 * Gap + 8, 640 );

        _gatewayUrl.Text = config.GatewayUrl;
        _dbHost.Text = config.DbHost;
        // NumericUpDown throws for a value outside its range, so stored values are clamped into it.
        _dbPort.Value = Math.Clamp( config.DbPort, 1, 65535 );
        _dbName.Text = config.DbName;
        _dbUser.Text = config.DbUser;
        _dbPassword.Text = config.DbPassword;
        // Same clamp for the interval: a stored 5 shows as 15, and the next Save stores 15.
        _pollInterval.Value = Math.Clamp( config.PollIntervalSeconds, 15, 86400 );
        // The switch shows what Windows will really do, which may differ from the stored setting.
        _startWithWindows.Checked = StartupManager.IsEnabled();

        // The pages appear in the order added, so Devices is the tab shown when the window opens.
        _tabs.TabPages.Add( BuildDevicesPage() );
        _tabs.TabPages.Add( BuildConnectionPage() );
        _tabs.TabPages.Add( BuildSignInPage() );
        _tabs.TabPages.Add( BuildOptionsPage() );
        _tabs.TabPages.Add( BuildLogsPage() );
        _tabs.TabPages.Add( BuildAboutPage() );
        // The log is read only when its tab is selected or its buttons are used, never at
        // construction.
        _tabs.SelectedIndexChanged += ( _, _ ) =>
        {
            if ( _tabs.SelectedTab == _logsPage )
                LoadLogs();
        };

        // Fill is added first: docking runs in reverse order, so header and footer take their
        // strips before the tabs fill the rest.
        Controls.Add( _tabs );
        Controls.Add( BuildHeader() );
        Controls.Add( BuildFooter() );

        // First fill of the device rows and the sign-in block; their handlers redraw them later.
        RefreshDevices();
        ShowSignInState();

        // Both events are raised on other threads and only reach the controls through OnUi; the
        // FormClosed handler below removes them, so a closed form gets no more calls.
        _syncEngine.DeviceStatusChanged += OnDeviceStatusChanged;
        AgentUpdater.DownloadProgress += OnDownloadProgress;
        // Each tick asks for the next slide; ShowAdImage wraps it, so with three images the tick
        // after image 2 shows image 0.
        _adTimer.Tick += ( _, _ ) => ShowAdImage( _adIndex + 1 );
        FormClosed += ( _, _ ) =>
        {
            _syncEngine.DeviceStatusChanged -= OnDeviceStatusChanged;
            AgentUpdater.DownloadProgress -= OnDownloadProgress;
            _adTimer.Dispose();
            // The picture box is cleared before the images are disposed, so it never holds a
            // disposed image.
            _adPicture.Image = null;
            foreach ( Image img in _adImages )
                img.Dispose();
            _toolTip.Dispose();
        };
    }

    protected override void OnLoad( EventArgs e )
    {
        base.OnLoad( e );
        // Both reads go over the network; neither throws, and each fills its place when it ends.
        _ = LoadLatestVersionAsync();
        _ = LoadAdvertisementAsync();
    }

    // ── Layout helpers ───────────────────────────────────────────────────

    private static TabPage Page( string text ) => new( text ) { BackColor = Theme.Bg, UseVisualStyleBackColor = false };

    /// <summary>
    /// A top-down, non-wrapping stack that sizes itself to its children; cards and field blocks are
    /// built from it.
    /// </summary>
    private static FlowLayoutPanel VStack()
        => new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };

    /// <summary>
    /// Like VStack but left to right, with the given outer margin between the row and its
    /// neighbours.
    /// </summary>
    private static FlowLayoutPanel HRow( Padding margin, params Control[] controls )
    {
        FlowLayoutPanel row = new()
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = margin,
        };
        row.Controls.AddRange( controls );
        return row;
    }

    /// <summary>A card at a fixed place with a title and its rows stacked below.</summary>
    private static CardPanel Card( Rectangle bounds, string title, string? description, params Control[] rows )
    {
        // Padding of 20 left and 23 right leaves an inner width of bounds.Width − 43, the width
        // used for the description and by callers for their fields.
        CardPanel card = new() { Bounds = bounds, Padding = new Padding( 20, 16, 23, 19 ) };
        FlowLayoutPanel stack = VStack();
        // The title keeps 14 px below it when alone, or 4 px when a description follows and adds
        // its own 14.
        stack.Controls.Add( new Label { Text = title, AutoSize = true, Font = Theme.SubHeading, ForeColor = Theme.TextPrimary, Margin = new Padding( 0, 0, 0, description is null ? 14 : 4 ), UseMnemonic = false } );
        if ( description is not null )
            stack.Controls.Add( Muted( description, bounds.Width - 43, new Padding( 0, 0, 0, 14 ) ) );
        stack.Controls.AddRange( rows );
        // Docked to the top so the stack takes the card's width while its height still follows its
        // rows.
        stack.Dock = DockStyle.Top;
        card.Controls.Add( stack );
        return card;
    }

    /// <summary>
    /// A MaximumSize with zero height makes the auto-sized label wrap at maxWidth and grow downward
    /// instead of widening.
    /// </summary>
    private static Label Muted( string text, int maxWidth, Padding margin ) => new()
    {
        Text = text, AutoSize = true, Font = Theme.Small, ForeColor = Theme.TextMuted, MaximumSize = new Size( maxWidth, 0 ),
        Margin = margin, UseMnemonic = false,
    };

    /// <summary>Small caption above a rounded input, as in the device dialog.</summary>
    private static Control Field( string caption, Control input, int width, Padding margin )
    {
        FlowLayoutPanel block = VStack();
        block.Margin = margin;
        block.Controls.Add( new Label { Text = caption, Font = Theme.SmallBold, ForeColor = Theme.TextMuted, AutoSize = true, Margin = new Padding( 0, 0, 0, 5 ), UseMnemonic = false } );
        block.Controls.Add( new RoundedHost( input, 34 ) { Width = width, Margin = Padding.Empty } );
        return block;
    }

    /// <summary>
    /// The right margin of 8 spaces buttons placed side by side in a row.
    /// </summary>
    private static PillButton Btn( string text, PillKind kind, EventHandler onClick )
    {
        // Wide enough for the label in BodyBold plus the pill's side padding.
        PillButton b = new() { Text = text, Kind = kind, Width = TextRenderer.MeasureText( text, Theme.BodyBold ).Width + 32, Margin = new Padding( 0, 0, 8, 0 ) };
        b.Click += onClick;
        return b;
    }

    /// <summary>
    /// A fixed 68 px strip: the brand mark at the left, the heading and the app name with its
    /// current version beside it.
    /// </summary>
    private Control BuildHeader()
    {
        Panel header = new() { Dock = DockStyle.Top, Height = 68, BackColor = Theme.Bg };
        header.Controls.Add( new PictureBox { Image = Brand.Scaled( Brand.Mark, 40 ), SizeMode = PictureBoxSizeMode.AutoSize, Location = new Point( 24, 14 ) } );
        header.Controls.Add( new Label { Text = "Settings", Font = Theme.Heading, ForeColor = Theme.TextPrimary, AutoSize = true, Location = new Point( 76, 12 ) } );
        header.Controls.Add( new Label { Text = $"{Brand.AppName} {AgentUpdater.CurrentVersion}", Font = Theme.Small, ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point( 78, 42 ) } );
        return header;
    }

    /// <summary>
    /// A 60 px strip docked at the bottom; with the 880 px width, Save spans 756–856 and Close
    /// 646–746, leaving 24 px on the right as Exit leaves on the left.
    /// </summary>
    private Control BuildFooter()
    {
        Panel footer = new() { Dock = DockStyle.Bottom, Height = 60, BackColor = Theme.Card };
        // Draws a one-pixel line along the footer's top edge to part it from the tabs.
        footer.Paint += ( _, e ) =>
        {
            using Pen pen = new( Theme.Border );
            e.Graphics.DrawLine( pen, 0, 0, footer.Width, 0 );
        };
        PillButton exit = Btn( "Exit agent", PillKind.Danger, ExitClick );
        exit.Location = new Point( 24, 14 );
        PillButton save = new() { Text = "Save", Kind = PillKind.Primary, Width = 100, Location = new Point( ClientSize.Width - 124, 14 ) };
        save.Click += SaveClick;
        // Close carries DialogResult.Cancel and is the form's CancelButton, so Close or Escape
        // ends the dialog without writing the Connection and Options fields.
        PillButton close = new() { Text = "Close", Kind = PillKind.Secondary, Width = 100, Location = new Point( ClientSize.Width - 234, 14 ), DialogResult = DialogResult.Cancel };
        // The save message sits 16 px right of the Exit button.
        _saveResult.Location = new Point( exit.Right + 16, 16 );
        footer.Controls.AddRange( [exit, _saveResult, close, save] );
        CancelButton = close;
        return footer;
    }

    // ── Devices ──────────────────────────────────────────────────────────

    private TabPage BuildDevicesPage()
    {
        TabPage page = Page( "Devices" );
        // Sized the way Btn sizes its buttons, since this button is a field and is not built by
        // Btn.
        _syncNowBtn.Width = TextRenderer.MeasureText( _syncNowBtn.Text, Theme.BodyBold ).Width + 32;
        _syncNowBtn.Margin = new Padding( 0, 0, 8, 0 );
        _syncNowBtn.Click += SyncNowClick;
        FlowLayoutPanel toolbar = HRow( Padding.Empty,
            Btn( "+  Add device", PillKind.Primary, AddDeviceClick ),
            Btn( "Remove selected", PillKind.Danger, RemoveDevicesClick ),
            _syncNowBtn,
            Muted( "Tick devices to remove them; Edit and Control act on one device.", 420, new Padding( 8, 9, 0, 0 ) ) );
        // The toolbar takes the top of the page; the device list starts below it at y = 60.
        toolbar.Location = new Point( Gap, Gap );
        page.Controls.Add( toolbar );
        page.Controls.Add( _deviceList );
        return page;
    }

    /// <summary>Rebuilds the device rows from the configuration.</summary>
    private void RefreshDevices()
    {
        // The list is copied under the lock so the lock is not held while the row controls are
        // built.
        List<DeviceConfig> devices;
        lock ( _config.SyncRoot )
            devices = _config.Devices.ToList();

        // The old rows are collected first because Controls.Clear removes controls without
        // disposing them.
        Control[] old = _deviceList.Controls.Cast<Control>().ToArray();
        // Rebuilding scrolls to the top; a status change must not move the list under the user.
        Point scroll = _deviceList.AutoScrollPosition;
        // Layout is suspended so the panel re-flows once after all rows are added, not once per
        // row.
        _deviceList.SuspendLayout();
        _deviceList.Controls.Clear();
        // The tooltip only serves the rows' error labels, which are about to go.
        _toolTip.RemoveAll();
        foreach ( Control c in old )
            c.Dispose();
        // An empty list shows a hint in place of rows.
        if ( devices.Count == 0 )
            _deviceList.Controls.Add( Muted( "No devices yet. Click “Add device” to add your first attendance device.", PageWidth, new Padding( 4, 8, 0, 0 ) ) );
        foreach ( DeviceConfig d in devices )
            _deviceList.Controls.Add( DeviceRow( d ) );
        _deviceList.ResumeLayout();
        // The position reads negative but is set with positive offsets.
        _deviceList.AutoScrollPosition = new Point( -scroll.X, -scroll.Y );
    }

    private Control DeviceRow( DeviceConfig d )
    {
        // A scrollbar may appear, so rows leave room for it.
        CardPanel row = new() { Size = new Size( PageWidth - SystemInformation.VerticalScrollBarWidth - 4, 70 ), Radius = 12, Padding = Padding.Empty, Margin = new Padding( 0, 0, 0, 8 ) };
        // Ticking writes Selected onto this DeviceConfig itself; RemoveDevicesClick reads that
        // flag to find the devices to remove.
        CheckBox pick = new() { Checked = d.Selected, AutoSize = true, Location = new Point( 16, 25 ), BackColor = Theme.Card, AccessibleName = "Select " + d.Name };
        pick.CheckedChanged += ( _, _ ) => d.Selected = pick.Checked;

        // Address and port, then the serial when it is known and "disabled" when the device is
        // off, joined by " · ".
        string address = $"{d.Ip}:{d.Port}" + (string.IsNullOrWhiteSpace( d.SerialNumber ) ? "" : "  ·  SN " + d.SerialNumber) + (d.Enabled ? "" : "  ·  disabled");
        // Name and address are cut with an ellipsis at 250 px, so the status column at x = 304
        // never overlaps them.
        Label name = new() { Text = d.Name, Font = Theme.BodyBold, ForeColor = Theme.TextPrimary, AutoSize = false, AutoEllipsis = true, Bounds = new Rectangle( 44, 14, 250, 20 ), UseMnemonic = false, BackColor = Theme.Card };
        Label addr = new() { Text = address, Font = Theme.Small, ForeColor = Theme.TextMuted, AutoSize = false, AutoEllipsis = true, Bounds = new Rectangle( 44, 37, 250, 18 ), UseMnemonic = false, BackColor = Theme.Card };

        IconLabel status = new() { Text = StatusIcon.Caption( d.Status ), State = StatusIcon.FromStatus( d.Status ), Location = new Point( 304, 14 ) };
        // The "g" format gives the short date and time in the current culture.
        Label lastSync = new() { Text = d.LastSyncAt is { } t ? "Last sync " + t.ToString( "g" ) : "Never synced", Font = Theme.Small, ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point( 304, 37 ), BackColor = Theme.Card };

        PillButton edit = Btn( "Edit", PillKind.Secondary, ( _, _ ) => EditDevice( d ) );
        PillButton control = Btn( "Control", PillKind.Secondary, ( _, _ ) => ControlDevice( d ) );
        // Control sits 18 px from the row's right edge and Edit 8 px to its left, both measured
        // from their own widths.
        control.Location = new Point( row.Width - control.Width - 18, 18 );
        edit.Location = new Point( control.Left - edit.Width - 8, 18 );

        // The error fills the space up to the buttons; its tooltip holds the whole text.
        Label error = new() { Text = d.LastError ?? "", Font = Theme.Small, ForeColor = Theme.Danger, AutoSize = false, AutoEllipsis = true, Bounds = new Rectangle( 470, 12, edit.Left - 482, 46 ), UseMnemonic = false, BackColor = Theme.Card };
        // Only a row with an error gets a tooltip.
        if ( !string.IsNullOrEmpty( d.LastError ) )
            _toolTip.SetToolTip( error, d.LastError );
        row.Controls.AddRange( [pick, name, addr, status, lastSync, error, edit, control] );
        return row;
    }

    /// <summary>Status changes arrive on the sync engine's threads; the rows are rebuilt on the UI thread.</summary>
    private void OnDeviceStatusChanged( DeviceConfig _ ) => OnUi( RefreshDevices );

    /// <summary>
    /// BeginInvoke queues the action and returns at once, so the raising thread never waits on the
    /// UI thread.
    /// </summary>
    private void OnUi( Action action )
    {
        // BeginInvoke throws without a window handle, and after disposal there is nothing left to
        // update.
        if ( !IsHandleCreated || IsDisposed )
            return;
        // The form can close between the check and the call; then there is nothing to update.
        try { BeginInvoke( action ); }
        catch ( InvalidOperationException ) { }
    }

    private void AddDeviceClick( object? sender, EventArgs e )
    {
        using DeviceEditForm form = new( new DeviceConfig(), isNew: true );
        // Only OK adds the dialog's device to the list and saves; Cancel changes neither the list
        // nor the file.
        if ( form.ShowDialog( this ) != DialogResult.OK )
            return;
        lock ( _config.SyncRoot )
            _config.Devices.Add( form.Device );
        // A failed save has already been reported by SaveConfig; the list still holds the new
        // device in memory, so the rows show it.
        SaveConfig();
        RefreshDevices();
    }

    private void EditDevice( DeviceConfig device )
    {
        using DeviceEditForm form = new( device, isNew: false );
        // Cancel neither saves nor resets the device.
        if ( form.ShowDialog( this ) != DialogResult.OK )
            return;
        SaveConfig();
        // The next sync reconnects with the edited address and password.
        _syncEngine.ResetDevice( device.Id );
        RefreshDevices();
    }

    private void ControlDevice( DeviceConfig device )
    {
        using DeviceControlForm form = new( device, _config, _syncEngine );
        // The rows are refreshed whatever the dialog returns.
        form.ShowDialog( this );
        // The control form may have learned the serial number.
        RefreshDevices();
    }

    private void RemoveDevicesClick( object? sender, EventArgs e )
    {
        List<DeviceConfig> picked;
        // The ticked devices are taken under the lock and the same list is later removed, so a
        // device ticked after the question is not removed.
        lock ( _config.SyncRoot )
            picked = _config.Devices.Where( d => d.Selected ).ToList();
        if ( picked.Count == 0 )
        {
            MessageBox.Show( this, "Tick the devices you want to remove first.", Brand.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information );
            return;
        }
        string names = string.Join( ", ", picked.Select( d => d.Name ) );
        // The question names each device, so the user sees exactly which ones will go before
        // saying Yes.
        if ( MessageBox.Show( this, $"Remove {picked.Count} device(s): {names}?", Brand.AppName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning ) != DialogResult.Yes )
            return;
        lock ( _config.SyncRoot )
            _config.Devices.RemoveAll( picked.Contains );
        SaveConfig();
        // Each removed device's Id is passed to ResetDevice after the save, as EditDevice does
        // after an edit.
        foreach ( DeviceConfig d in picked )
            _syncEngine.ResetDevice( d.Id );
        RefreshDevices();
    }

    /// <summary>
    /// As an async void handler it catches and logs every exception itself, so none escapes into
    /// the UI loop.
    /// </summary>
    private async void SyncNowClick( object? sender, EventArgs e )
    {
        _syncNowBtn.Enabled = false;
        try { await _syncEngine.SyncNowAsync(); }
        catch ( Exception ex ) { AppLog.Error( "Sync now failed", ex ); }
        // The form may have closed while the sync ran; then its controls must not be touched.
        if ( IsDisposed )
            return;
        _syncNowBtn.Enabled = true;
        RefreshDevices();
    }

    // ── Connection ───────────────────────────────────────────────────────

    private TabPage BuildConnectionPage()
    {
        TabPage page = Page( "Connection" );
        // 840 − 43 = 797 px, the width inside a full-width card's side padding.
        const int inner = PageWidth - 43;
        // The first card spans y 16–156; the database card starts at 170 below it.
        page.Controls.Add( Card( new Rectangle( Gap, Gap, PageWidth, 140 ), "Portal", "The portal address this agent sends attendance to. Leave it blank for the default.",
            Field( "Gateway URL", _gatewayUrl, inner, Padding.Empty ) ) );

        _testDbBtn.Margin = new Padding( 0, 4, 0, 10 );
        _testDbBtn.Click += TestDbClick;
        // Host is 797 − 132 = 665 px, and with its 12 px margin and the 120 px port the row fills
        // 797; each of the three fields below is (797 − 24) / 3 = 257 px, 2 px short of full width
        // from rounding.
        page.Controls.Add( Card( new Rectangle( Gap, 170, PageWidth, 292 ), "Tenant database", "A direct connection to the tenant's PostgreSQL database.",
            HRow( new Padding( 0, 0, 0, 12 ),
                Field( "Host", _dbHost, inner - 132, new Padding( 0, 0, 12, 0 ) ),
                Field( "Port", _dbPort, 120, Padding.Empty ) ),
            HRow( new Padding( 0, 0, 0, 12 ),
                Field( "Database", _dbName, (inner - 24) / 3, new Padding( 0, 0, 12, 0 ) ),
                Field( "User", _dbUser, (inner - 24) / 3, new Padding( 0, 0, 12, 0 ) ),
                Field( "Password", _dbPassword, (inner - 24) / 3, Padding.Empty ) ),
            _testDbBtn, _dbResult ) );
        return page;
    }

    /// <summary>Tries the values in the fields, saved or not.</summary>
    private async void TestDbClick( object? sender, EventArgs e )
    {
        if ( string.IsNullOrWhiteSpace( _dbHost.Text ) || string.IsNullOrWhiteSpace( _dbName.Text ) )
        {
            _dbResult.SetFailure( "Enter the database host and name first." );
            return;
        }
        _testDbBtn.Enabled = false;
        _dbResult.SetPending( "Connecting…" );
        var (ok, message) = await _db.TestConnectionAsync( _dbHost.Text.Trim(), (int)_dbPort.Value, _dbName.Text.Trim(), _dbUser.Text.Trim(), _dbPassword.Text );
        // The form may have closed during the test.
        if ( IsDisposed )
            return;
        if ( ok )
            _dbResult.SetSuccess( $"Connected to {_dbName.Text.Trim()} on {_dbHost.Text.Trim()}" );
        else
            _dbResult.SetFailure( "Failed: " + message );
        // The button is re-enabled only after a result is shown, so tests never overlap.
        _testDbBtn.Enabled = true;
    }

    // ── Portal sign-in ───────────────────────────────────────────────────

    private TabPage BuildSignInPage()
    {
        TabPage page = Page( "Portal sign-in" );
        _signInFields.Controls.Add( HRow( new Padding( 0, 0, 0, 14 ),
            Field( "Username", _loginUser, 300, new Padding( 0, 0, 12, 0 ) ),
            Field( "Password", _loginPassword, 300, Padding.Empty ) ) );
        _signInFields.Controls.Add( _signInBtn );
        _signInBtn.Click += SignInClick;
        _signOutBtn.Click += SignOutClick;
        _signOutBtn.Margin = new Padding( 0, 0, 0, 10 );
        page.Controls.Add( Card( new Rectangle( Gap, Gap, PageWidth, 270 ), "Portal sign-in",
            "Sign in with your portal account. Devices this agent registers are recorded under your name.",
            _signedInAs, _signInFields, _signOutBtn, _loginResult ) );
        return page;
    }

    /// <summary>
    /// Shows either the sign-in fields or the Sign out button, never both, following the stored
    /// signed-in flag.
    /// </summary>
    private void ShowSignInState()
    {
        bool signedIn = _config.LicenseAdminLoggedIn;
        _signedInAs.Text = signedIn
            ? $"Signed in as {_config.LicenseAdminDisplayName} ({_config.LicenseAdminUsername})"
            : "Not signed in.";
        _signInFields.Visible = !signedIn;
        _signOutBtn.Visible = signedIn;
    }

    private async void SignInClick( object? sender, EventArgs e )
    {
        // The password is sent as typed, untrimmed, and never written to the configuration.
        string user = _loginUser.Text.Trim();
        if ( user.Length == 0 || _loginPassword.Text.Length == 0 )
        {
            _loginResult.SetFailure( "Enter your portal username and password." );
            return;
        }
        // The address in the Connection page, saved or not, so a new user can sign in before Save.
        string url = string.IsNullOrWhiteSpace( _gatewayUrl.Text ) ? _config.GatewayUrl : _gatewayUrl.Text.Trim();
        _signInBtn.Enabled = false;
        _loginResult.SetPending( "Signing in…" );
        var (ok, displayName, message) = await _gateway.LoginAsync( url, user, _loginPassword.Text );
        if ( IsDisposed )
            return;
        // The button is re-enabled before the result is checked, so a failed attempt can be
        // retried.
        _signInBtn.Enabled = true;
        if ( !ok )
        {
            _loginResult.SetFailure( "Sign-in failed: " + message );
            return;
        }
        _config.LicenseAdminUsername = user;
        // A blank display name from the portal falls back to the username.
        _config.LicenseAdminDisplayName = string.IsNullOrWhiteSpace( displayName ) ? user : displayName;
        _config.LicenseAdminLoggedIn = true;
        SaveConfig();
        // The password box is emptied once signed in; only the username and display name are kept.
        _loginPassword.Text = "";
        _loginResult.SetSuccess( "Signed in." );
        ShowSignInState();
    }

    private void SignOutClick( object? sender, EventArgs e )
    {
        // Sign-out only clears the three stored values and saves; it makes no portal call.
        _config.LicenseAdminUsername = "";
        _config.LicenseAdminDisplayName = "";
        _config.LicenseAdminLoggedIn = false;
        SaveConfig();
        _loginResult.SetPending( "Signed out." );
        ShowSignInState();
    }

    // ── Options ──────────────────────────────────────────────────────────

    private TabPage BuildOptionsPage()
    {
        TabPage page = Page( "Options" );
        // The Sync card spans y 16–166 and the Start-up card starts at 182; the note sits at 306
        // below both.
        page.Controls.Add( Card( new Rectangle( Gap, Gap, PageWidth, 150 ), "Sync", "How often the agent reads the devices, in seconds (at least 15).",
            Field( "Poll interval (seconds)", _pollInterval, 140, Padding.Empty ) ) );

        Label caption = new() { Text = "Start ralbeVik Agent with Windows", Font = Theme.Body, ForeColor = Theme.TextPrimary, AutoSize = true, Cursor = Cursors.Hand, Margin = new Padding( 10, 3, 0, 0 ) };
        // Clicking the caption flips the switch, as in the device dialog.
        caption.Click += ( _, _ ) => _startWithWindows.Checked = !_startWithWindows.Checked;
        _startWithWindows.Margin = Padding.Empty;
        page.Controls.Add( Card( new Rectangle( Gap, 182, PageWidth, 110 ), "Start-up", null,
            HRow( Padding.Empty, _startWithWindows, caption ) ) );
        Label note = Muted( "Changes on this page and on Connection apply when you click Save.", PageWidth, Padding.Empty );
        note.Location = new Point( Gap + 4, 306 );
        page.Controls.Add( note );
        return page;
    }

    private void SaveClick( object? sender, EventArgs e )
    {
        // The gateway URL is stored as typed while the database fields are trimmed; all values
        // come from the fields, saved before or not.
        _config.GatewayUrl = _gatewayUrl.Text;
        _config.DbHost = _dbHost.Text.Trim();
        _config.DbPort = (int)_dbPort.Value;
        _config.DbName = _dbName.Text.Trim();
        _config.DbUser = _dbUser.Text.Trim();
        _config.DbPassword = _dbPassword.Text;
        _config.PollIntervalSeconds = (int)_pollInterval.Value;
        _config.StartWithWindows = _startWithWindows.Checked;
        // When the save fails nothing further is applied, and the fields keep what the user typed.
        if ( !SaveConfig() )
            return;
        // A blank address was stored as the default; show what was stored.
        _gatewayUrl.Text = _config.GatewayUrl;
        // A failure here is only logged; the settings stay saved and Save still reports success.
        try { StartupManager.SetEnabled( _config.StartWithWindows ); }
        catch ( Exception ex ) { AppLog.Error( "Start with Windows could not be changed", ex ); }
        // The timer picks up the new interval, and the next sync the new connection.
        _syncEngine.Restart();
        _saveResult.SetSuccess( "Settings saved." );
    }

    /// <summary>Writes config.json; a failure is shown rather than thrown.</summary>
    private bool SaveConfig()
    {
        try
        {
            _config.Save();
            return true;
        }
        catch ( Exception ex )
        {
            AppLog.Error( "Settings could not be saved", ex );
            MessageBox.Show( this, "Settings could not be saved: " + ex.Message, Brand.AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning );
            return false;
        }
    }

    private void ExitClick( object? sender, EventArgs e )
    {
        // Close comes first so the dialog's modal loop can end; the 1 ms timer then fires from the
        // outer loop.
        Close();
        // Raised once this dialog's own loop has ended: under Mono a quit posted inside a modal
        // loop ends only the dialog, and the agent would keep running without its icon.
        System.Windows.Forms.Timer later = new() { Interval = 1 };
        later.Tick += ( _, _ ) =>
        {
            // Disposing the timer on its first tick makes it fire once only.
            later.Dispose();
            ExitRequested?.Invoke();
        };
        later.Start();
    }

    // ── Logs ─────────────────────────────────────────────────────────────

    private TabPage BuildLogsPage()
    {
        FlowLayoutPanel toolbar = HRow( Padding.Empty,
            Btn( "⟳  Refresh", PillKind.Secondary, ( _, _ ) => LoadLogs() ),
            Btn( "Clear log", PillKind.Danger, ( _, _ ) => { AppLog.Clear(); LoadLogs(); } ) );
        toolbar.Location = new Point( Gap, Gap );
        // The log box spans y 60–468, below the toolbar.
        CardPanel box = new() { Bounds = new Rectangle( Gap, 60, PageWidth, 408 ), Radius = 12, Padding = new Padding( 12, 10, 12, 12 ) };
        box.Controls.Add( _log );
        _logsPage.Controls.Add( toolbar );
        _logsPage.Controls.Add( box );
        return _logsPage;
    }

    private void LoadLogs()
    {
        _log.Text = AppLog.ReadTail();
        // The newest lines are at the end.
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    // ── About and the advertisement ──────────────────────────────────────

    private TabPage BuildAboutPage()
    {
        TabPage page = Page( "About" );
        // (840 − 16) / 2 = 412, so two 412 px cards with a 16 px gap fill the page width; the
        // advertisement card starts at x = 16 + 412 + 16 = 444.
        const int half = (PageWidth - Gap) / 2;
        PictureBox logo = new() { Image = Brand.Scaled( Brand.Logo, 64 ), SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding( 0, 0, 0, 8 ) };
        PictureBox wordmark = new() { Image = Brand.Scaled( Brand.Wordmark, 28 ), SizeMode = PictureBoxSizeMode.AutoSize, Margin = new Padding( 0, 0, 0, 14 ) };
        Label version = new() { Text = $"Version {AgentUpdater.CurrentVersion}", AutoSize = true, Font = Theme.BodyBold, ForeColor = Theme.TextPrimary, Margin = new Padding( 0, 0, 0, 4 ) };
        // A missing build date shows as a dash.
        Label built = new() { Text = "Built " + (AgentUpdater.BuildDate ?? "—"), AutoSize = true, Font = Theme.Body, ForeColor = Theme.TextMuted, Margin = new Padding( 0, 0, 0, 4 ) };
        _checkUpdatesBtn.Click += CheckUpdatesClick;
        page.Controls.Add( Card( new Rectangle( Gap, Gap, half, 440 ), Brand.AppName, null,
            logo, wordmark, version, built, _latestVersion, _checkUpdatesBtn, _progress, _updateResult ) );

        _adCard.Bounds = new Rectangle( Gap + half + Gap, Gap, half, 440 );
        FlowLayoutPanel ad = VStack();
        ad.Controls.Add( _adTitle );
        ad.Controls.Add( _adPicture );
        ad.Dock = DockStyle.Top;
        _adCard.Controls.Add( ad );
        page.Controls.Add( _adCard );
        return page;
    }

    private async Task LoadLatestVersionAsync()
    {
        Version? latest = await AgentUpdater.GetLatestVersionAsync();
        if ( IsDisposed )
            return;
        // A null result means the read failed; otherwise a newer version reads "an update is
        // available", and an equal or older one "up to date".
        _latestVersion.Text = latest is null
            ? "Latest version could not be read."
            : $"Latest version: {latest}" + (latest > AgentUpdater.CurrentVersion ? " — an update is available" : " — up to date");
    }

    private async void CheckUpdatesClick( object? sender, EventArgs e )
    {
        _checkUpdatesBtn.Enabled = false;
        _updateResult.SetPending( "Checking for updates…" );
        UpdateCheckResult result;
        try { result = await AgentUpdater.CheckAndApplyAsync(); }
        catch ( Exception ex ) { result = new UpdateCheckResult( UpdateStatus.Failed, ex.Message ); }
        if ( IsDisposed )
            return;
        if ( result.Status == UpdateStatus.Failed )
            _updateResult.SetFailure( result.Message );
        else
            _updateResult.SetSuccess( result.Message );
        // The progress bar is hidden after every result, success or failure.
        _progress.Visible = false;
        _checkUpdatesBtn.Enabled = true;
    }

    /// <summary>Package download progress, raised on the downloader's threads.</summary>
    private void OnDownloadProgress( long done, long total )
    {
        // A total of zero or less is skipped, since the percentage would divide by it.
        if ( total <= 0 )
            return;
        // Computed in long arithmetic and capped at 100: 30 of 120 bytes gives 3000 / 120 = 25.
        int percent = (int)Math.Min( 100, done * 100 / total );
        // The percent is a local value computed on the downloader's thread; only the control
        // updates run on the UI thread.
        OnUi( () =>
        {
            _progress.Visible = true;
            _progress.Value = percent;
        } );
    }

    /// <summary>
    /// Shows the portal's advertisement: its title and its images as a slideshow. Nothing is
    /// shown when the portal does not answer or has no images.
    /// </summary>
    private async Task LoadAdvertisementAsync()
    {
        // Reads the advertisement from the saved gateway URL, not from the text in the Connection
        // field.
        var (ok, title, images, autoplay, intervalSecs) = await new AdvertisementClient().GetAsync( _config.GatewayUrl );
        if ( !ok || IsDisposed )
            return;
        // Each image is decoded on its own, so one bad image leaves the rest of the slideshow
        // intact.
        foreach ( string url in images )
        {
            // An image that does not decode is left out rather than failing the slideshow.
            try { _adImages.Add( AdvertisementClient.DecodeDataUrl( url ) ); }
            catch ( Exception ex ) { AppLog.Info( "Advertisement image skipped: " + ex.Message ); }
        }
        if ( _adImages.Count == 0 )
            return;
        _adTitle.Text = title;
        // An empty title hides its label, so the picture moves up to the top of the card.
        _adTitle.Visible = title.Length > 0;
        ShowAdImage( 0 );
        _adCard.Visible = true;
        // The portal's interval is in seconds: 5 becomes 5000 ms.
        _adTimer.Interval = intervalSecs * 1000;
        // The timer starts only for autoplay with at least two images; a single image just stays
        // shown.
        if ( autoplay && _adImages.Count > 1 )
            _adTimer.Start();
    }

    private void ShowAdImage( int index )
    {
        // Only called once images exist, so the count is never zero here; with three images, index
        // 3 becomes 0.
        _adIndex = index % _adImages.Count;
        // The picture box shows the list's own image object, which stays owned by _adImages.
        _adPicture.Image = _adImages[_adIndex];
    }
}
