/*
 * Checks the PC's antivirus protection through WMI and turns what it finds into a list of
 * findings. Run wraps Evaluate, so any exception becomes a single error finding. Evaluate first
 * reads the Security Center products and Defender's status. If nothing is on, it returns one
 * critical failure. If a third-party product is on while Defender isn't active, it reports only
 * that product. Otherwise it checks Defender's real-time protection, definition age, tamper
 * protection, unwanted-app blocking and quick-scan age. Failures carry either guide steps or a fix
 * operation that acts on Defender.
 */
using SollaLin.Core;
using SollaLin.Fixes;

namespace SollaLin.Scanning.Scanners;

public sealed class ProtectionScanner : IScanner
{
    private const string C = Categories.Protection;
    public string Name => "Protection";

    /// <summary>
    /// Any exception from Evaluate, including a failed WMI query, is logged and returned as one
    /// av.present error, so the caller still gets a finding.
    /// </summary>
    public IEnumerable<Finding> Run(ScanContext ctx)
    {
        try { return Evaluate(); }
        catch (Exception ex)
        {
            Log.Error("Protection scan failed", ex);
            return new List<Finding> { Check.Error("av.present", C, "Antivirus", ex) };
        }
    }

    private sealed record AvProduct(string Name, bool Enabled, bool UpToDate, bool IsDefender);

