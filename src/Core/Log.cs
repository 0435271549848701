namespace SollaLin.Core;

/// <summary>A plain text log per day under DataDir\logs, which "Open logs" shows. Logging never throws.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            var dir = Path.Combine(AppInfo.DataDir, "logs");
            Directory.CreateDirectory(dir);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            // Scanners log from several threads at once; the lock keeps their lines whole.
            lock (Gate) File.AppendAllText(Path.Combine(dir, $"sollalin-{DateTime.Now:yyyyMMdd}.log"), line);
        }
        catch
        {
            // A full disk or a locked file must not take a scan or the window down with it.
        }
    }
}
