/*
 * Runs the app's single window: a WebView2 control showing the web UI from a virtual host mapped
 * to the UI folder, plus a tray icon, a six-hour refresh timer and a named-pipe listener for later
 * launches. The constructor wires the tray, timer, account event and pipe. The WebView is set up
 * once, either from OnLoad or early from SetVisibleCore when started hidden. Background callbacks
 * reach the UI thread through BeginInvokeSafe, and the token cancelled in OnFormClosing stops the
 * pipe loop.
 */
using System.IO.Pipes;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SollaLin.Core;

namespace SollaLin.UI;

/// <summary>
/// The only window. Hosts the web UI from a virtual https://app.sollalin.local origin
/// that maps to the UI folder on disk - no server, no open port.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// The same host is used for the folder mapping, the navigation filter and the start URL, so
    /// all three must stay in step.
    /// </summary>
    public const string UiHost = "app.sollalin.local";

    private readonly Bridge _bridge;
    private readonly WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(6, 7, 12),
    };
    private readonly NotifyIcon _tray = new();
    /// <summary>
    /// 6 × 60 × 60 × 1000 = 21,600,000 ms, so the timer fires every six hours.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 6 * 60 * 60 * 1000 };

    /// <summary>
    /// Set by Quit and by a failed WebView start, so OnFormClosing really closes instead of hiding
    /// to the tray.
    /// </summary>
    private bool _reallyExit;
    private bool _startHidden;
    /// <summary>
    /// Both SetVisibleCore and OnLoad can start initialisation. This flag makes the second call
    /// return at once.
    /// </summary>
    private bool _webInitStarted;
    /// <summary>
    /// The page named by the last notice. It is opened when the balloon is clicked and cleared by
    /// ShowFromTray.
    /// </summary>
    private string? _pendingPage;
    /// <summary>
    /// Cancelled when the form truly closes, which ends the pipe server's wait, read and loop.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();

    public MainForm(bool startHidden)
    {
        _startHidden = startHidden;

        Text = "SollaLin";
        Icon = AppIcon.Load();
        MinimumSize = new Size(960, 640);
        Size = new Size(1180, 780);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(6, 7, 12);

        Controls.Add(_web);
        _bridge = new Bridge(this, _web);

        _tray.Icon = Icon;
        _tray.Text = "SollaLin";
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => ShowFromTray();
        _tray.BalloonTipClicked += (_, _) => ShowFromTray(_pendingPage);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open SollaLin", null, (_, _) => ShowFromTray());
        // Shows the home page first so the UI is on the page that handles the scan command it is
        // about to receive.
        menu.Items.Add("Scan now", null, (_, _) => { ShowFromTray("home"); _bridge.Emit("command", new { action = "scan" }); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => { _reallyExit = true; Close(); });
        _tray.ContextMenuStrip = menu;

        // PeriodicAsync returns at once when nobody is signed in, so ticks cost nothing while
        // signed out.
        _refreshTimer.Tick += async (_, _) => await PeriodicAsync();
        _refreshTimer.Start();

        // The event may fire on a background thread, so the session update is marshalled to the UI
        // thread before it reaches the bridge.
        Account.AccountService.Changed += () => BeginInvokeSafe(() => _bridge.Emit("session", _bridge.SessionState()));

        StartPipeServer();
    }

    protected override void SetVisibleCore(bool value)
    {
        if (_startHidden && !IsHandleCreated)
        {
            // Autostart: build the WebView off-screen so the tray appears immediately
            // and the UI is ready the moment it's first shown.
            CreateHandle();
            // Forcing value to false keeps the window hidden while the handle exists, which the
            // WebView needs to initialise.
            value = false;
            _ = InitWebViewAsync();
        }

        base.SetVisibleCore(value);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        await InitWebViewAsync();
    }

    private async Task InitWebViewAsync()
    {
        if (_webInitStarted)
        {
            return;
        }

        _webInitStarted = true;

        try
        {
            // WebView2 profile data is kept in the app's own data folder under "WebView2".
            var env = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: Path.Combine(AppInfo.DataDir, "WebView2"),
                options: new CoreWebView2EnvironmentOptions("--disable-features=msSmartScreenProtection"));
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Without the runtime the window cannot work, so the app closes, with _reallyExit set
            // first to bypass close-to-tray.
            MessageBox.Show(
                "SollaLin needs the Microsoft Edge WebView2 Runtime, which is part of Windows 11 and most Windows 10 PCs.\n\n" +
                "Install it from microsoft.com/edge/webview2, then open SollaLin again.",
                "SollaLin", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _reallyExit = true;
            Close();
            return;
        }

        var core = _web.CoreWebView2;
        var settings = core.Settings;
        // Dev tools, context menus, zoom, autofill, password saving, browser shortcuts and host
        // objects are all switched off.
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.AreHostObjectsAllowed = false;

        // Deny stops pages on other origins from loading files from the mapped folder.
        core.SetVirtualHostNameToFolderMapping(UiHost, AppInfo.UiDir, CoreWebView2HostResourceAccessKind.Deny);

        // Only our own origin may load.
        core.NavigationStarting += (_, args) =>
        {
            // Checking the prefix with the trailing slash means a host such as
            // app.sollalin.local.evil can't pass the test.
            if (!args.Uri.StartsWith($"https://{UiHost}/", StringComparison.OrdinalIgnoreCase))
            {
                args.Cancel = true;
            }
        };
        // Marking the request handled without supplying a window means no popup is ever opened.
        core.NewWindowRequested += (_, args) => args.Handled = true;
        // Every permission the page asks for, such as camera or location, is refused.
        core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
        core.WebMessageReceived += (_, args) => _bridge.OnMessage(args);

        core.ProcessFailed += (_, args) =>
        {
            Log.Warn($"WebView2 process failed: {args.ProcessFailedKind}");
            // Only crashes of the browser or renderer process trigger a reload. Other failure
            // kinds are just logged.
            if (args.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessExited)
            {
                BeginInvokeSafe(() => core.Reload());
            }
        };

        core.Navigate($"https://{UiHost}/index.html");
        // Runs the refresh and breach check once as soon as the UI is loading. The timer handles
        // later runs.
        _ = PeriodicAsync();
    }

    private async Task PeriodicAsync()
    {
        if (!Account.Session.SignedIn)
        {
            return;
        }

        await Account.AccountService.RefreshAsync();
        // A null notice means there is nothing new to report.
        var notice = await BackgroundWork.CheckBreachesAsync();
        if (notice != null)
        {
            Notify(notice);
        }
    }

    // ---- Tray and windowing ----

    public void Notify(Notice n)
    {
        _pendingPage = n.OpenPage;
        // The balloon asks to stay for 10,000 ms (10 s), and the same notice is also sent to the
        // web UI.
        _tray.ShowBalloonTip(10_000, n.Title, n.Text, ToolTipIcon.Warning);
        _bridge.Emit("notice", n);
    }

    public void ShowFromTray(string? page = null)
    {
        if (!Visible)
        {
            // Clearing the flag makes later SetVisibleCore calls behave normally.
            _startHidden = false;
            Show();
        }

        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        Activate();
        BringToFront();

        if (page != null)
        {
            _bridge.Emit("navigate", new { to = page });
        }

        // Cleared even when no page was passed, so an old notice's page is not reopened later.
        _pendingPage = null;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user, with close-to-tray enabled and not from Quit, is turned into
        // hiding.
        if (!_reallyExit && e.CloseReason == CloseReason.UserClosing && Settings.Current.CloseToTray)
        {
            e.Cancel = true;
            Hide();

            // The explanation balloon appears once, and the saved setting stops it on later
            // closes.
            if (!Settings.Current.FirstRunDone)
            {
                _tray.ShowBalloonTip(5_000, "SollaLin is still running",
                    "It keeps watching in the background. Right-click the tray icon to quit.", ToolTipIcon.Info);
                Settings.Current.FirstRunDone = true;
                Settings.Current.Save();
            }

            return;
        }

        // Stops the pipe loop and removes the tray icon before the base close runs.
        _shutdown.Cancel();
        _tray.Visible = false;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tray.Dispose();
            _refreshTimer.Dispose();
            _shutdown.Dispose();
        }

        base.Dispose(disposing);
    }

    // ---- Local pipe: lets other launches talk to the running instance ----

    public void BeginInvokeSafe(Action action)
    {
        // Background callbacks can arrive after the form is gone. The disposed check and the
        // swallowed exceptions drop them quietly.
        if (IsDisposed)
        {
            return;
        }

        try
        {
            // On the UI thread the action runs at once. From other threads it is queued without
            // waiting.
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Accepts one client at a time, reads a single chunk of up to 256 bytes as UTF-8 text, hands
    /// it to the UI thread and then opens a fresh pipe for the next launch.
    /// </summary>
    private void StartPipeServer()
    {
        _ = Task.Run(async () =>
        {
            while (!_shutdown.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(
                        Program.PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_shutdown.Token);
                    var buffer = new byte[256];
                    var n = await server.ReadAsync(buffer, _shutdown.Token);
                    var message = Encoding.UTF8.GetString(buffer, 0, n);
                    BeginInvokeSafe(() => HandlePipeMessage(message));
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception e)
                {
                    Log.Warn("Pipe server error: " + e.Message);
                    // Waits a second after an error so a repeating failure does not spin in a
                    // tight loop.
                    await Task.Delay(1000);
                }
            }
        });
    }

    /// <summary>
    /// Messages other than "show" and "scheduled-scan" are ignored. Because this is async void,
    /// scan errors are caught here rather than left to crash the app.
    /// </summary>
    private async void HandlePipeMessage(string message)
    {
        switch (message)
        {
            case "show":
                ShowFromTray();
                break;
            case "scheduled-scan":
                try
                {
                    var notices = await BackgroundWork.ScheduledScanAsync();
                    // The UI is refreshed with the new results, but only the first notice is shown
                    // as a balloon.
                    _bridge.Emit("scanFinished", _bridge.ScanPayload());
                    if (notices.Count > 0)
                    {
                        Notify(notices[0]);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Scheduled scan (in app) failed", e);
                }

                break;
        }
    }
}
