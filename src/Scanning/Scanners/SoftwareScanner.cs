/*
 * Scans installed Windows software in two independent passes and turns what it finds into
 * findings. Run first calls EndOfLife, which reads the registry uninstall lists through
 * InstalledApps and tests each entry against the static rule table. It then calls PendingUpdates,
 * which asks the winget cache for waiting upgrades and splits them by risk. Each pass sits in its
 * own try/catch, so a failure in one becomes an error finding and the other still reports.
 * VersionBelow backs the version-threshold rules.
 */
using System.Text.RegularExpressions;
using SollaLin.Core;

namespace SollaLin.Scanning.Scanners;

/// <summary>
/// Looks at the software installed on this machine: flags programs that have stopped getting
/// security fixes, and (asking Windows' own update tool) which installed apps have updates waiting.
/// </summary>
public sealed class SoftwareScanner : IScanner
{
    public string Name => "Software";
    /// <summary>
    /// Category shared by every finding this scanner emits, including the error findings Run adds.
    /// </summary>
    private const string C = Categories.Apps;

    /// <summary>Programs that no longer get any security fixes, and the fix-up advice for them.</summary>
    private static readonly Rule[] Rules =
    [
        new("eol.flash",
            new Regex(@"^Adobe Flash Player", RegexOptions.IgnoreCase), _ => true,
            Severity.High, "Adobe Flash Player is installed", "Flash stopped getting security fixes in 2020 and has many known holes. Nothing needs it any more."),
        new("eol.silverlight",
            new Regex(@"^Microsoft Silverlight", RegexOptions.IgnoreCase), _ => true,
            Severity.Medium, "Microsoft Silverlight is installed", "Silverlight stopped getting security fixes in 2021."),
        new("eol.quicktime",
            new Regex(@"^QuickTime", RegexOptions.IgnoreCase), _ => true,
            Severity.High, "QuickTime for Windows is installed", "Apple stopped updating QuickTime for Windows in 2016 and left known security holes unfixed."),
        new("eol.java_old",
            new Regex(@"^Java(\(TM\))? ?[67]\b|^Java 7 Update|^Java\(TM\) 6", RegexOptions.IgnoreCase), _ => true,
            Severity.High, "A very old version of Java is installed", "Java 6 and 7 haven't had public security updates for over a decade."),
        new("eol.adobe_reader",
            new Regex(@"^Adobe (Acrobat )?Reader (X|XI|9|8)\b", RegexOptions.IgnoreCase), _ => true,
            Severity.High, "An old Adobe Reader is installed", "This version of Adobe Reader no longer gets security fixes, and PDF readers are a favourite target for booby-trapped files."),
        new("eol.office",
            new Regex(@"^Microsoft Office .*\b(2007|2010|2013|2016|2019)\b", RegexOptions.IgnoreCase), _ => true,
            Severity.Medium, "Your version of Microsoft Office is out of support", "Office 2019 and older stopped getting security updates (Office 2016 and 2019 ended October 14, 2025). Booby-trapped documents are a common attack."),
        new("eol.python2",
            new Regex(@"^Python 2\.", RegexOptions.IgnoreCase), _ => true,
            Severity.Low, "Python 2 is installed", "Python 2 stopped getting fixes in 2020."),
        new("vuln.winrar",
            new Regex(@"^WinRAR", RegexOptions.IgnoreCase),
            a => VersionBelow(a.Version, "7.13"),
            Severity.High, "Your WinRAR version has known security holes", "Older WinRAR versions can be tricked by booby-trapped archives into running malware (for example CVE-2023-38831 and CVE-2025-8088). Update to the latest version."),
        new("vuln.7zip",
            new Regex(@"^7-Zip", RegexOptions.IgnoreCase),
            a => VersionBelow(a.Version, "24.09"),
            Severity.Medium, "Your 7-Zip version has a known security hole", "7-Zip before 24.09 lets files from the internet skip Windows' download warnings (CVE-2025-0411). Update to the latest version."),
    ];

