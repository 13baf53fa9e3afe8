/*
 * Builds a resizable WinForms dialog for one configured device: a scrolling column of cards whose
 * buttons act on a device session taken from the sync engine. Every operation button goes through
 * RunAsync, which shows a wait cursor, awaits the operation, renders its result as text in the
 * read-only output box, and refreshes the connection chip. Operations call EnsureConnectedAsync
 * first, so the session connects on first use instead of when the form opens. Name sync also needs
 * the device serial, which is read once from device info and saved to config. Names move between
 * device users and an employee list from either a gateway URL or a direct database, with the
 * gateway taken first when both are set. Users and biometric templates can be exported to or
 * imported from local CSV and template files.
 */
namespace ZktecoAgent;

using StandaloneBridge.ComBridge;
using StandaloneBridge.Models;
using ZktecoAgent.UI;

/// <summary>Per-device control form: connection info, device functions, biometric transfers, names sync.</summary>
public sealed class DeviceControlForm : Form
{
    /// <summary>
    /// Config entry for this device; EnsureSerialNumberAsync writes the serial back onto it.
    /// </summary>
    private readonly DeviceConfig _device;
    /// <summary>
    /// Whole agent config, read for the gateway and database settings and saved when a serial
    /// number is learned.
    /// </summary>
    private readonly AgentConfig _config;
    /// <summary>
    /// Taken from the sync engine by device id instead of being created here; this form never
    /// disconnects or disposes it.
    /// </summary>
    private readonly DeviceSession _session;
    /// <summary>
    /// The database and gateway clients are used only by the name-sync actions.
    /// </summary>
    private readonly DatabaseClient _db = new();
    private readonly GatewayClient _gateway = new();
    /// <summary>
    /// Header chip text, set at construction and refreshed after each connect attempt and each
    /// finished operation.
    /// </summary>
    private readonly StatusChip _connStatus = new();
    /// <summary>
    /// Shows the label and outcome of the most recent operation only; each run replaces the whole
    /// text.
    /// </summary>
    private readonly TextBox _output;
    /// <summary>
    /// Sample inputs are read at click time, so changing them between clicks affects only the next
    /// operation.
    /// </summary>
    private readonly NumericUpDown _sampleEnroll;
    private readonly RadioButton _sampleTypeFinger;
    private readonly RadioButton _sampleTypeFace;
    private readonly NumericUpDown _sampleIndex;

    // -------------------------------------------------------------------

    public DeviceControlForm(DeviceConfig device, AgentConfig config, SyncEngine syncEngine)
    {
        _device = device;
        _config = config;
        // Only looks up the session; no connection is attempted until a button needs one.
        _session = syncEngine.GetOrCreateSession(device.Id);

        Text = $"Device Control - {device.Name}";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(720, 800);
        MinimumSize = new Size(600, 520);

        _output = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = Theme.Mono,
            Height = 140,
            WordWrap = true
        };
        // Enroll numbers range from 1 to 999999 and are cast to int when used.
        _sampleEnroll = new NumericUpDown { Minimum = 1, Maximum = 999999, Value = 1, Width = 90 };
        _sampleTypeFinger = new RadioButton { Text = "Fingerprint", Checked = true, AutoSize = true };
        _sampleTypeFace = new RadioButton { Text = "Face", AutoSize = true, Margin = new Padding(16, 0, 0, 0) };
        // Finger index 0 to 9; face operations ignore it and always use index 0.
        _sampleIndex = new NumericUpDown { Minimum = 0, Maximum = 9, Value = 0, Width = 90 };

        Theme.ApplyBase(this);

