namespace SollaLin.Core;

/// <summary>Starting SollaLin with Windows (a Run value) and the scheduled scan (a Task Scheduler task).</summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string TaskName = @"SollaLin\Scheduled scan";

    /// <summary>--background starts SollaLin in the tray, without showing its window.</summary>
    public static void SetStartWithWindows(bool on)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue("SollaLin", $"\"{AppInfo.ExePath}\" --background");
            else key.DeleteValue("SollaLin", throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Warn("Couldn't change start with Windows: " + ex.Message); }
    }

    /// <summary>
    /// Creates, changes or removes the task that starts SollaLin with --scheduled-scan. Returns
    /// what went wrong, or null.
    /// </summary>
    public static string? SetSchedule(string schedule)
    {
        try
        {
            var schtasks = Proc.System32("schtasks.exe");
            ProcResult r;
            if (schedule == "off")
            {
                // Nothing to remove when the task was never made.
                if (Proc.Run(schtasks, ["/Query", "/TN", TaskName], TimeSpan.FromSeconds(30)).ExitCode != 0) return null;
                r = Proc.Run(schtasks, ["/Delete", "/TN", TaskName, "/F"], TimeSpan.FromSeconds(30));
            }
            else
            {
                // Midday, when a PC is most likely on; /F replaces an existing task with the new timing.
                r = Proc.Run(schtasks,
                    ["/Create", "/TN", TaskName, "/TR", $"\"{AppInfo.ExePath}\" --scheduled-scan",
                     "/SC", schedule == "weekly" ? "WEEKLY" : "DAILY", "/ST", "12:00", "/F"],
                    TimeSpan.FromSeconds(30));
            }
            if (r.ExitCode == 0) return null;
            Log.Warn($"schtasks exited {r.ExitCode}: {r.Output.Trim()}");
            return "Windows couldn't change the scheduled scan: " + r.Output.Trim();
        }
        catch (Exception ex)
        {
            Log.Warn("Couldn't change the scheduled scan: " + ex.Message);
            return "Windows couldn't change the scheduled scan: " + ex.Message;
        }
    }
}