    /// <summary>
    /// Both helpers are iterators, so their bodies only execute while AddRange enumerates them.
    /// That is why exceptions thrown inside them surface within these try blocks rather than later.
    /// </summary>
    public IEnumerable<Finding> Run(ScanContext ctx)
    {
        var findings = new List<Finding>();

        try { findings.AddRange(EndOfLife()); }
        catch (Exception ex) { Log.Error("EOL scan failed", ex); findings.Add(Check.Error("software.eol", C, "Outdated software", ex)); }

        try { findings.AddRange(PendingUpdates(ctx)); }
        catch (Exception ex) { Log.Error("Update scan failed", ex); findings.Add(Check.Error("updates", C, "App updates", ex)); }

        return findings;
    }

    /// <summary>Programs listed in the machine-wide and per-user uninstall keys, without hidden system
    /// components, each name and version only once.</summary>
    public static List<InstalledApp> InstalledApps()
    {
        var apps = new List<InstalledApp>();
        foreach (var root in new[]
                 {
                     @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                     @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                     @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall",
                 })
        {
            // Subkeys of all three roots are walked in order: 64-bit machine-wide, 32-bit
            // machine-wide, then per-user. That order decides which duplicate survives the
            // grouping below.
            foreach (var sub in Reg.SubKeyNames(root))
            {
                var key = root + "\\" + sub;
                var name = Reg.GetString(key, "DisplayName");
                // Entries with a blank DisplayName or SystemComponent set to 1 are left out
                // entirely.
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (Reg.GetInt(key, "SystemComponent") == 1) continue;
                // A missing version or publisher becomes an empty string, so evidence text and
                // VersionBelow never receive null.
                apps.Add(new InstalledApp(name.Trim(),
                    Reg.GetString(key, "DisplayVersion") ?? "",
                    Reg.GetString(key, "Publisher") ?? ""));
            }
        }
        // The grouping key is name plus version, so an app registered under several roots with the
        // same version is kept once, as its first occurrence. Publisher differences are ignored,
        // while two versions of the same name are both kept.
        return apps.GroupBy(a => a.Name + "|" + a.Version).Select(g => g.First()).ToList();
    }

    private static IEnumerable<Finding> EndOfLife()
    {
        var apps = InstalledApps();
        var any = false;

        // Each rule yields at most one finding listing every matching app. `any` records whether
        // any rule fired, so the pass finding appears only when none did.
        foreach (var rule in Rules)
        {
            // An app must satisfy both tests. The rule's regex must match the start of the trimmed
            // name, case-insensitively. Applies must also hold: it is always true for the eol
            // rules and is a version comparison for the vuln rules.
            var matches = apps.Where(a => rule.Match.IsMatch(a.Name) && rule.Applies(a)).ToList();
            if (matches.Count == 0) continue;
            any = true;
            // Guide steps depend on the rule id. Ids starting with "vuln." get update-in-place
            // steps, and the rest get uninstall steps that name only the first matching app. The
            // last step is replaced only for the Office rule.
            yield return Check.Fail(rule.Id, C, rule.Severity,
                    rule.Title, rule.Why)
                .WithEvidence(matches.Select(h => (h.Name + " " + h.Version).Trim()))
                .WithGuide(
                    link: "ms-settings:appsfeatures",
                    linkLabel: "Open Installed apps",
                    steps: [
                        rule.Id.StartsWith("vuln.")
                            ? "Download the latest version from the official website, or update it from the Updates page in SollaLin."
                            : "Open Settings > Apps > Installed apps.",
                        rule.Id.StartsWith("vuln.")
                            ? "Install it over the top of the old version. Your settings are kept."
                            : "Find " + matches[0].Name + ", choose ⋯ > Uninstall.",
                        rule.Id == "eol.office"
                            ? "Move to Microsoft 365 or Office 2024, or use a free alternative such as LibreOffice."
                            : "If a program still needs it, look for an updated version of that program."
                    ]);
        }

        // Reached only after all rules have been tried. No rule matched, so this pass is the sole
        // finding from EndOfLife.
        if (!any)
            yield return Check.Pass("software.eol", C, "No end-of-life software found",
                "No installed programs are known to have stopped getting security fixes.");
    }

