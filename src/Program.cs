using SollaLin.Core;
using SollaLin.Scanning;
using SollaLin.UI;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace SollaLin;

internal static class Program
{
    private static Mutex? _instanceMutex;

    [STAThread]
    private static int Main(string[] args)
    {
        var first = args.FirstOrDefault() ?? string.Empty;

        // Elevated helper re-entry point.
        if (first == "--elevated-fix")
            return SollaLin.Fixes.Elevation.HelperMain(args);

        // Needs the output path as a second argument; without one this falls through to a normal
        // launch.
        if (first == "--scan-json" && args.Length > 1)
        {
            // Runs a scan headless and hands the result back in a file.
            var result = ScanEngine.RunAsync("cli").GetAwaiter().GetResult();
            System.IO.File.WriteAllText(args[1], Core.Json.Serialize(result), System.Text.Encoding.UTF8);
            return 0;
        }

        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Core.Log.Error("UI thread exception", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Core.Log.Error("Unhandled exception", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Core.Log.Error("Unobserved task exception", e.Exception);
            // Marks the exception as observed after logging it, so it doesn't escalate.
            e.SetObserved();
        };

        // Writes settings back at startup, so the settings file is present after the first run.
        Settings.Current.Save();

        // The mutex name reuses the per-user pipe name, so each account gets its own single
        // instance.
        _instanceMutex = new Mutex(true, "Local\\" + PipeName, out var createdNew);
        if (!createdNew)
        {
            // Maps the launch mode to a pipe message; a plain launch asks the running instance to
            // show its window.
            SendToRunningInstance(first == "--scheduled-scan" ? "scheduled-scan"
                                : first == "--background"     ? "noop"
                                                              : "show");
            return 0;
        }

        try
        {
            if (first == "--scheduled-scan")
            {
                Application.Run(new HeadlessScanContext());
                if (HeadlessScanContext.LaunchAppOnExit)
                {
                    // The user asked for the window during the headless run — release
                    // the single-instance mutex first so the new process doesn't meet
                    // us and get told to quit.
                    _instanceMutex.ReleaseMutex(); _instanceMutex.Dispose(); _instanceMutex = null;
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppInfo.ExePath) { UseShellExecute = false });
                }
                return 0;
            }

            Log.Info($"SollaLin {AppInfo.Version} starting ({(AppInfo.IsAdmin ? "admin" : "standard")}, mode '{first}')");
            Application.Run(new MainForm(startHidden: first == "--background"));
            return 0;
        }
        finally
        {
            // Null when the mutex was already released for the relaunch, so it isn't released
            // twice.
            _instanceMutex?.ReleaseMutex();
        }
    }

    /// <summary>A second launch (double-clicked exe, or the schedule task firing) hands its
    /// intent to the running instance over the local pipe and exits.</summary>
    private static void SendToRunningInstance(string message)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 3 seconds for the running instance; on timeout the message is logged and
            // dropped, and this launch still exits.
            pipe.Connect(3000);
            var buf = Encoding.UTF8.GetBytes(message);
            pipe.Write(buf, 0, buf.Length);
        }
        catch (Exception ex) { Log.Warn("Couldn't reach the running instance: " + ex.Message); }
    }

    // Per-user, so two accounts on one PC don't share or squat on the same pipe name.
    public static string PipeName { get; } =
        "SollaLin-" + (CurrentSid() ?? Environment.UserName);

    // Mono has no Windows identity and throws; the user name is per user there too.
    private static string? CurrentSid()
    {
        try { return WindowsIdentity.GetCurrent().User?.Value; }
        catch (NotImplementedException) { return null; }
    }
}
