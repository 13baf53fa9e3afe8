namespace ZktecoAgent;

/// <summary>
/// Tray-only application context: no main window — right-click the tray icon for Settings,
/// Sync Now, updates and Exit.
/// </summary>
public sealed class TrayContext : ApplicationContext
{
    private readonly AgentConfig _config;
    private readonly SyncEngine _syncEngine;
    private readonly NotifyIcon _trayIcon;
    private readonly ShutdownListenerWindow _shutdownListener;
    private UpdatePopup? _updatePopup;
    private bool _driverRegistered;
    private ToolStripMenuItem? _registerDriverMenuItem;
    private bool _exiting;
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 3_600_000 }; // hourly
    private DateTime _snoozedUntil = DateTime.MinValue;

    // Suppress repeat balloons for the same device+status within the cooldown, so a device that
    // stays down for hours doesn't fire the Windows notification sound on every sync tick.
    private static readonly TimeSpan BalloonCooldown = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Keyed by device Id. An entry is removed once the device leaves Offline or Push failed, so
    /// the next failure shows a balloon at once.
    /// </summary>
    private readonly Dictionary<string, (string Status, DateTime At)> _lastBalloon = new();

    public TrayContext(bool driverRegistered)
    {
        _driverRegistered = driverRegistered;
        _config = AgentConfig.Load();
        // The Run entry is rewritten from config on every launch, so the registry follows the
        // saved setting.
        StartupManager.SetEnabled(_config.StartWithWindows);

        // Windows shutdown or restart routes through the same exit path as the Exit menu item.
        _shutdownListener = new ShutdownListenerWindow(ExitApp);

        _syncEngine = new SyncEngine(_config);
        _syncEngine.DeviceStatusChanged += OnDeviceStatusChanged;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Settings", null, (_, _) => OpenSettings());
        // A click during a running tick returns without syncing, because the engine skips
        // overlapping ticks.
        menu.Items.Add("Sync Now", null, async (_, _) => await _syncEngine.SyncNowAsync());
        menu.Items.Add("Check for Updates", null, async (_, _) => await CheckForUpdateAsync(silent: false));
        _registerDriverMenuItem = new ToolStripMenuItem(
            "Register ZKTeco Driver…", null,
            async (_, _) => await RetryDriverRegistrationAsync())
        {
            Visible = !_driverRegistered
        };
        menu.Items.Add(_registerDriverMenuItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());
        // The strip's handle is made here on the UI thread, so InvokeRequired is true on the sync
        // thread even before the menu is first opened.
        _ = menu.Handle;

        _trayIcon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
            Text = "ralbeVik Agent",
            Visible = true,
            ContextMenuStrip = menu
        };
        _trayIcon.DoubleClick += (_, _) => OpenSettings();

        AppLog.Info("ralbeVik Agent started");
        _syncEngine.Start();
        UpdateTooltip();

        if (!_driverRegistered)
        {
            ShowBalloon(
                "ZKTeco driver not installed",
                "The ZKTeco device driver could not be installed automatically. Right-click this icon and choose \"Register ZKTeco Driver…\" to try again.",
                ToolTipIcon.Warning);
        }

        _updateTimer.Tick += async (_, _) => await CheckForUpdateAsync(silent: true);
        _updateTimer.Start();
        // Also check once, shortly after launch (not only on the first hourly tick).
        var initialCheck = new System.Windows.Forms.Timer { Interval = 30_000 };
        initialCheck.Tick += async (_, _) =>
        {
            initialCheck.Stop();
            initialCheck.Dispose();
            await CheckForUpdateAsync(silent: true);
        };
        initialCheck.Start();
    }

    /// <summary>
    /// Silent (background timer): shows a small topmost popup with Install/Postpone only when a
    /// newer version exists — only one at a time, and nothing while snoozed or already open.
    /// Manual (tray menu click): checks and applies an available update.
    /// </summary>
    private async Task CheckForUpdateAsync(bool silent)
    {
        if (!silent)
        {
            await ApplyUpdateAsync(silent: false);
            return;
        }

        // Silent checks do nothing while a popup is open, during exit, or while snoozed.
        if (_updatePopup is not null || _exiting || DateTime.Now < _snoozedUntil)
        {
            return;
        }
        var latest = await AgentUpdater.GetLatestReleaseAsync();
        // State is checked again after the await, because a popup or exit can begin while the
        // release query runs.
        if (latest is null || latest.Version <= AgentUpdater.CurrentVersion || _updatePopup is not null || _exiting)
        {
            return;
        }

        AppLog.Info($"Update {latest.Version} available — showing the update popup");
        _updatePopup = new UpdatePopup(AgentUpdater.CurrentVersion, latest);
        _updatePopup.Decided += async install =>
        {
            if (install)
            {
                AppLog.Info($"Installing update {latest.Version}");
                await ApplyUpdateAsync(silent: true);
            }
            else
            {
                // Postponing snoozes silent checks for one hour; the hourly timer may still tick
                // during that hour but returns early.
                _snoozedUntil = DateTime.Now.AddHours(1);
                AppLog.Info($"Update {latest.Version} postponed until {_snoozedUntil:HH:mm}");
                // 3,605,000 ms is one hour plus 5 seconds, so this fires just after the snooze
                // expires and the Now < _snoozedUntil check passes.
                var again = new System.Windows.Forms.Timer { Interval = 3_605_000 };
                again.Tick += async (_, _) =>
                {
                    again.Stop();
                    again.Dispose();
                    await CheckForUpdateAsync(silent: true);
                };
                again.Start();
            }
        };
        _updatePopup.FormClosed += (_, _) =>
        {
            // Clearing the field lets a later check open a new popup.
            _updatePopup?.Dispose();
            _updatePopup = null;
        };
        _updatePopup.Show();
        _updatePopup.Activate();
    }

    private async Task ApplyUpdateAsync(bool silent)
    {
        var result = await AgentUpdater.CheckAndApplyAsync(() =>
        {
            // The updater calls this when it proceeds, hiding the icon. The Visible check below
            // then suppresses the balloon.
            _trayIcon.Visible = false;
        });
        if (result.Status == UpdateStatus.Updating)
        {
            if (_trayIcon.Visible)
            {
                ShowBalloon("ralbeVik Agent update", result.Message, ToolTipIcon.Info);
            }
        }
        else if (silent)
        {
            if (result.Status == UpdateStatus.Failed)
            {
                ShowBalloon("ralbeVik Agent update failed", result.Message, ToolTipIcon.Warning);
            }
        }
        else
        {
            MessageBox.Show(
                result.Message, "ralbeVik Agent", MessageBoxButtons.OK,
                result.Status == UpdateStatus.Failed ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
    }

    private void OpenSettings()
    {
        using var form = new SettingsForm(_config, _syncEngine);
        form.ExitRequested += ExitApp;
        form.ShowDialog();
    }

    private void OnDeviceStatusChanged(DeviceConfig device)
    {
        // DeviceStatusChanged can arrive on a background thread, so it is marshalled onto the UI
        // thread through the menu strip's control. A missing strip runs the handler directly.
        if (_trayIcon.ContextMenuStrip?.InvokeRequired == true)
        {
            _trayIcon.ContextMenuStrip.BeginInvoke(() => OnDeviceStatusChanged(device));
            return;
        }
        UpdateTooltip();
        MaybeShowIssueBalloon(device);
    }

    /// <summary>
    /// Surfaces agent problems (device offline, server rejected the push) as a Windows
    /// notification. Balloons require Windows notifications to be enabled to appear at all.
    /// </summary>
    private void MaybeShowIssueBalloon(DeviceConfig device)
    {
        if (device.Status != "Offline" && device.Status != "Push failed")
        {
            _lastBalloon.Remove(device.Id);
            return;
        }
        // A repeat of the same status is suppressed for 10 minutes: failures at 0 and 5 minutes
        // show one balloon, and one at 11 minutes shows another. A change from Offline to Push
        // failed shows at once.
        if (_lastBalloon.TryGetValue(device.Id, out var last) && last.Status == device.Status
            && DateTime.UtcNow - last.At < BalloonCooldown)
        {
            return;
        }
        _lastBalloon[device.Id] = (device.Status, DateTime.UtcNow);

        if (device.Status == "Offline")
        {
            ShowBalloon("Device not connected", $"{device.Name}: Device is not connected, check the Device network.", ToolTipIcon.Warning);
            return;
        }

        var (title, body) = DescribePushFailure(device.LastError);
        ShowBalloon(title, device.Name + ": " + body, ToolTipIcon.Warning);
    }

    /// <summary>
    /// Turns an HTTP failure message into plain-language guidance (HTTP 502/503/504 are a server
    /// restarting or momentarily busy — retried automatically on the next sync).
    /// </summary>
    private static (string Title, string Body) DescribePushFailure(string? error)
    {
        // Only messages that start with "HTTP " and three digits count as server responses;
        // anything else, including null, is a connection issue.
        var match = System.Text.RegularExpressions.Regex.Match(error ?? "", @"^HTTP (\d{3})");
        if (!match.Success)
        {
            return ("Server connection issue",
                "Could not connect to the Server, check the internet connection or ask your Suppliers.");
        }
        var code = match.Groups[1].Value;
        // error is non-null here, since "" cannot match. The detail is capped at 120 characters to
        // keep the balloon short.
        var detail = error!.Length > 120 ? error[..120] : error;
        return code switch
        {
            "401" or "403" => ("Server rejected the agent",
                "Agent sign-in/key not accepted. Sign in again in Settings, or ask your Suppliers. (" + detail + ")"),
            "413" => ("Server rejected the upload", "Too many logs in one upload (HTTP 413). Ask your Suppliers. (" + detail + ")"),
            "429" => ("Server busy", "Too many requests (HTTP 429). It will retry automatically."),
            "503" or "502" or "504" => ("Server temporarily unavailable",
                "The Server is restarting or busy (HTTP " + code + "). It will retry automatically."),
            _ => ("Server error", detail),
        };
    }

    private void ShowBalloon(string title, string message, ToolTipIcon icon = ToolTipIcon.Warning)
    {
        _trayIcon.BalloonTipTitle = title;
        _trayIcon.BalloonTipText = message;
        _trayIcon.BalloonTipIcon = icon;
        _trayIcon.ShowBalloonTip(10_000);
    }

    private async Task RetryDriverRegistrationAsync()
    {
        if (_registerDriverMenuItem is not null) _registerDriverMenuItem.Enabled = false;
        try
        {
            // Registration runs off the UI thread so the tray stays responsive. The menu item is
            // disabled meanwhile to prevent a second concurrent attempt.
            var ok = await Task.Run(ZkDriverManager.EnsureRegistered);
            _driverRegistered = ok;
            if (_registerDriverMenuItem is not null) _registerDriverMenuItem.Visible = !_driverRegistered;
            ShowBalloon(
                "ralbeVik Agent",
                ok ? "ZKTeco driver registered successfully." : "ZKTeco driver registration failed — see the Logs page in Settings.",
                ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
        }
        finally
        {
            if (_registerDriverMenuItem is not null) _registerDriverMenuItem.Enabled = true;
        }
    }

    private void UpdateTooltip()
    {
        int enabled = _config.Devices.Count(d => d.Enabled);
        int ok = _config.Devices.Count(d => d.Enabled && d.Status == "OK");
        string text = enabled == 0
            ? "ralbeVik Agent — no devices configured"
            : $"ralbeVik Agent — {ok}/{enabled} device(s) OK";
        // The tooltip is capped at 63 characters.
        _trayIcon.Text = text.Length > 63 ? text[..63] : text;
    }

    private void ExitApp()
    {
        // Exit can come from the menu, Settings or the end of the Windows session. Only the first
        // call proceeds.
        if (_exiting)
        {
            return;
        }
        _exiting = true;
        _trayIcon.Visible = false;
        _updatePopup?.Close();
        _updateTimer.Stop();
        _updateTimer.Dispose();
        // The sync timer stops and the STA thread is disposed before the message loop ends.
        _syncEngine.Dispose();
        _shutdownListener.Dispose();
        AppLog.Info("ralbeVik Agent exiting");
        ExitThread();
    }
}

/// <summary>
/// Invisible window that listens for Windows shutdown/restart so the agent can exit cleanly.
/// </summary>
internal sealed class ShutdownListenerWindow : NativeWindow, IDisposable
{
    private const int WM_QUERYENDSESSION = 0x0011;
    private const int WM_ENDSESSION = 0x0016;

    private readonly Action _onShutdown;

    public ShutdownListenerWindow(Action onShutdown)
    {
        _onShutdown = onShutdown;
        CreateHandle(new CreateParams { Caption = "ZktecoAgent-ShutdownListener" });
    }

    protected override void WndProc(ref Message m)
    {
        // Default handling runs first. Only WM_ENDSESSION with a nonzero wParam, the session really
        // ending, triggers exit: after WM_QUERYENDSESSION another program may still cancel it.
        base.WndProc(ref m);
        if (m.Msg == WM_ENDSESSION && m.WParam != IntPtr.Zero)
        {
            _onShutdown();
        }
    }

    public void Dispose()
    {
        // Mono's X11 backend takes every window for a control's and throws on a plain NativeWindow;
        // the window then goes with the process.
        try { DestroyHandle(); } catch (InvalidCastException) { }
    }
}
