/*
 * Routes requests from the WebView2 page to native services, and posts JSON replies and events
 * back through the form's thread. OnMessage checks the message's origin, parses the request and
 * awaits DispatchAsync, which switches on the method name; each kind of exception becomes an error
 * reply with a code. Handlers read and write shared static state through Session, Settings,
 * ScanEngine and AccountService. The instance holds one scan cancellation source, so scan.cancel
 * can stop a scan started by scan.run. Links requested by the page go through OpenExternal or
 * OpenLink, which accept only listed schemes, hosts and argument shapes before starting a process.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using SollaLin.Account;
using SollaLin.Cleanup;
using SollaLin.Core;
using SollaLin.Fixes;
using SollaLin.Scanning;
using SollaLin.Scanning.Scanners;
using SollaLin.Tools;
using SollaLin.Updates;

namespace SollaLin.UI;

/// <summary>
/// The whole JS↔native API.  Request: { "id":n, "method":"scan.run", "params":{…} }
/// Reply:   { "id":n, "ok":true, "data":…} or { "id":n, "ok":false, "error":{ "code":"…", "message":"…" } }
/// Event:   { "event":"scanProgress", "data":… }
/// </summary>
public sealed class Bridge
{
    private readonly MainForm _form;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web;
    /// <summary>
    /// Cancellation source for the most recent scan.run. It is replaced on each run and cancelled
    /// by scan.cancel.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    public Bridge(MainForm form, Microsoft.Web.WebView2.WinForms.WebView2 web)
    {
        _form = form;
        _web = web;
    }

    /// <summary>
    /// Events carry no id, so the page handles them apart from replies. The post is marshalled
    /// through BeginInvokeSafe, so scan progress callbacks may call this from any thread. A failed
    /// post is logged and dropped, so it never throws back into the caller.
    /// </summary>
    public void Emit(string evt, object? data)
    {
        _form.BeginInvokeSafe(() =>
        {
            try { _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { @event = evt, data }, Json.Options)); }
            catch (Exception e) { Log.Warn($"Emit {evt} failed: {e.Message}"); }
        });
    }

    /// <summary>
    /// This is async void because it serves as the WebView2 message handler. Exceptions from
    /// DispatchAsync are caught below and turned into replies, and early returns drop the message
    /// with no reply at all.
    /// </summary>
    public async void OnMessage(CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Only messages whose source URL lies under the app's own virtual host are handled; a page
        // from any other origin gets no reply.
        if (!args.Source.StartsWith("https://app.sollalin.local/", StringComparison.OrdinalIgnoreCase)) return;
        JsonObject? msg;
        try { msg = JsonNode.Parse(args.WebMessageAsJson) as JsonObject; }
        catch { return; }
        if (msg is null) return;
        // A missing id becomes 0. A missing method becomes an empty string, which reaches the
        // unknown_method error.
        int id = msg["id"]?.GetValue<int>() ?? 0;
        string method = msg["method"]?.GetValue<string>() ?? "";
        // Missing or non-object params become an empty object, so the Str, Bool and StrList
        // helpers return their defaults.
        JsonObject p = msg["params"] as JsonObject ?? new JsonObject();
        object? reply;
        try
        {
            // The reply echoes the request id so the page can match it to its pending call.
            reply = new { id, ok = true, data = await DispatchAsync(method, p) };
        }
        catch (BridgeException e)
        {
            reply = new { id, ok = false, error = new { code = e.Code, message = e.Message } };
        }
        catch (ApiException e)
        {
            // API failures also pass the response body through to the page.
            reply = new { id, ok = false, error = new { code = e.Code, message = e.Message, body = e.Body } };
        }
        catch (OperationCanceledException e)
        {
            // The framework's default cancellation text, such as "The operation was canceled.", is
            // replaced with "Cancelled."; a custom message passes through unchanged.
            reply = new { id, ok = false, error = new { code = "cancelled", message = string.IsNullOrEmpty(e.Message) || e.Message.StartsWith("The operation") ? "Cancelled." : e.Message } };
        }
        catch (Exception e)
        {
            // Only unexpected exceptions are logged; the cases above are expected outcomes.
            Log.Error($"Bridge {method} failed", e);
            reply = new { id, ok = false, error = new { code = "error", message = e.Message } };
        }
        // Replies are marshalled the same way as Emit, so the post happens on the form's thread
        // wherever the awaited work resumed.
        _form.BeginInvokeSafe(() =>
        {
            try { _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(reply, Json.Options)); }
            catch (Exception e) { Log.Warn($"Reply failed: {e.Message}"); }
        });
    }

    // ── dispatch ───────────────────────────────────────────────────────────────

    private static string Str(JsonObject p, string key) => p[key]?.GetValue<string>() ?? "";
    /// <summary>
    /// A missing key reads as false. A missing string key in Str above reads as empty.
    /// </summary>
    private static bool Bool(JsonObject p, string key) => p[key]?.GetValue<bool>() ?? false;
    /// <summary>
    /// A non-array value gives an empty list, and null or empty entries are dropped. For example,
    /// ["a", "", null] gives ["a"].
    /// </summary>
    private static List<string> StrList(JsonObject p, string key) =>
        (p[key] as JsonArray)?.Select(n => n?.GetValue<string>()).Where(s => !string.IsNullOrEmpty(s)).Cast<string>().ToList() ?? new();

    private static void RequireSignedIn()
    {
        if (!Session.SignedIn) throw new BridgeException("signed_out", "Please sign in.");
    }

    /// <summary>
    /// Sign-in is checked first, so a signed-out user gets signed_out rather than pro_required.
    /// </summary>
    private static void RequirePro(string feature)
    {
        RequireSignedIn();
        if (!Session.IsPro) throw new BridgeException("pro_required", $"{feature} is part of SollaLin Pro.");
    }

    /// <summary>
    /// The value each case returns becomes the reply's data, and a null return gives data null. A
    /// method name matching no case falls out of the switch to unknown_method.
    /// </summary>
    private async Task<object?> DispatchAsync(string method, JsonObject p)
    {
        switch (method)
        {
            case "app.state":
                return SessionState();

            case "auth.login":
            {
                int? replaceId = p["replaceDeviceId"]?.GetValue<int>();
                await AccountService.LoginAsync(Str(p, "email"), Str(p, "password"), Str(p, "code"), replaceId);
                // Autostart is reapplied in the background and not awaited, so the login reply is
                // not delayed.
                _ = Task.Run(() => Autostart.SetStartWithWindows(Settings.Current.StartWithWindows));
                return SessionState();
            }

            case "auth.logout":
                await AccountService.LogoutAsync();
                return SessionState();

            case "auth.refresh":
                await AccountService.RefreshAsync();
                return SessionState();

            case "auth.openWeb":
                RequireSignedIn();
                OpenExternal(await AccountService.WebHandoffAsync(Str(p, "target")));
                return null;

            case "auth.openSignup":
                // Only two URLs can result: page "forgot" gives /forgot, and any other value gives
                // /signup.
                OpenExternal(AppInfo.ApiBase + (Str(p, "page") == "forgot" ? "/forgot" : "/signup"));
                return null;

            case "scan.run":
            {
                RequireSignedIn();
                _scanCts?.Dispose();
                // Each run gets a fresh source, so scan.cancel cancels the scan started most
                // recently.
                _scanCts = new CancellationTokenSource();
                // The prior result is read before the run so the payload can carry previousScore.
                var previous = ScanEngine.LastResult();
                // The trigger label is "after-fix" or "manual" depending on the afterFix flag, and
                // each progress step is forwarded as a scanProgress event.
                var result = await ScanEngine.RunAsync(
                    Bool(p, "afterFix") ? "after-fix" : "manual",
                    Bool(p, "quick"),
                    (name, done, total) => Emit("scanProgress", new { name, done, total }),
                    _scanCts.Token);
                // The upload is fire-and-forget, so network time does not delay the reply.
                _ = AccountService.UploadScanAsync(result);
                var payload = ScanPayload(result, previous);
                // The result goes out as an event as well as the reply, so page code that listens
                // for events sees it too.
                Emit("scanFinished", payload);
                return payload;
            }

            case "scan.cancel":
                _scanCts?.Cancel();
                return null;

            case "scan.last":
                return ScanPayload();

            case "scan.history":
                return ScanEngine.History().TakeLast(90);

            case "fix.apply":
            {
                RequirePro("One-click fixing");
                var ids = StrList(p, "ids");
                var last = ScanEngine.LastResult() ?? throw new BridgeException("no_scan", "Run a scan first.");
                // Only requested findings in the last saved result that are still problems and
                // auto-fixable are applied. Ids not found there are skipped silently.
                var targets = last.Findings.Where(f => ids.Contains(f.Id) && f.IsProblem && f.FixMode == FixMode.Auto).ToList();
                if (targets.Count == 0) throw new BridgeException("nothing", "There's nothing to fix automatically here.");
                var outcomes = await FixEngine.ApplyAsync(targets);
                // needsRestart is true only when at least one successful outcome needs a restart.
                return new { outcomes, needsRestart = outcomes.Any(o => o.Ok && o.NeedsRestart) };
            }

            case "fix.undo":
            {
                RequireSignedIn();
                // UndoAsync reports failure as a message string, which is turned into an
                // undo_failed error.
                var err = await FixEngine.UndoAsync(Str(p, "journalId"));
                if (err is not null) throw new BridgeException("undo_failed", err);
                return null;
            }

            case "fix.journal":
                // The first 200 journal entries are projected to summary fields, with the
                // operation list reduced to its count.
                return FixEngine.Journal().Take(200).Select(e => new { e.Id, e.FindingId, e.Title, e.AppliedAt, e.UndoneAt, canUndo = e.CanUndo, opCount = e.Ops.Count });

            case "finding.ignore":
            {
                string fid = Str(p, "id");
                var s = Settings.Current;
                // Any case-insensitive match is removed before the optional add, so repeating a
                // toggle never duplicates. For example, ignoring "X" twice leaves one entry, and
                // ignore=false removes it.
                s.Ignored.RemoveAll(x => x.Equals(fid, StringComparison.OrdinalIgnoreCase));
                if (Bool(p, "ignore")) s.Ignored.Add(fid);
                s.Save();
                var last = ScanEngine.LastResult();
                // The last result is saved again after the ignore list changes, so the stored
                // findings and score reflect it; then the refreshed payload is returned.
                if (last is not null) ScanEngine.SaveResult(last);
                _ = AccountService.PushPrefsAsync();
                return ScanPayload();
            }

            case "cleanup.analyze":
                // Cleanup runs on the thread pool so the UI thread stays responsive.
                return await Task.Run(CleanupEngine.Analyze);

            case "cleanup.run":
            {
                var ids = StrList(p, "ids");
                return await Task.Run(() => CleanupEngine.Clean(ids));
            }

            case "updates.list":
                // refresh=true passes TimeSpan.Zero instead of six hours.
                return await Winget.ListAsync(Bool(p, "refresh") ? TimeSpan.Zero : TimeSpan.FromHours(6));

            case "updates.install":
            {
                RequirePro("One-click app updates");
                var ids = StrList(p, "ids");
                var results = new List<object>();
                int done = 0;
                // Upgrades run one at a time. Progress is emitted before each upgrade with done
                // equal to the number finished so far, so three ids emit 0, 1 and 2 with total 3.
                // A failed id is recorded and the loop goes on.
                foreach (string id in ids)
                {
                    Emit("updateProgress", new { id, done, total = ids.Count });
                    done++;
                    string? err = await Winget.UpgradeAsync(id);
                    results.Add(new { id, ok = err is null, error = err });
                }
                return results;
            }

            case "password.check":
            {
                string pwd = Str(p, "password");
                var (score, label, summary) = PasswordCheck.Strength(pwd);
                int? seen = null;
                string? seenError = null;
                // Strength is computed locally first. A failed breach lookup only fills seenError,
                // so the reply still succeeds with seen null.
                try { seen = await PasswordCheck.TimesSeenAsync(pwd); }
                catch (Exception e) { seenError = $"Couldn't reach the breach database: {e.Message}"; }
                return new { score, label, summary, seen, seenError };
            }

            case "breaches.get":
                RequireSignedIn();
                return await ApiClient.GetAsync("/api/v1/breaches");

            case "breaches.check":
                RequirePro("Breach monitoring");
                return await ApiClient.PostAsync("/api/v1/breaches/check", new { });

            case "devices.list":
                RequireSignedIn();
                return await ApiClient.GetAsync("/api/v1/devices");

            case "devices.revoke":
                RequireSignedIn();
                // A missing id puts 0 into the path.
                return await ApiClient.SendAsync(HttpMethod.Delete, "/api/v1/devices/" + (p["id"]?.GetValue<int>() ?? 0));

            case "settings.set":
                return await SetSettingAsync(Str(p, "key"), p["value"]);

            case "app.checkUpdate":
            {
                // Release info is refreshed only when none is cached yet.
                if (AccountService.LatestRelease is null) await AccountService.RefreshAsync();
                var info = AppUpdater.Parse(AccountService.LatestRelease);
                return new { current = AppInfo.Version, latest = info, updateAvailable = AppUpdater.IsNewer(info) };
            }

            case "app.installUpdate":
            {
                // This uses the cached release info without refreshing it, so app.checkUpdate or a
                // login normally comes first.
                var info = AppUpdater.Parse(AccountService.LatestRelease);
                if (!AppUpdater.IsNewer(info)) throw new BridgeException("no_update", "You're on the latest version.");
                string? err = await AppUpdater.InstallAsync(info, pct => Emit("updateDownload", new { percent = pct }));
                if (err is not null) throw new BridgeException("update_failed", err);
                return null;
            }

            case "open.link":
                OpenLink(Str(p, "link"));
                return null;

            case "open.logs":
                // ArgumentList passes the logs folder as one argument, even when the path contains
                // spaces.
                Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { Path.Combine(AppInfo.DataDir, "logs") } });
                return null;
        }
        throw new BridgeException("unknown_method", "Unknown action: " + method);
    }

    /// <summary>
    /// This snapshot is the reply to the auth calls, app.state and every settings change. isPro
    /// comes from the verified claims' plan equalling "pro". expires is converted from Unix seconds
    /// to UTC and is null when there are no claims.
    /// </summary>
    public object SessionState()
    {
        var s = Session.Current;
        var claims = Session.VerifiedClaims();
        var settings = Settings.Current;
        return new
        {
            appVersion = AppInfo.Version,
            isAdmin = AppInfo.IsAdmin,
            os = WindowsScanner.OsInfo().Name,
            machine = Environment.MachineName,
            apiHost = new Uri(AppInfo.ApiBase).Host,
            signedIn = Session.SignedIn,
            user = s?.User,
            isPro = claims?.Plan == "pro",
            expires = claims is null ? null : (DateTime?)DateTimeOffset.FromUnixTimeSeconds(claims.Expires).UtcDateTime,
            lastRefreshed = s?.LastRefreshed,
            settings = new { schedule = settings.Schedule, startWithWindows = settings.StartWithWindows, closeToTray = settings.CloseToTray, notifyScoreDrop = settings.NotifyScoreDrop, notifyBreach = settings.NotifyBreach, notifyUpdates = settings.NotifyUpdates, ignoredCount = settings.Ignored.Count },
            categories = Categories.Labels,
        };
    }

    /// <summary>
    /// With no arguments this uses the last saved result, and it returns null when no scan exists.
    /// Findings are grouped as not-ignored problems first, then Info status, then the rest. Within
    /// each group they are ordered from Critical down to Info by the rank table below.
    /// </summary>
    public object? ScanPayload(ScanResult? result = null, ScanResult? previous = null)
    {
        result ??= ScanEngine.LastResult();
        if (result is null) return null;
        var sevOrder = new Dictionary<Severity, int> { [Severity.Critical] = 0, [Severity.High] = 1, [Severity.Medium] = 2, [Severity.Low] = 3, [Severity.Info] = 4 };
        return new
        {
            result.Score,
            previousScore = previous?.Score,
            result.CategoryScores,
            counts = result.Counts(),
            result.FinishedAt,
            result.Trigger,
            findings = result.Findings
                .OrderBy(f => f.IsProblem && !f.Ignored ? 0 : f.Status == CheckStatus.Info ? 1 : 2)
                .ThenBy(f => sevOrder[f.Severity])
                .Select(f => new { f.Id, f.Category, f.Title, f.Summary, f.Why, f.Evidence, status = f.Status, severity = f.Severity, fixMode = f.FixMode, f.FixLabel, f.FixDescription, f.GuideSteps, f.GuideLink, f.GuideLinkLabel, f.NeedsRestart, f.Ignored, f.RequiresAdmin, points = Scoring.Points(f) }),
        };
    }

    /// <summary>
    /// Each key is validated and applied to Settings.Current, then saved once at the end. Only keys
    /// that set syncPrefs push preferences to the account. A throw before Save leaves the stored
    /// settings unchanged.
    /// </summary>
    private async Task<object?> SetSettingAsync(string key, JsonNode? value)
    {
        var s = Settings.Current;
        bool syncPrefs = false;
        switch (key)
        {
            case "schedule":
                string sch = value?.GetValue<string>() ?? "off";
                // Only three values are accepted. Pro is required only for non-off values, so
                // anyone can turn the schedule off.
                if (sch is not ("off" or "daily" or "weekly")) throw new BridgeException("bad_value", "Unknown schedule.");
                if (sch != "off") RequirePro("Scheduled scans");
                string? err = await Task.Run(() => Autostart.SetSchedule(sch));
                if (err is not null) throw new BridgeException("schedule_failed", err);
                // The schedule is stored only after Autostart reports success.
                s.Schedule = sch;
                syncPrefs = true;
                break;
            case "startWithWindows":
                // A missing value defaults to true for this and the other boolean settings.
                s.StartWithWindows = value?.GetValue<bool>() ?? true;
                Autostart.SetStartWithWindows(s.StartWithWindows);
                break;
            case "closeToTray":
                s.CloseToTray = value?.GetValue<bool>() ?? true;
                break;
            case "notifyScoreDrop":
                s.NotifyScoreDrop = value?.GetValue<bool>() ?? true;
                syncPrefs = true;
                break;
            case "notifyBreach":
                s.NotifyBreach = value?.GetValue<bool>() ?? true;
                syncPrefs = true;
                break;
            case "notifyUpdates":
                s.NotifyUpdates = value?.GetValue<bool>() ?? true;
                syncPrefs = true;
                break;
            case "clearIgnored":
                s.Ignored.Clear();
                syncPrefs = true;
                var last = ScanEngine.LastResult();
                // The last result is saved again after the ignore list is cleared, as in
                // finding.ignore.
                if (last is not null) ScanEngine.SaveResult(last);
                break;
            default:
                throw new BridgeException("bad_setting", "Unknown setting.");
        }
        s.Save();
        if (syncPrefs) _ = AccountService.PushPrefsAsync();
        return SessionState();
    }

    /// <summary>
    /// The https hosts OpenLink may open, besides the API host.
    /// </summary>
    private static readonly HashSet<string> AllowedHttpsHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "haveibeenpwned.com", "support.microsoft.com", "www.microsoft.com", "learn.microsoft.com", "npcap.com", "www.libreoffice.org",
    };

    private static void OpenExternal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)))
            throw new BridgeException("bad_link", "That link can't be opened.");
        Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Each recognised link form is tried in turn. Blank input does nothing, and anything unmatched
    /// throws bad_link.
    /// </summary>
    private static void OpenLink(string link)
    {
        if (string.IsNullOrWhiteSpace(link)) return;
        if (link.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase) || link.StartsWith("windowsdefender://", StringComparison.OrdinalIgnoreCase))
        {
            // Whitespace and quotes are rejected before the link goes to the shell.
            if (link.Any(c => char.IsWhiteSpace(c) || c == '"')) throw new BridgeException("bad_link", "Invalid link.");
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            return;
        }
        if (link.StartsWith("control:", StringComparison.OrdinalIgnoreCase))
        {
            string arg = link.Substring("control:".Length);
            string control = Proc.System32("control.exe");
            // Two shapes are accepted: "schedtasks" opens the Task Scheduler console, and "/name
            // Microsoft.X" passes "/name" and "Microsoft.X" as separate arguments. Skip(6) skips
            // "/name ", so only letters, digits and dots may follow. For example, "/name
            // Microsoft.WindowsFirewall" runs control.exe /name Microsoft.WindowsFirewall.
            if (arg == "schedtasks") Process.Start(new ProcessStartInfo(Proc.System32("taskschd.msc")) { UseShellExecute = true });
            else if (arg.StartsWith("/name Microsoft.") && arg.Skip(6).All(c => char.IsLetterOrDigit(c) || c == '.'))
                Process.Start(new ProcessStartInfo(control) { ArgumentList = { "/name", arg.Substring(6) } });
            else throw new BridgeException("bad_link", "Invalid link.");
            return;
        }
        if (link == "optionalfeatures")
        {
            Process.Start(new ProcessStartInfo(Proc.System32("OptionalFeatures.exe")) { UseShellExecute = true });
            return;
        }
        if (link.StartsWith("browser:", StringComparison.OrdinalIgnoreCase))
        {
            // browser:<key>:<extension url> → open the extension page in that browser.
            var parts = link.Split(':', 3);
            if (parts.Length < 3) throw new BridgeException("bad_link", "Invalid link.");
            string url = parts[2];
            if ((!url.StartsWith("chrome://") && !url.StartsWith("edge://") && !url.StartsWith("about:")) || url.Any(char.IsWhiteSpace) || url.Contains('"'))
                throw new BridgeException("bad_link", "Invalid link.");
            // The "firefox" key is looked up in both Program Files folders, and any other key is
            // matched against the Chromium browsers BrowserScanner finds.
            string? exe = parts[1] == "firefox"
                ? new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Mozilla Firefox\firefox.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Mozilla Firefox\firefox.exe") }
                    .FirstOrDefault(File.Exists)
                : BrowserScanner.ChromiumBrowsers().FirstOrDefault(b => b.Key == parts[1])?.ExePath;
            if (exe is null) throw new BridgeException("no_browser", "That browser couldn't be found. Open it yourself and follow the steps.");
            Process.Start(new ProcessStartInfo(exe) { ArgumentList = { url } });
            return;
        }
        // Plain web links must be https, with the host in the allowlist or equal to the API host.
        if (Uri.TryCreate(link, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && (AllowedHttpsHosts.Contains(u.Host) || u.Host.Equals(new Uri(AppInfo.ApiBase).Host, StringComparison.OrdinalIgnoreCase)))
        {
            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            return;
        }
        throw new BridgeException("bad_link", "That link can't be opened.");
    }
}
