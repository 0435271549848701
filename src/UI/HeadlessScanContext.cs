namespace SollaLin.UI;

/// <summary>Tray-only lifetime for a scheduled scan: no window, clears its balloons when done.</summary>
public sealed class HeadlessScanContext : ApplicationContext
{
    public static bool LaunchAppOnExit { get; private set; }

    private readonly NotifyIcon _icon = new()
    {
        Icon = AppIcon.Load(),
        Text = "SollaLin",
        Visible = false,
    };

    public HeadlessScanContext()
    {
        // Started once the message loop runs: a run with nothing to do ends synchronously, and an
        // ExitThread before Application.Run would leave the loop waiting for ever.
        EventHandler? start = null;
        start = (_, _) => { Application.Idle -= start; _ = RunAsync(); };
        Application.Idle += start;
    }

    private async Task RunAsync()
    {
        List<Notice> notices;
        try { notices = await BackgroundWork.ScheduledScanAsync(); }
        catch (Exception ex)
        {
            Core.Log.Error("Scheduled scan failed", ex);
            notices = [];
        }

        if (notices.Count == 0)
        {
            // Nothing to show, so the tray icon never becomes visible.
            ExitThread();
            return;
        }

        // Only the first notice is shown; others collected in the same run are dropped.
        var notice = notices[0];
        _icon.Visible = true;
        _icon.BalloonTipClicked += (_, _) =>
        {
            // Read after exit to decide whether to open the app, so it is set before ExitThread.
            LaunchAppOnExit = true;
            ExitThread();
        };
        _icon.ShowBalloonTip(10000, notice.Title, notice.Text, ToolTipIcon.Warning);

        // Leave the balloon up, then remove the icon - no lingering tray entry.
        await Task.Delay(TimeSpan.FromSeconds(30));
        ExitThread();
    }

    protected override void ExitThreadCore()
    {
        // Hidden before disposal so the icon is removed from the tray rather than lingering.
        _icon.Visible = false;
        _icon.Dispose();
        base.ExitThreadCore();
    }
}
