using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace ZktecoAgent;

public enum UpdateStatus
{
    UpToDate,
    Updating,
    Failed
}

public sealed record UpdateCheckResult(UpdateStatus Status, string Message);

/// <summary>The latest published release: its version and its release notes.</summary>
public sealed record LatestRelease(Version Version, string? Notes);

/// <summary>
/// Updater. <see cref="CheckAndApplyAsync"/> drives the whole pipeline: Inno installs hand the
/// install to a scheduled updater task; Velopack installs check, download and apply-and-restart.
/// </summary>
public static class AgentUpdater
{
    /// <summary>Repo whose GitHub Releases host agent builds.</summary>
    private const string ReleasesRepoUrl = "https://github.com/example-vendor/zkteco-agent-releases";
    /// <summary>Running version as Major.Minor.Build.</summary>
    public static Version CurrentVersion
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            // An unset Build (-1) becomes 0 and Revision is dropped, e.g. 1.2 reads as 1.2.0.
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        }
    }

    /// <summary>Build timestamp from the assembly metadata, or null when it is not set.</summary>
    public static string? BuildDate => Assembly.GetExecutingAssembly()
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "BuildDate")?.Value;

    /// <summary>The latest.json asset of the newest release, shared by every version check.</summary>
    private const string LatestManifestUrl =
        "https://github.com/example-vendor/zkteco-agent-releases/releases/latest/download/latest.json";

    /// <summary>The Task Scheduler task that performs the install.</summary>
    private const string UpdaterTaskName = "ZKTeco Agent Updater";

    /// <summary>
    /// The in-flight or most recent run; read and replaced only under RunGate.
    /// </summary>
    private static Task<UpdateCheckResult>? _running;

    /// <summary>True when installed by the Inno Setup installer (its uninstaller sits beside the app).</summary>
    private static bool IsInnoInstall =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"));

    /// <summary>
    /// Performs a full update check and, on the update path, download, stage and
    /// restart. Concurrent callers share one in-flight check.
    /// </summary>
    public static Task<UpdateCheckResult> CheckAndApplyAsync(Action? beforeRestart = null)
    {
        lock (RunGate)
        {
            // While a run is in progress, callers get that same task and their own beforeRestart
            // is ignored. A finished run is replaced, so a later call starts a fresh check.
            return _running is { IsCompleted: false }
                ? _running
                : _running = RunAsync(beforeRestart);
        }
    }

    private static async Task<UpdateCheckResult> RunAsync(Action? beforeRestart)
    {
        // Inno install: hand the install over to the scheduled updater task.
        if (IsInnoInstall)
            return await CheckViaUpdaterTaskAsync();

        // Velopack: updates only work on an installed copy.
        var mgr = VelopackManager.Value;
        if (!mgr.IsInstalled)
        {
            AppLog.Info("Update check skipped — not an installed copy");
            return new UpdateCheckResult(UpdateStatus.Failed,
                "Updates only work on an installed copy of ralbeVik Agent.");
        }

        UpdateInfo? info;
        try
        {
            info = await mgr.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Update check failed", ex);
            return new UpdateCheckResult(UpdateStatus.Failed, $"Could not check for updates: {ex.Message}");
        }

        // Null means no newer release.
        if (info is null) return UpToDate();

        try
        {
            AppLog.Info($"Update {info.TargetFullRelease.Version} found — downloading");
            // Prefetch the package with parallel range requests.
            try { await PrefetchPackageAsync(info.TargetFullRelease); }
            catch (Exception ex) {
                AppLog.Error("Parallel download failed", ex);
                // An I/O failure ends the check; other failures fall back to the SDK download.
                if (ex is IOException)
                    return new UpdateCheckResult(UpdateStatus.Failed,
                        $"Update download did not finish: {ex.Message}");
            }
            // The SDK reuses a staged package whose checksum matches.
            try {
                await mgr.DownloadUpdatesAsync(info);
            } catch (Exception ex) when (ex.Message.Contains("exclusive lock", StringComparison.OrdinalIgnoreCase)) {
                // The package lock was busy — retry once after a pause.
                AppLog.Info("Update lock busy — retrying in 15 s");
                await Task.Delay(TimeSpan.FromSeconds(15));
                // A second lock failure goes to the outer catch and ends the check as Failed.
                await mgr.DownloadUpdatesAsync(info);
            }
            AppLog.Info("Update downloaded — restarting to apply");
            // beforeRestart runs only after a completed download, right before restart; no failure
            // path calls it.
            beforeRestart?.Invoke();
            mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
            return new UpdateCheckResult(UpdateStatus.Updating,
                $"Updating to version {info.TargetFullRelease.Version}…");
        }
        catch (Exception ex)
        {
            AppLog.Error("Update download/apply failed", ex);
            return new UpdateCheckResult(UpdateStatus.Failed, $"Update download failed: {ex.Message}");
        }
    }

    /// <summary>Reports cumulative (downloaded, total) bytes of the package download.</summary>
    public static event Action<long, long>? DownloadProgress;

    /// <summary>
    /// Downloads the package in parallel chunks and stages it at packages/{FileName}, where the
    /// SDK finds it. Does nothing when there is no packages folder or the package is already staged.
    /// </summary>
    private static async Task PrefetchPackageAsync(VelopackAsset asset)
    {
        // The trim makes Parent the folder above the app directory, which is where packages lives.
        var current = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = current.Parent?.FullName;
        var packages = root is null ? null : Path.Combine(root, "packages");
        if (packages is null || !Directory.Exists(packages) || string.IsNullOrEmpty(asset.FileName)) return;

        var dest = Path.Combine(packages, asset.FileName);
        if (File.Exists(dest)) return;                        // Already staged: nothing to fetch.

        // Downloads land in the per-user folder first; only a verified file is moved into
        // packages.
        var dl = Path.Combine(AgentConfig.ConfigDir, "downloads");
        Directory.CreateDirectory(dl);
        // Drop partial downloads of other packages first.
        foreach (var stale in Directory.GetFiles(dl).Where(f => !Path.GetFileName(f).StartsWith(
                     asset.FileName, StringComparison.OrdinalIgnoreCase)))
            try { File.Delete(stale); } catch { }
        var tmp = Path.Combine(dl, asset.FileName);
        var url = $"{ReleasesRepoUrl}/releases/download/v{asset.Version}/{asset.FileName}";
        // Fetch when the temp file is absent or its .parts companion is present; a lone temp file
        // is hashed again, not downloaded again.
        if (!File.Exists(tmp) || File.Exists(tmp + ".parts"))
            await ChunkDownloader.DownloadAsync(url, tmp,
                (d, t) => DownloadProgress?.Invoke(d, t), 8);

        using (var sha = SHA256.Create())
        {
            using var fs = File.OpenRead(tmp);
            // ToHexString gives uppercase, so the comparison ignores case. An empty expected hash
            // skips verification.
            var hex = Convert.ToHexString(sha.ComputeHash(fs));
            // A mismatching file must not be staged.
            if (!string.IsNullOrEmpty(asset.SHA256) &&
                !hex.Equals(asset.SHA256, StringComparison.OrdinalIgnoreCase))
            {
                // Close the stream first; on Windows an open handle makes the delete fail.
                fs.Close();
                File.Delete(tmp);
                throw new InvalidDataException($"Checksum mismatch for {asset.FileName}");
            }
        }

        File.Move(tmp, dest, overwrite: true);                // Staged: the SDK reuses it as-is.
        // Size is in bytes, e.g. 52428800 / 1048576 = 50.0 MB.
        AppLog.Info($"Downloaded {asset.FileName} ({asset.Size / 1048576.0:0.0} MB)");
    }

    /// <summary>Version of the latest published release, or null if the release manifest could not be read.</summary>
    public static async Task<Version?> GetLatestVersionAsync()
    {
        try { return await FetchLatestVersionAsync(); }
        catch (Exception ex)
        {
            AppLog.Info("Latest-version check failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Like <see cref="GetLatestVersionAsync"/> but also carries the release notes.</summary>
    public static async Task<LatestRelease?> GetLatestReleaseAsync()
    {
        try { return await FetchLatestAsync(); }
        catch (Exception ex)
        {
            AppLog.Info("Latest-version check failed: " + ex.Message);
            return null;
        }
    }

    private static async Task<Version> FetchLatestVersionAsync()
        => (await FetchLatestAsync()).Version;

    /// <summary>Reads `latest.json`: the version and, when given as a string, the notes.</summary>
    private static async Task<LatestRelease> FetchLatestAsync()
    {
        // Strip a leading byte-order mark so it is not read as part of the JSON text.
        using var doc = JsonDocument.Parse((await Http.GetStringAsync(LatestManifestUrl)).TrimStart('\uFEFF'));
        var root = doc.RootElement;
        string? notes = root.TryGetProperty("notes", out var ns) && ns.ValueKind == JsonValueKind.String
            ? ns.GetString()
            : null;
        // A missing, non-string or unparsable version throws; every caller catches it.
        return new LatestRelease(
            Version.Parse(root.GetProperty("version").GetString()!),
            string.IsNullOrWhiteSpace(notes) ? null : notes.Trim());
    }

    /// <summary>The file that records a requested update (version and request time).</summary>
    public static string UpdateRequestFile => Path.Combine(AgentConfig.ConfigDir, "update-request.txt");

    /// <summary>
    /// Writes the update request file and starts the Task Scheduler task `ZKTeco Agent Updater`,
    /// which performs the install.
    /// </summary>
    private static async Task<UpdateCheckResult> CheckViaUpdaterTaskAsync()
    {
        Version latest;
        try { latest = await FetchLatestVersionAsync(); }
        catch (Exception ex)
        {
            AppLog.Error("Update check failed", ex);
            return new UpdateCheckResult(UpdateStatus.Failed, $"Could not check for updates: {ex.Message}");
        }
        if (latest <= CurrentVersion) return UpToDate();

        AppLog.Info($"Update {latest} found — starting the \"{UpdaterTaskName}\" task to install it");
        try
        {
            Directory.CreateDirectory(AgentConfig.ConfigDir);
            // Two lines: the target version, then the local request time in sortable form.
            await File.WriteAllTextAsync(UpdateRequestFile, $"{latest}\r\n{DateTime.Now:s}\r\n");

            // The task name is quoted because it contains spaces.
            var run = new ProcessStartInfo("schtasks.exe", $"/Run /TN \"{UpdaterTaskName}\"")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var proc = Process.Start(run)!;
            // Stderr is read before waiting; on a non-zero exit code its text becomes the error
            // message.
            var err = await proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
            if (proc.ExitCode != 0) throw new InvalidOperationException(err.Trim());
        }
        catch (Exception ex)
        {
            AppLog.Error("Could not start the updater task", ex);
            return new UpdateCheckResult(UpdateStatus.Failed,
                $"Version {latest} is available, but the automatic updater could not be started " +
                $"({ex.Message}). It will retry on its own within 4 hours — or install the latest " +
                $"ZktecoAgentSetup.exe once by hand.");
        }
        // Updating here only means the task was started; the install itself runs outside this
        // process.
        return new UpdateCheckResult(UpdateStatus.Updating,
            $"Installing version {latest} — ralbeVik Agent will close and restart by itself in a minute or two.");
    }

    private static UpdateCheckResult UpToDate() =>
        new(UpdateStatus.UpToDate, $"ralbeVik Agent is up to date (version {CurrentVersion}).");

    private static HttpClient CreateHttpClient()
    {
        var http = NetHelper.CreateClient(null, TimeSpan.FromSeconds(30));
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"ZktecoAgent/{CurrentVersion}");
        return http;
    }

    /// <summary>
    /// One shared client for all manifest requests; its User-Agent carries the running version.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    // Built lazily: the manager is only created when a Velopack update check runs.
    private static readonly Lazy<UpdateManager> VelopackManager = new(() => new UpdateManager(
        new GithubSource(ReleasesRepoUrl, null, prerelease: false),
        null,
        null));
    private static readonly object RunGate = new();
}