        // The scroll panel fills the form while the inner table docks to the top and auto-sizes,
        // so content taller than the window makes the panel scroll instead of squeezing the cards.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Bg, Padding = new Padding(20, 16, 20, 4) };

        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            BackColor = Theme.Bg
        };
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // Appends one auto-sized row per control; RowCount is raised first, so the new control
        // lands at index RowCount - 1 (first call: 0 becomes 1, control goes to row 0).
        void AddOuter(Control c)
        {
            outer.RowCount++;
            outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            outer.Controls.Add(c, 0, outer.RowCount - 1);
        }

        // Header card: icon title + serial + connection chip
        var headerGrid = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0, 0, 0, 14)
        };
        // The title column takes all remaining width, so the chip in the auto-sized second column
        // stays pinned to the right edge.
        headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var titleStack = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0)
        };
        titleStack.Controls.Add(new Label
        {
            Text = "🖥️  " + device.Name,
            Font = Theme.Heading,
            AutoSize = true,
            ForeColor = Theme.TextPrimary,
            Margin = new Padding(0)
        });
        // The serial suffix is left out when the config has no serial yet, giving just the IP and
        // port.
        titleStack.Controls.Add(new Label
        {
            Text = $"{device.Ip}:{device.Port}" +
                   (string.IsNullOrWhiteSpace(device.SerialNumber) ? "" : "   ·   SN " + device.SerialNumber),
            Font = Theme.Small,
            AutoSize = true,
            ForeColor = Theme.TextMuted,
            Margin = new Padding(2, 2, 0, 0)
        });
        _connStatus.Anchor = AnchorStyles.Right;
        headerGrid.Controls.Add(titleStack, 0, 0);
        headerGrid.Controls.Add(_connStatus, 1, 0);
        AddOuter(headerGrid);

        // Card grid: 3 short cards per row
        var cardGrid = new TableLayoutPanel
        {
            ColumnCount = 3,
            RowCount = 1,
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0)
        };
        // Three equal percentage columns hold the short action cards side by side.
        for (var c = 0; c < 3; c++) cardGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        cardGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var dateTimeCard = Card("⏰  DATE & TIME",
            "Set the device clock to this PC's time.",
            Btn("Set Current Time", PillKind.Primary, SetTimeNowClick));
        var clearAdminCard = Card("🛡️  CLEAR ADMIN", "Remove admin rights from all device users.",
            Btn("Clear Admin", PillKind.Danger, ClearAdminClick));
        var clearLogsCard = Card("📋  CLEAR LOG", "Empty the device's attendance log buffer.",
            Btn("Clear Logs", PillKind.Danger, ClearLogsClick));

        // Only the first two cards get a right gap of 12; the third keeps the default margin from
        // Card, so no gap sits against the right edge.
        dateTimeCard.Margin = clearAdminCard.Margin = new Padding(0, 0, 12, 12);

        cardGrid.Controls.Add(dateTimeCard, 0, 0);
        cardGrid.Controls.Add(clearAdminCard, 1, 0);
        cardGrid.Controls.Add(clearLogsCard, 2, 0);
        // Cards in one row would otherwise differ in height whenever one description wraps to more
        // lines than the others.
        EqualHeights(dateTimeCard, clearAdminCard, clearLogsCard);

        AddOuter(cardGrid);

        AddOuter(Card("👥  USERS SAMPLE",
            "Export or import the device's user list (enroll #, name, privilege, card) as a CSV file.",
            Row(Btn("⬇  Download Users Sample", PillKind.Secondary, DownloadUsersSampleClick),
                Btn("⬆  Upload Users Sample", PillKind.Secondary, UploadUsersSampleClick))));

        // Two-column form: fixed 110 px label column, inputs in the remaining width.
        var sampleFields = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 0, 0, 8)
        };
        sampleFields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
        sampleFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Build a labeled row; `sampleFields` resolved from the enclosing scope at call time (C# 7 local function)
        void AddLabeledRow(string label, Control input)
        {
            // Post-increment returns the old RowCount, so each call fills the next free row
            // starting at 0.
            var r = sampleFields.RowCount++;
            sampleFields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            sampleFields.Controls.Add(new Label
            {
                Text = label, AutoSize = true, Font = Theme.Body, ForeColor = Theme.TextPrimary,
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 8, 4)
            }, 0, r);
            input.Anchor = AnchorStyles.Left;
            input.Margin = new Padding(0, 4, 0, 4);
            sampleFields.Controls.Add(input, 1, r);
        }

        // Both radio buttons share this one container, which makes them mutually exclusive in
        // WinForms.
        var sampleTypeGroup = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _sampleTypeFinger.Margin = new Padding(0, 2, 16, 0);
        _sampleTypeFace.Margin = new Padding(0, 2, 0, 0);
        sampleTypeGroup.Controls.Add(_sampleTypeFinger);
        sampleTypeGroup.Controls.Add(_sampleTypeFace);
        AddLabeledRow("Sample type", sampleTypeGroup);
        AddLabeledRow("Enroll #", new RoundedHost(_sampleEnroll, height: 30) { Width = 120 });

        var indexWrap = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        indexWrap.Controls.Add(new RoundedHost(_sampleIndex, height: 30)
        {
            Width = 120, Margin = new Padding(0)
        });
        indexWrap.Controls.Add(new Label
        {
            Text = "0 – 9 (fingerprint only)", AutoSize = true, Font = Theme.Small,
            ForeColor = Theme.TextMuted, Margin = new Padding(10, 8, 0, 0)
        });
        AddLabeledRow("Finger index", indexWrap);
        // Face selection disables the finger index spinner because face calls always pass index 0;
        // choosing Fingerprint enables it again.
        _sampleTypeFace.CheckedChanged += (_, _) => _sampleIndex.Enabled = !_sampleTypeFace.Checked;

        AddOuter(Card("🖐️  TRANSFER SAMPLE", "Download, upload or delete one user's fingerprint or face template.",
            sampleFields,
            Row(Btn("⬇  Download Sample", PillKind.Secondary, DownloadSampleClick),
                Btn("⬆  Upload Sample", PillKind.Secondary, UploadSampleClick),
                Btn("🗑  Delete Sample", PillKind.Danger, DeleteSampleClick))));

        AddOuter(Card("🔄  SYNCHRONIZE NAME",
            "Push: Staff Detail names from attendance-portal.example → onto the device.  " +
            "Pull: names set on the device → back into Staff Detail.",
            Row(Btn("⬇  Push Names to Device", PillKind.Primary, PushNamesClick),
                Btn("⬆  Pull Names from Device", PillKind.Secondary, PullNamesClick))));

        // Output card (no header) — just the read-only text area.
        _output.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        // The output box sits inside a card with no description, so Card adds only the title and
        // the box.
        _output.BorderStyle = BorderStyle.FixedSingle;
        _output.BackColor = Theme.Bg;
        _output.Margin = new Padding(0);
        AddOuter(Card("RESULT", null, _output));

        // Only the outer table goes into the scroll panel; every card is reached through it.
        scroll.Controls.Add(outer);

        // Bottom footer with Close pill
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            BackColor = Theme.Bg
        };
        // One-pixel top strip drawn as a separator above the Close button.
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border });
        var close = new PillButton { Text = "Close", Kind = PillKind.Secondary, Width = 100, DialogResult = DialogResult.OK };
        // Places Close 20 px from the right edge and centred vertically, rerun on every footer
        // resize; with a 704 px wide footer and the 100 px button, x is 584.
        void PlaceClose() => close.Location = new Point(footer.ClientSize.Width - close.Width - 20,
            (footer.ClientSize.Height - close.Height) / 2);
        footer.Resize += (_, _) => PlaceClose();
        footer.Controls.Add(close);
        PlaceClose();

        // Scroll is added before the footer; WinForms docks later-added controls first, so the
        // footer takes its bottom strip and the Fill panel gets what is left.
        Controls.Add(scroll);
        Controls.Add(footer);
        // CancelButton lets Esc trigger Close.
        CancelButton = close;
        // The initial chip reflects whatever state the shared session already has; nothing here
        // tries to connect.
        _connStatus.SetPending(_session.IsConnected ? "Connected" : "Not connected yet");
    }

    // -------------------------------------------------------------------
    // UI helpers
    // -------------------------------------------------------------------

    /// <summary>Card with a small uppercase title, optional description, and the given rows.</summary>
    private static CardPanel Card(string title, string? description, params Control[] rows)
    {
        // Card height is not left to layout; UpdateCardHeight below sets it from the inner table's
        // height.
        var card = new CardPanel
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Padding = new Padding(18, 14, 18, 14),
            Margin = new Padding(0, 0, 0, 12),
            Radius = 12
        };
        // The inner table is the card's only child; EqualHeights relies on this by reading
        // Controls[0].
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            BackColor = Theme.Card
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        void Add(Control c)
        {
            layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(c, 0, layout.RowCount - 1);
        }

        Add(new Label
        {
            Text = title,
            Font = Theme.SmallBold,
            ForeColor = Theme.AccentSolid,
            AutoSize = true,
            UseMnemonic = false,
            Margin = new Padding(0, 0, 0, 6)
        });
        // A null description adds no label, as with the output card.
        if (description != null)
            Add(new Label
            {
                Text = description,
                Font = Theme.Small,
                ForeColor = Theme.TextMuted,
                AutoSize = true,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = new Padding(0, 0, 0, 10)
            });
        foreach (var r in rows) Add(r);
        card.Controls.Add(layout);
        // Card height must follow the inner layout height (when the description
        // wraps to two lines, etc.). Keep the layout in sync.
        void UpdateCardHeight()
        {
            // Height is the inner height plus vertical padding plus 3 px; an inner height of 100
            // with 14 px top and bottom padding gives 131.
            card.Height = layout.Height + card.Padding.Vertical + 3;
        }
        // Recomputes on every inner size change, e.g. when a description rewraps after the form is
        // resized.
        layout.SizeChanged += (_, _) => UpdateCardHeight();
        UpdateCardHeight();
        return card;
    }

    /// <summary>Forces a group of sibling cards to share the largest height.</summary>
    private static void EqualHeights(params CardPanel[] cards)
    {
        // The busy flag keeps the handler from re-entering if setting card heights makes an inner
        // layout resize and raise SizeChanged again.
        var busy = false;
        EventHandler sync = (_, _) =>
        {
            if (busy) return;
            busy = true;
            // Uses the same formula as Card's own height, taken over all cards; inner heights 90,
            // 110 and 90 with 28 px padding set all three to 141.
            var max = cards.Max(c => c.Controls[0].Height + c.Padding.Vertical + 3);
            foreach (var c in cards) c.Height = max;
            busy = false;
        };
        // Subscribed to each inner layout, so a wrap change in any one card resizes the whole
        // group.
        foreach (var c in cards) c.Controls[0].SizeChanged += sync; // inner layout
        // Run once immediately so the cards start out equal before any resize happens.
        sync(null, EventArgs.Empty);
    }

    /// <summary>Horizontal row with consistent spacing between controls; wraps if needed.</summary>
    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var flow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0)
        };
        foreach (var c in controls)
        {
            // Overwrites each control's margin with 8 px right and 4 px bottom spacing, also used
            // between wrapped lines.
            c.Margin = new Padding(0, 0, 8, 4);
            flow.Controls.Add(c);
        }

        return flow;
    }

    private static PillButton Btn(string text, PillKind kind, EventHandler onClick)
    {
        // Width comes from the measured label text in the bold body font plus 32 px for the pill's
        // side padding.
        var b = new PillButton { Text = text, Kind = kind, Width = TextRenderer.MeasureText(text, Theme.BodyBold).Width + 32 };
        b.Click += onClick;
        return b;
    }

    /// <summary>
    /// async void is used because it runs from click handlers; every exception from the action is
    /// caught and shown in the output box instead of escaping.
    /// </summary>
    private async void RunAsync(string label, Func<Task<object?>> action)
    {
        Cursor = Cursors.WaitCursor;
        _output.Text = $"{label}: running...";
        try
        {
            var result = await action();
            // Success or failure inside a ZkResult is a normal return here; only thrown exceptions
            // reach the ERROR branch.
            _output.Text = $"{label}:\r\n{Describe(result)}";
        }
        catch (Exception ex)
        {
            _output.Text = $"{label}: ERROR - {ex.Message}";
        }
        finally
        {
            Cursor = Cursors.Default;
            // Refreshed in finally so the chip shows connection state even after a failure or
            // exception.
            _connStatus.SetPending(_session.IsConnected ? "Connected" : "Not connected");
        }
    }

    /// <summary>
    /// For each result type the failed case is matched before the success case, since the success
    /// pattern has no guard; types not listed fall back to ToString.
    /// </summary>
    private static string Describe(object? result) => result switch
    {
        null => "(no result)",
        string s => s,
        ZkResult<bool> r when !r.ok => $"FAILED: {r.error} (code {r.errorCode})",
        ZkResult<bool> => "OK",
        ZkResult<string> r when !r.ok => $"FAILED: {r.error} (code {r.errorCode})",
        ZkResult<string> r => r.data ?? "",
        ZkResult<List<UserEntry>> r when !r.ok => $"FAILED: {r.error} (code {r.errorCode})",
        ZkResult<List<UserEntry>> r => $"{r.data!.Count} user(s):\r\n" +
                                       string.Join("\r\n", r.data.Select(u => $"  #{u.enrollNumber} {u.name} (priv {u.privilege}, enabled {u.enabled})")),
        ZkResult<FingerprintTemplate> r when !r.ok => $"FAILED: {r.error} (code {r.errorCode})",
        ZkResult<FingerprintTemplate> r => $"Enroll #{r.data!.enrollNumber}, finger {r.data.fingerIndex}, {r.data.templateLength} bytes",
        ZkResult<FaceTemplate> r when !r.ok => $"FAILED: {r.error} (code {r.errorCode})",
        ZkResult<FaceTemplate> r => $"Enroll #{r.data!.enrollNumber}, face {r.data.faceIndex}, {r.data.templateLength} bytes",
        _ => result.ToString() ?? ""
    };

    /// <summary>
    /// Returns the connect result's ok flag, not the session's IsConnected, and refreshes the chip
    /// either way.
    /// </summary>
    private async Task<bool> EnsureConnectedAsync()
    {
        if (_session.IsConnected) return true;
        var r = await _session.ConnectAsync(new ConnectRequest { ip = _device.Ip, port = _device.Port, password = _device.CommPassword });
        _connStatus.SetPending(_session.IsConnected ? "Connected" : "Not connected");
        return r.ok;
    }

    /// <summary>Gets the SN via SDK if we don't have it yet (and persists it for future identification).</summary>
    private async Task<string?> EnsureSerialNumberAsync()
    {
        // A serial already in config is reused without asking the device.
        if (!string.IsNullOrWhiteSpace(_device.SerialNumber)) return _device.SerialNumber;
        var info = await _session.GetInfoAsync();
        if (info.ok && !string.IsNullOrWhiteSpace(info.data?.serialNumber))
        {
            // Stored on the device config and saved at once, so later opens skip the device query;
            // a null return makes name sync stop with a message.
            _device.SerialNumber = info.data.serialNumber;
            _config.Save();
            return _device.SerialNumber;
        }
        return null;
    }

    // -------------------------------------------------------------------
    // Device functions
    // -------------------------------------------------------------------

    private void SetTimeNowClick(object? sender, EventArgs e) => RunAsync("Set to Current Time", async () =>
    {
        // A null time asks the session to use the PC's current local time.
        if (!await EnsureConnectedAsync()) return ZkResult<bool>.Failure("Not connected");
        // null -> use the PC's current local time.
        return await _session.SetTimeAsync(new TimeRequest { time = null });
    });

    private void ClearAdminClick(object? sender, EventArgs e)
    {
        // Choosing No returns before any connection attempt or device call.
        if (MessageBox.Show(this,
                "Clear administrator privileges on this device? Admin users remain but lose admin rights.",
                "ralbeVik Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        RunAsync("Clear Admin Privileges", async () =>
        {
            if (!await EnsureConnectedAsync()) return ZkResult<bool>.Failure("Not connected");
            return await _session.ClearAdminAsync();
        });
    }

    private void ClearLogsClick(object? sender, EventArgs e)
    {
        if (MessageBox.Show(this,
                "Clear all attendance logs on the DEVICE's own buffer? (ralbeVik history already synced is kept)",
                "ralbeVik Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        RunAsync("Clear Device Log Buffer", async () =>
        {
            if (!await EnsureConnectedAsync()) return ZkResult<bool>.Failure("Not connected");
            return await _session.ClearLogsAsync();
        });
    }

    // -------------------------------------------------------------------
    // Users sample — export/import the device user list as a CSV file
    // -------------------------------------------------------------------

    private static string CsvEscape(string field)
    {
        // Quotes only fields containing a comma, quote or newline, doubling inner quotes: He said
        // "hi" becomes "He said ""hi""".
        if (!field.Contains(',') && !field.Contains('"') && !field.Contains('\n')) return field;
        return "\"" + field.Replace("\"", "\"\"") + "\"";
    }

    private static List<string> CsvSplit(string line)
    {
        var fields = new List<string>();
        var cur = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote is one literal quote and the second character is
                // skipped; a single quote closes the quoted part.
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cur.Append(ch);
            }
            else
            {
                if (ch == '"') quoted = true;
                else if (ch == ',') { fields.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(ch);
            }
        }
        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives a final empty field.
        fields.Add(cur.ToString());
        return fields;
    }

    private void DownloadUsersSampleClick(object? sender, EventArgs e)
        => RunAsync("Download Users Sample", DownloadUsersSampleAsync);

    private async Task<object?> DownloadUsersSampleAsync()
    {
        // Users are fetched before the save dialog opens, so a failed read returns the device
        // error without prompting.
        if (!await EnsureConnectedAsync()) return ZkResult<bool>.Failure("Not connected");
        var users = await _session.GetUsersAsync();
        if (!users.ok) return users;

        using var sfd = new SaveFileDialog
        {
            FileName = _device.Name + "_users.csv",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
        };
        if (sfd.ShowDialog(this) != DialogResult.OK) return "Cancelled.";

        var sb = new System.Text.StringBuilder();
        // Column order matches what the upload reads: f[0] enroll, f[1] name, f[2] password, f[3]
        // privilege, f[4] enabled, f[5] card.
        sb.AppendLine("EnrollNumber,Name,Password,Privilege,Enabled,CardNumber");
        // With no users the file gets the header, a '#' line that the upload skips, and one data
        // row that the upload will apply as written.
        if (users.data!.Count == 0)
        {
            sb.AppendLine("# Example row — edit or add more, then use Upload Users Sample:");
            sb.AppendLine("1,Jane Doe,,0,true,");
        }
        else
        {
            foreach (var u in users.data)
                sb.AppendLine(string.Join(",", u.enrollNumber, CsvEscape(u.name), CsvEscape(u.password),
                    u.privilege, u.enabled, CsvEscape(u.cardNumber ?? "")));
        }
        File.WriteAllText(sfd.FileName, sb.ToString());
        return $"Saved {users.data.Count} user(s) to {sfd.FileName}";
    }

    private void UploadUsersSampleClick(object? sender, EventArgs e) => RunAsync("Upload Users Sample", async () =>
    {
        if (!await EnsureConnectedAsync()) return ZkResult<bool>.Failure("Not connected");
        // Connection is checked before the file is chosen, so a failed connect shows no dialog.
        using var ofd = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return "Cancelled.";

        // Lines are trimmed, then blank lines and lines starting with '#' are dropped, so indented
        // comment lines are skipped as well.
        var rows = File.ReadAllLines(ofd.FileName)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#"))
            .ToList();
        if (rows.Count == 0) return "File has no data rows.";
        // Only the first remaining row is checked for a header, matched case-insensitively on its
        // start.
        var data = rows[0].StartsWith("EnrollNumber", StringComparison.OrdinalIgnoreCase)
            ? rows.Skip(1)
            : rows;

        var applied = 0;
        var failed = 0;
        foreach (var line in data)
        {
            var f = CsvSplit(line);
            // Rows with fewer than five fields or a non-integer enroll number count as failed and
            // are never sent.
            if (f.Count < 5 || !int.TryParse(f[0], out var enroll)) { failed++; continue; }

            var user = new UserEntry
            {
                enrollNumber = enroll,
                name = f[1],
                password = f[2],
                privilege = int.TryParse(f[3], out var priv) ? priv : 0,
                enabled = !bool.TryParse(f[4], out var en) || en,
                cardNumber = f.Count > 5 ? f[5] : null
            };
            // Each row is written on its own; a failed write is counted and the loop carries on
            // with the next row.
            var r = await _session.SetUserAsync(user);
            if (r.ok) applied++; else failed++;
        }
        return $"Applied {applied} user(s) to the device" + (failed > 0 ? $", {failed} row(s) failed" : "") + ".";
    });

    private void DownloadSampleClick(object? sender, EventArgs e)
        => RunAsync("Download Sample", DownloadSampleAsync);

    private async Task<object?> DownloadSampleAsync()
    {
        if (!await EnsureConnectedAsync()) return ZkResult<bool>.Failure("Not connected");
        var enroll = (int)_sampleEnroll.Value;
        // Face templates always use index 0; fingerprints use the spinner index.
        if (_sampleTypeFace.Checked)
        {
            // The template is read before the save dialog opens, so a device failure returns
            // without prompting.
            var face = await _session.GetFaceAsync(enroll, 0);
            if (!face.ok) return face;
            using var sfd = new SaveFileDialog
            {
                FileName = $"enroll{enroll}_face.tmpl",
                Filter = "Template files (*.tmpl)|*.tmpl|All files (*.*)|*.*"
            };
            if (sfd.ShowDialog(this) != DialogResult.OK) return "Cancelled.";
            // Template data is saved as text exactly as the session returned it; the upload reads
            // it back the same way.
            File.WriteAllText(sfd.FileName, face.data!.templateData);
            return $"Saved face template ({face.data.templateLength} bytes) to {sfd.FileName}";
        }
        else
        {
            var finger = (int)_sampleIndex.Value;
            var fp = await _session.GetFingerprintAsync(enroll, finger);
            if (!fp.ok) return fp;
            using var sfd = new SaveFileDialog
            {
                FileName = $"enroll{enroll}_finger{finger}.tmpl",
                Filter = "Template files (*.tmpl)|*.tmpl|All files (*.*)|*.*"
            };
            if (sfd.ShowDialog(this) != DialogResult.OK) return "Cancelled.";
            File.WriteAllText(sfd.FileName, fp.data!.templateData);
            return $"Saved fingerprint template ({fp.data.templateLength} bytes) to {sfd.FileName}";
        }
    }

    private void UploadSampleClick(object? sender, EventArgs e) => RunAsync("Upload Sample", async () =>
    {
        if (!await EnsureConnectedAsync()) return ZkResult<bool>.Failure("Not connected");
        var enroll = (int)_sampleEnroll.Value;
        using var ofd = new OpenFileDialog { Filter = "Template files (*.tmpl)|*.tmpl|All files (*.*)|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return "Cancelled.";
        // The file's whole text is passed on as the template, with no check that it matches the
        // selected sample type.
        var data = File.ReadAllText(ofd.FileName);
        if (_sampleTypeFace.Checked)
            return await _session.SetFaceAsync(enroll, 0, data);
        var finger = (int)_sampleIndex.Value;
        return await _session.SetFingerprintAsync(enroll, finger, data);
    });

    private void DeleteSampleClick(object? sender, EventArgs e)
    {
        if (MessageBox.Show(this, "Delete this biometric sample from the device?",
                "ralbeVik Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        RunAsync("Delete Sample", async () =>
        {
            if (!await EnsureConnectedAsync()) return ZkResult<bool>.Failure("Not connected");
            var enroll = (int)_sampleEnroll.Value;
            if (_sampleTypeFace.Checked) return await _session.DeleteFaceAsync(enroll, 0);
            return await _session.DeleteFingerprintAsync(enroll, (int)_sampleIndex.Value);
        });
    }

    // -------------------------------------------------------------------
    // Synchronize names
    // -------------------------------------------------------------------

    private bool HasGateway => !string.IsNullOrWhiteSpace(_config.GatewayUrl);
    /// <summary>
    /// A direct database counts as configured only when both host and database name are set.
    /// </summary>
    private bool HasDirectDb => !string.IsNullOrWhiteSpace(_config.DbHost) && !string.IsNullOrWhiteSpace(_config.DbName);

    private void PushNamesClick(object? sender, EventArgs e) => RunAsync("Push Names to Device", PushNamesAsync);

    private async Task<object?> PushNamesAsync()
    {
        // Returns plain strings, not ZkResult failures, which Describe prints as they are.
        if (!await EnsureConnectedAsync()) return "Not connected.";
        var sn = await EnsureSerialNumberAsync();
        if (sn == null) return "Device serial number unknown — device info unavailable.";

        List<TenantEmployee> employees;
        // The gateway is tried first when set, and the database only when no gateway URL exists.
        if (HasGateway)
        {
            var (ok, assigned, error, list) = await _gateway.GetEmployeesAsync(_config.GatewayUrl, sn);
            if (!ok) return "Gateway error: " + error;
            // A successful gateway call can still report that the serial has no company
            // assignment, which stops the push.
            if (!assigned) return "This device isn't assigned to a company in attendance-portal.example yet.";
            employees = list;
        }
        else if (HasDirectDb)
        {
            var (ok, error, list) = await _db.GetEmployeesAsync(
                _config.DbHost, _config.DbPort, _config.DbName,
                _config.DbUser, _config.DbPassword);
            if (!ok) return "Database error: " + error;
            employees = list;
        }
        else
        {
            return "Set up either the database connection or the attendance-portal.example gateway first.";
        }

        // Employees with blank names are dropped so they never clear a device name; duplicate pins
        // among the rest make ToDictionary throw, which RunAsync reports as an error.
        var byPin = employees
            .Where(emp => !string.IsNullOrWhiteSpace(emp.FullName))
            .ToDictionary(emp => emp.Pin, emp => emp.FullName);

        var users = await _session.GetUsersAsync();
        if (!users.ok) return users;

        var updated = 0;
        foreach (var u in users.data!)
        {
            // Matching compares the device enroll number's decimal text with the pin, so enroll 42
            // matches pin "42" but not "0042"; users whose name already matches are skipped.
            if (byPin.TryGetValue(u.enrollNumber.ToString(), out var name) && name != u.name)
            {
                // Every other field is copied from the device user so only the name changes.
                var r = await _session.SetUserAsync(new UserEntry
                {
                    enrollNumber = u.enrollNumber,
                    name = name,
                    password = u.password,
                    privilege = u.privilege,
                    enabled = u.enabled,
                    cardNumber = u.cardNumber
                });
                // Failed writes are not reported separately; they are just left out of the updated
                // count.
                if (r.ok) updated++;
            }
        }
        return $"Updated {updated} of {users.data.Count} device user name(s) from tenant Staff Detail.";
    }

    private void PullNamesClick(object? sender, EventArgs e) => RunAsync("Pull Names from Device", async () =>
    {
        if (!await EnsureConnectedAsync()) return "Not connected.";
        var sn = await EnsureSerialNumberAsync();
        if (sn == null) return "Device serial number unknown — device info unavailable.";
        // Checked before reading users so nothing is fetched from the device when no target is
        // configured.
        if (!HasGateway && !HasDirectDb)
            return "Set up either the database connection or the attendance-portal.example gateway first.";

        // Pull names from device
        var users = await _session.GetUsersAsync();
        if (!users.ok) return users;

        var updated = 0;
        var unmatched = 0;
        // Only device users with a non-blank name are sent, one call each.
        foreach (var u in users.data!.Where(u => !string.IsNullOrWhiteSpace(u.name)))
        {
            bool success, matched;
            if (HasGateway)
            {
                (success, var assigned, matched, _) = await _gateway.UpdateEmployeeNameAsync(
                    _config.GatewayUrl, sn, u.enrollNumber.ToString(), u.name);
                // An unassigned device ends the whole pull at the first user that reports it, with
                // no summary of earlier updates.
                if (success && !assigned) return "This device isn't assigned to a company in attendance-portal.example yet.";
            }
            else
            {
                (success, matched, _) = await _db.UpdateEmployeeNameAsync(
                    _config.DbHost, _config.DbPort, _config.DbName,
                    _config.DbUser, _config.DbPassword,
                    u.enrollNumber.ToString(), u.name);
            }
            // Calls that fail are counted neither as updated nor as unmatched.
            if (success) { if (matched) updated++; else unmatched++; }
        }
        return $"Pushed {updated} device name(s) to tenant Staff Detail" +
               (unmatched > 0 ? $" ({unmatched} had no matching employee)" : "") + ".";
    });
}
