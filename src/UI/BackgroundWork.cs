/*
 * Runs the tray's scheduled work and turns its results into notices. ScheduledScanAsync refreshes
 * the account, scans only for signed-in Pro users, uploads the result and compares it with the
 * previous scan to flag new serious problems, score drops and newly stale updates.
 * CheckBreachesAsync then compares the server's per-email breach counts with counts saved in a
 * local data file. Notices are added in that order, so the first one is the findings or score
 * notice when present.
 */
using System.Text.Json.Nodes;
using SollaLin.Account;
using SollaLin.Core;
using SollaLin.Scanning;

namespace SollaLin.UI;

/// <summary>Background work the tray runs while the app is closed.</summary>
public static class BackgroundWork
{
    private sealed class KnownBreaches
    {
        /// <summary>
        /// Last breach count seen for each email, kept between runs.
        /// </summary>
        public Dictionary<string, int> Counts { get; set; } = [];
    }

    private static string KnownBreachesPath => AppInfo.DataFile("known-breaches.json");

    /// <summary>Runs a scan for a signed-in Pro user and collects the notices to show.</summary>
    public static async Task<List<Notice>> ScheduledScanAsync()
    {
        var notices = new List<Notice>();

        // Pick up a Pro purchase made after the last scan.
        await AccountService.RefreshAsync();
        if (!Session.SignedIn || !Session.IsPro)
        {
            Log.Info($"Scheduled scan skipped: {(Session.SignedIn ? "not Pro" : "signed out")}");
            return notices;
        }

        // Read before the new scan, so the comparison is against the prior run.
        var previous = ScanEngine.LastResult();
        var fresh = await ScanEngine.RunAsync("scheduled");
        await AccountService.UploadScanAsync(fresh);

        var settings = Settings.Current;
        if (settings.NotifyScoreDrop && previous is not null)
        {
            // Non-problem and ignored findings are left out of the old set too, so a finding that
            // was ignored before counts as new once it is unignored.
            var oldIds = new HashSet<string>(
                previous.Findings.Where(f => f.IsProblem && !f.Ignored).Select(f => f.Id));
            var bad = fresh.Findings.Where(f => f.IsProblem && !f.Ignored &&
                f.Severity >= Severity.High && !oldIds.Contains(f.Id)).ToList();
            if (bad.Count > 0)
                notices.Add(new Notice(
                    "New security problem found",
                    bad.Count == 1
                        ? bad[0].Title
                        : $"{bad[0].Title} and {bad.Count - 1} more. Your score is {fresh.Score}.",
                    "issues"));
            else if (fresh.Score <= previous.Score - 5)
                notices.Add(new Notice(
                    $"Your security score dropped to {fresh.Score}",
                    "Open SollaLin to see what changed.", "home"));
        }

        if (settings.NotifyUpdates)
        {
            var stale = fresh.Findings.Any(f => f.Id == "updates.high_risk" && f.IsProblem);
            // With no previous result, updates count as not stale before, so they notify on the
            // first comparison.
            var wasStale = previous?.Findings.Any(f => f.Id == "updates.high_risk" && f.IsProblem) ?? false;
            if (stale && !wasStale)
                notices.Add(new Notice(
                    "Important app updates are waiting",
                    "Update your browser and other often-attacked apps.", "updates"));
        }

        var breach = await CheckBreachesAsync();
        if (breach is not null) notices.Add(breach);
        return notices;
    }

    /// <summary>Asks the server whether a saved email appears in a new breach.</summary>
    public static async Task<Notice?> CheckBreachesAsync()
    {
        if (!Settings.Current.NotifyBreach || !Session.IsPro) return null;
        try
        {
            var response = await ApiClient.GetAsync("/api/v1/breaches");
            var known = Json.ReadFile<KnownBreaches>(KnownBreachesPath) ?? new KnownBreaches();
            // An empty or missing store records the counts without notifying, so breaches that
            // already existed raise no alert.
            var firstRun = known.Counts.Count == 0;
            Notice? notice = null;
            foreach (var node in (response["emails"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var email = node["email"]?.GetValue<string>() ?? "";
                var count = node["breach_count"]?.GetValue<int>() ?? 0;
                // A missing email defaults to 0. With several rising emails, only the last one's
                // notice is kept.
                if (!firstRun && count > known.Counts.GetValueOrDefault(email))
                    notice = new Notice("Your email was found in a new data breach",
                        $"{email} appeared in a new breach. Open SollaLin to see what to do.", "breaches");
                // Stored even when lower, so a later rise is measured from the newest count.
                known.Counts[email] = count;
            }
            Json.WriteFile(KnownBreachesPath, known);
            return notice;
        }
        catch (Exception ex)
        {
            // Any failure here yields no breach notice instead of failing the scheduled scan.
            Log.Warn($"Breach check failed: {ex.Message}");
            return null;
        }
    }
}
