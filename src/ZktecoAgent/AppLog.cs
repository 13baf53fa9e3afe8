namespace ZktecoAgent;

public static class AppLog
{
    private static readonly object Lock = new();
    private const long MaxBytes = 2 * 1024 * 1024; // 2 MB, then start fresh

    private static string LogPath => Path.Combine(AgentConfig.ConfigDir, "agent.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message}: {ex}");

    /// <summary>
    /// The log's last <paramref name="maxChars"/> characters. Opens the file with FileShare.ReadWrite
    /// so it can be read while the logger writes to it.
    /// </summary>
    public static string ReadTail(int maxChars = 30_000)
    {
        // Takes the same lock as Write, so a read never sees a half-written line from this
        // process.
        lock (Lock)
        {
            try
            {
                using var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs);
                var text = sr.ReadToEnd();
                // E.g. a 50,000-character log returns its final 30,000 characters.
                return text.Length <= maxChars ? text : text[^maxChars..];
            }
            catch { return "(no log yet)"; }
        }
    }

    /// <summary>Deletes the log; the next line starts a fresh file.</summary>
    public static void Clear()
    {
        lock (Lock) { try { File.Delete(LogPath); } catch { } }
    }

    private static void Write(string level, string message)
    {
        lock (Lock)
        {
            try
            {
                // The folder may not exist yet on first run.
                Directory.CreateDirectory(AgentConfig.ConfigDir);
                // Past 2 MB the whole file is deleted before the next line is written. Older lines
                // are dropped, not rotated, so the file stays near MaxBytes plus one line.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxBytes)
                    File.Delete(LogPath);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
            catch { /* logging must never crash the agent */ }
        }
    }
}