    private static List<AvProduct> Products()
    {
        var list = new List<AvProduct>();
        var rows = Wmi.Query(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
        foreach (var r in rows)
        {
            string name = Wmi.Str(r, "displayName") ?? "Unknown antivirus";
            // A missing productState becomes 0, which formats as "000000": the product then counts
            // as switched off but up to date.
            int state = (int?)Wmi.Long(r, "productState") ?? 0;
            // productState is a hex value; the middle byte is protection state (10/11 = on) and the last byte is signature freshness (00 = up to date)
            string hex = state.ToString("X6");
            // Example: a state of 397568 formats as "061100", so hex[2..4] is "11" (enabled) and
            // hex[4..6] is "00" (up to date).
            bool enabled = hex[2..4] is "10" or "11";
            bool upToDate = hex[4..6] == "00";
            // A product counts as Defender only when its display name contains "Defender",
            // ignoring case.
            list.Add(new AvProduct(name, enabled, upToDate, name.Contains("Defender", StringComparison.OrdinalIgnoreCase)));
        }
        return list;
    }

    private static List<Finding> Evaluate()
    {
        var findings = new List<Finding>();
        var products = Products();
        var enabled = products.Where(p => p.Enabled).ToList();

        // FirstOrDefault gives null when the Defender namespace returns no rows, and every later
        // Defender check depends on this row.
        var defender = Wmi.Query(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus").FirstOrDefault();
        string mode = defender != null ? Wmi.Str(defender, "AMRunningMode") ?? "" : "";
        // Defender counts as the active antivirus when it is enabled and not running in passive mode
        bool defenderActive = defender != null && Wmi.Bool(defender, "AntivirusEnabled") == true
            && !mode.Contains("Passive", StringComparison.OrdinalIgnoreCase);

        // Reaching this failure needs both conditions: no Security Center product reports itself
        // enabled, and Defender is not active. Because no product is enabled here, every listed
        // name is one that is installed but off.
        if (enabled.Count == 0 && !defenderActive)
        {
            findings.Add(Check.WithGuide(
                Check.Fail("av.present", C, Severity.Critical, "No antivirus is protecting this PC",
                    products.Count > 0 ? string.Join(", ", products.Select(p => p.Name)) + " is installed but switched off." : "Windows didn't report any active antivirus.",
                    "Without antivirus, nothing is checking downloads, email attachments and USB drives for malware."),
                "windowsdefender://threat/", "Open Virus & threat protection",
                new[] { "Open Windows Security > Virus & threat protection.", "If another antivirus is listed, open it and turn protection on, or uninstall it so Microsoft Defender takes over.", "Otherwise, choose Turn on under Microsoft Defender Antivirus." }));
            return findings;
        }

        // A third-party product is reported only while Defender is not active. If Defender is
        // active, the Defender checks below run even when another product is also on.
        var thirdParty = enabled.FirstOrDefault(p => !p.IsDefender);
        if (thirdParty != null && !defenderActive)
        {
            findings.Add(Check.Pass("av.present", C, "Antivirus is on", $"{thirdParty.Name} is protecting this PC."));
            if (!thirdParty.UpToDate)
                findings.Add(Check.WithGuide(Check.Fail("av.definitions", C, Severity.High, $"{thirdParty.Name} is out of date",
                    "Its virus definitions are old, so it can miss recent threats."),
                    null, null, new[] { $"Open {thirdParty.Name}.", "Look for Update or Check for updates and run it." }));
            else
                findings.Add(Check.Pass("av.definitions", C, "Virus definitions are current", $"{thirdParty.Name} reports up-to-date definitions."));
            return findings;
        }

        // Microsoft Defender
        findings.Add(Check.Pass("av.present", C, "Antivirus is on", "Microsoft Defender Antivirus is protecting this PC."));

        // Reaching this line with no Defender row means Security Center listed only Defender-named
        // products as enabled. In that case only the pass above is reported.
        if (defender == null) return findings;

        // The check uses "is false", so a missing value falls to the else branch and counts as on.
        if (Wmi.Bool(defender, "RealTimeProtectionEnabled") is false)
            findings.Add(Check.WithGuide(Check.Fail("defender.realtime", C, Severity.Critical, "Real-time protection is off",
                    "Defender only checks files when you run a manual scan, so malware can run unnoticed."),
                "windowsdefender://threat/", "Open Virus & threat protection",
                new[] { "Open Windows Security > Virus & threat protection > Manage settings.", "Turn on Real-time protection." }));
        else
            findings.Add(Check.Pass("defender.realtime", C, "Real-time protection is on", "Files are checked as they're opened and downloaded."));

        long? sigAge = Wmi.Long(defender, "AntivirusSignatureAge");
        // Example: an age of 5 days gives a Medium failure and 10 days gives High. An age of 3
        // days or less passes, and a missing age adds no finding.
        if (sigAge is > 3)
            findings.Add(Check.WithFix(Check.Fail("defender.signatures", C, sigAge > 7 ? Severity.High : Severity.Medium, "Virus definitions are out of date",
                    $"Defender's definitions are {sigAge} days old, so it can miss new threats."),
                "Update virus definitions", "Downloads the latest definitions from Microsoft.", FixOp.DefenderAction("signatureUpdate")));
        else if (sigAge != null)
            findings.Add(Check.Pass("defender.signatures", C, "Virus definitions are current", "Defender updated its definitions recently."));

        // A missing tamper value matches neither branch, so no defender.tamper finding is added.
        if (Wmi.Bool(defender, "IsTamperProtected") is false)
            findings.Add(Check.WithGuide(Check.Warn("defender.tamper", C, Severity.Medium, "Tamper protection is off",
                    "Malware could switch off Defender's protection without you noticing."),
                "windowsdefender://threat/", "Open Virus & threat protection",
                new[] { "Open Windows Security > Virus & threat protection > Manage settings.", "Turn on Tamper Protection." }));
        else if (Wmi.Bool(defender, "IsTamperProtected") == true)
            findings.Add(Check.Pass("defender.tamper", C, "Tamper protection is on", "Other programs can't turn off Defender's protection."));

        // Potentially unwanted app (PUA) blocking stops adware and bundled junk. 0 or 2 means Defender won't block it.
        var pref = Wmi.Query(@"root\Microsoft\Windows\Defender", "SELECT PUAProtection FROM MSFT_MpPreference").FirstOrDefault();
        // With no preference row or no value, pua is null, and neither branch adds a finding.
        // Values other than 0, 1 or 2 are also skipped.
        long? pua = pref == null ? null : Wmi.Long(pref, "PUAProtection");
        if (pua is 0 or 2)
            findings.Add(Check.WithFix(Check.Warn("defender.pua", C, Severity.Low, "Unwanted-app blocking is off",
                    "Defender won't block adware, browser hijackers and bundled junk that sneaks in with free downloads."),
                "Block potentially unwanted apps", "Turns on Defender's potentially unwanted app (PUA) blocking.", FixOp.Defender("PUAProtection", "1")));
        else if (pua == 1)
            findings.Add(Check.Pass("defender.pua", C, "Unwanted apps are blocked", "Defender blocks adware and bundled junk."));

        // Only ages from 31 to 99999 days warn. The never-scanned value is above 30, so it fails
        // the pass branch as well, and a missing age adds nothing.
        long? scanAge = Wmi.Long(defender, "QuickScanAge");
        // A brand-new Defender install can report 4294967295 (the maximum) because it has never run a
        // quick scan; that gives neither a warning nor a pass.
        if (scanAge is > 30 and < 100000)
            findings.Add(Check.WithFix(Check.Warn("defender.scan", C, Severity.Low, "No virus scan in over a month",
                    $"Defender's last quick scan was {scanAge} days ago. Real-time protection still runs, but a scan double-checks what's already on your PC."),
                "Run a quick scan now", "Runs a Microsoft Defender quick scan. This takes a few minutes.", FixOp.DefenderAction("quickScan")));
        else if (scanAge is <= 30)
            findings.Add(Check.Pass("defender.scan", C, "Scanned recently", "Defender has run a scan in the last month."));

        // The av.present pass always comes first, followed by the Defender findings in the order
        // they were checked.
        return findings;
    }
}
