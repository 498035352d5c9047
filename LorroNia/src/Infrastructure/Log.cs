namespace LorroNia.Infrastructure;

/// <summary>
/// A plain text log, one file a day (log-2026-12-14.txt). Callers come from pool threads as well
/// as the UI thread, so every write takes a lock.
/// </summary>
public static class Log
{
    const int KeepDays = 14;
    static readonly Lock Gate = new();

    public static string Folder => AppPaths.LogFolder;

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);
    public static void Error(string message, Exception? ex) => Write("ERROR", message, ex);

    /// <summary>Deletes the files older than two weeks.</summary>
    public static void Cleanup()
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            var cutoff = DateTime.Now.AddDays(-KeepDays);
            foreach (var file in Directory.EnumerateFiles(Folder, "log-*.txt"))
                if (File.GetLastWriteTime(file) < cutoff) File.Delete(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static void Write(string level, string message, Exception? ex)
    {
        var now = DateTime.Now;
        var line = $"{now:HH:mm:ss.fff} {level} {message}{(ex is null ? "" : Environment.NewLine + ex)}{Environment.NewLine}";
        // A log that can't be written must never take the app down with it.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"log-{now:yyyy-MM-dd}.txt"), line);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
