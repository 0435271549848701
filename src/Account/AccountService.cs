using System.Text.Json.Nodes;
using SollaLin.Core;
using SollaLin.Scanning;

namespace SollaLin.Account;

/// <summary>Signing in and out, keeping the plan current, and sending scans and settings to the account.</summary>
public static class AccountService
{
    /// <summary>Raised after the session changes; may fire on any thread.</summary>
    public static event Action? Changed;

    /// <summary>The app update the server offers ({version, url, sha256, notes}), from the last refresh.</summary>
    public static JsonObject? LatestRelease { get; private set; }

    /// <summary>Errors (bad_credentials, code_required, device_limit) come back as ApiException for the page to handle.</summary>
    public static async Task LoginAsync(string email, string password, string? code, int? replaceDeviceId)
    {
        var r = await ApiClient.PostAsync("/api/v1/auth/login", new Dictionary<string, object?>
        {
            ["email"] = email,
            ["password"] = password,
            ["code"] = string.IsNullOrEmpty(code) ? null : code,
            ["replace_device_id"] = replaceDeviceId,
            ["device_name"] = Environment.MachineName,
        });
        Session.Set(new Session
        {
            Token = r["token"]?.GetValue<string>() ?? "",
            DeviceId = r["device_id"]?.GetValue<int>() ?? 0,
            User = ReadUser(r),
            Plan = r["plan"]?.GetValue<string>() ?? "free",
            Expires = r["expires"]?.GetValue<long>() ?? 0,
            LastRefreshed = DateTime.UtcNow,
        });
        Log.Info("Signed in");
        // Picks up the release offer, and tells the window the session changed.
        await RefreshAsync();
    }

    public static async Task LogoutAsync()
    {
        try { if (Session.SignedIn) await ApiClient.PostAsync("/api/v1/auth/logout", new { }); }
        catch (Exception ex) { Log.Warn("Sign-out didn't reach the server: " + ex.Message); }
        // Signed out here whatever the server said, so a lost connection can't keep someone signed in.
        Session.Set(null);
        LatestRelease = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Fetches the plan, expiry and release offer. A token the server no longer accepts signs out;
    /// other failures keep the session as it is, so being offline isn't being signed out.
    /// </summary>
    public static async Task RefreshAsync()
    {
        var s = Session.Current;
        if (s is not { Token.Length: > 0 }) return;
        try
        {
            var r = await ApiClient.GetAsync("/api/v1/account");
            s.User = ReadUser(r) ?? s.User;
            s.Plan = r["plan"]?.GetValue<string>() ?? "free";
            s.Expires = r["expires"]?.GetValue<long>() ?? 0;
            s.LastRefreshed = DateTime.UtcNow;
            LatestRelease = r["latest_release"] as JsonObject;
            Session.Set(s);
        }
        catch (ApiException e) when (e.Code == "unauthorized")
        {
            Log.Info("The server no longer accepts this device's sign-in");
            Session.Set(null);
            LatestRelease = null;
        }
        catch (Exception ex)
        {
            Log.Warn("Account refresh failed: " + ex.Message);
            return;
        }
        Changed?.Invoke();
    }

    /// <summary>A one-time signed-in address of a page on the website.</summary>
    public static async Task<string> WebHandoffAsync(string target)
    {
        var r = await ApiClient.PostAsync("/api/v1/auth/handoff", new { target });
        return r["url"]?.GetValue<string>() ?? throw new ApiException("bad_answer", "The server didn't send a link.", r);
    }

    /// <summary>Keeps the account's score history; failures are only logged, as nobody waits for this.</summary>
    public static async Task UploadScanAsync(ScanResult result)
    {
        if (!Session.SignedIn) return;
        try
        {
            await ApiClient.PostAsync("/api/v1/scans", new Dictionary<string, object?>
            {
                ["score"] = result.Score,
                ["counts"] = result.Counts(),
                ["finished_at"] = result.FinishedAt,
                ["trigger"] = result.Trigger,
                ["app_version"] = AppInfo.Version,
            });
        }
        catch (Exception ex) { Log.Warn("Scan upload failed: " + ex.Message); }
    }

    /// <summary>Sends the choices the account's emails and website follow; failures are only logged.</summary>
    public static async Task PushPrefsAsync()
    {
        if (!Session.SignedIn) return;
        var s = Settings.Current;
        try
        {
            await ApiClient.SendAsync(HttpMethod.Put, "/api/v1/prefs", new Dictionary<string, object?>
            {
                ["schedule"] = s.Schedule,
                ["notify_score_drop"] = s.NotifyScoreDrop,
                ["notify_breach"] = s.NotifyBreach,
                ["notify_updates"] = s.NotifyUpdates,
                ["ignored"] = s.Ignored,
            });
        }
        catch (Exception ex) { Log.Warn("Preferences sync failed: " + ex.Message); }
    }

    private static AccountUser? ReadUser(JsonObject r) => r["user"] is JsonObject u
        ? new AccountUser { Email = u["email"]?.GetValue<string>() ?? "", Name = u["name"]?.GetValue<string>() ?? "" }
        : null;
}