    /// <summary>Is this installed version earlier than the first safe one. Anything that can't be
    /// read or compared safely counts as "no", so the check never cries wolf over a version string it
    /// doesn't recognise.</summary>
    public static bool VersionBelow(string installed, string minimum)
    {
        // Parts keeps at most the first four digit runs. A run too large for int becomes 0.
        // Examples: "7.01 beta" gives [7,1]; "24.09" gives [24,9], the same as "24.9".
        static int[] Parts(string v) =>
            Regex.Matches(v, @"\d+").Cast<Match>().Select(m => int.TryParse(m.Value, out var n) ? n : 0).Take(4).ToArray();
        var a = Parts(installed);
        var b = Parts(minimum);
        // No digits at all, including an empty version, means the version can't be compared, so
        // the answer is false.
        if (a.Length == 0) return false;
        // The shorter array is padded with zeros. Example: installed "7.01" against "7.13" is
        // equal at index 0, then 1 < 13 returns true. "7.13.0" against "7.13" never differs.
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x < y;
        }
        // Equal versions end here, so installing exactly the minimum counts as not below.
        return false;
    }

    /// <summary>
    /// The async cache call is blocked on synchronously. The span passed in is three days for quick
    /// scans and six hours otherwise, together with the scan's cancellation token. Any exception
    /// from it reaches Run's catch during enumeration.
    /// </summary>
    private static IEnumerable<Finding> PendingUpdates(ScanContext ctx)
    {
        var cache = Updates.Winget
            .ListAsync(ctx.Quick ? TimeSpan.FromDays(3) : TimeSpan.FromHours(6), ctx.Cancel)
            .GetAwaiter().GetResult();

        // Without winget, a single skipped finding is the whole result.
        if (!cache.Available)
        {
            yield return Check.Skipped("updates.apps", C, "App updates",
                "Windows Package Manager (winget) isn't available, so app updates couldn't be checked. Install \"App Installer\" from the Microsoft Store to turn this on.");
            yield break;
        }

        // No updates at all gives one pass and stops, so the lists below are never both empty.
        if (cache.Updates.Count == 0)
        {
            yield return Check.Pass("updates.apps", C, "Your apps are up to date", "No updates are waiting for your installed apps.");
            yield break;
        }

        // The HighRisk flag splits the updates, and each update lands in exactly one of the two
        // lists.
        var risky = cache.Updates.Where(u => u.HighRisk).ToList();
        var other = cache.Updates.Where(u => !u.HighRisk).ToList();

        // Always High severity. The title is pluralised by count: 1 gives "1 often-attacked app
        // needs updating", 3 gives "3 often-attacked apps need updating".
        if (risky.Count > 0)
            yield return Check.Fail("updates.high_risk", C, Severity.High,
                    $"{risky.Count} often-attacked app{(risky.Count == 1 ? " needs" : "s need")} updating",
                    "Browsers, PDF readers, chat and remote-access apps are the most common way in for attackers. These have updates waiting.")
                .WithEvidence(risky.Select(u => $"{u.Name}: {u.Version} → {u.Available}"))
                .WithGuide("sollalin:updates", "Go to Updates",
                    [ "Open the Updates page in SollaLin.", "Update the apps listed, or open each app and use its own Check for updates option." ]);

        // Severity rises with volume: six other updates gives Medium, five gives Low.
        if (other.Count > 0)
            yield return Check.Warn("updates.apps", C, other.Count > 5 ? Severity.Medium : Severity.Low,
                    $"{other.Count} app{(other.Count == 1 ? " has" : "s have")} updates waiting",
                    "Updates often include security fixes as well as new features.")
                .WithEvidence(other.Select(u => $"{u.Name}: {u.Version} → {u.Available}"))
                .WithGuide("sollalin:updates", "Go to Updates", [ "Open the Updates page in SollaLin.", "Update the apps listed." ]);
        else
            yield return Check.Pass("updates.apps", C, "Your other apps are up to date", "Only the apps listed above need updating.");
    }

    /// <summary>
    /// A record, so equality compares name, version and publisher by value.
    /// </summary>
    public sealed record InstalledApp(string Name, string Version, string Publisher);

    /// <summary>
    /// Match is tested against the app name only. Applies receives the whole app so a rule can also
    /// check its version.
    /// </summary>
    private sealed record Rule(string Id, Regex Match, Func<InstalledApp, bool> Applies, Severity Severity, string Title, string Why);
}
