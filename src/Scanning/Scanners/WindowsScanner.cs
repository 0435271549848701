/*
 * Reads registry values, the Windows Update and shell COM objects, and WMI to judge how well a
 * Windows PC is protected, and turns each result into a Finding in the System category. Run calls
 * the checks in a fixed order through Safe or SafeMany, so a check that throws becomes an error
 * finding under its own id instead of ending the scan. Most findings carry guide steps and a
 * settings link. The UAC findings carry registry fixes instead. OsInfo and IsHomeEdition are
 * public, and they also feed the support and drive encryption checks.
 */
using System.Globalization;
using System.Security.Principal;
using Microsoft.Win32;
using SollaLin.Core;
using SollaLin.Fixes;

namespace SollaLin.Scanning.Scanners;

public sealed class WindowsScanner : IScanner
{
    public string Name => "Windows";
    /// <summary>
    /// Every finding this scanner produces, including the error findings from Safe and SafeMany, is
    /// filed under this one category.
    /// </summary>
    private const string C = Categories.System;

    /// <summary>
    /// Must stay sorted by ascending build, because OsSupport picks the last entry whose build is
    /// at or below the running build. A build between two entries takes the lower entry's name and
    /// end of support. For example, 22635 maps to the 22631 entry.
    /// </summary>
    private static readonly (int Build, string Name, DateTime End)[] Releases =
    {
        (19041, "Windows 10 version 2004", new DateTime(2021, 12, 14)),
        (19042, "Windows 10 version 20H2", new DateTime(2022, 5, 10)),
        (19043, "Windows 10 version 21H1", new DateTime(2022, 12, 13)),
        (19044, "Windows 10 version 21H2", new DateTime(2023, 6, 13)),
        (19045, "Windows 10 version 22H2", new DateTime(2025, 10, 14)),
        (22000, "Windows 11 version 21H2", new DateTime(2023, 10, 10)),
        (22621, "Windows 11 version 22H2", new DateTime(2024, 10, 8)),
        (22631, "Windows 11 version 23H2", new DateTime(2025, 11, 11)),
        (26100, "Windows 11 version 24H2", new DateTime(2026, 10, 13)),
        (26200, "Windows 11 version 25H2", new DateTime(2027, 10, 12)),
    };

    /// <summary>
    /// Findings come out lazily, one check after another as the caller enumerates. The ids passed
    /// here are only used for the log message and the error finding when a check throws. Each check
    /// names its own findings when it succeeds.
    /// </summary>
    public IEnumerable<Finding> Run(ScanContext ctx)
    {
        yield return Safe("os.support", "Windows version is still supported", OsSupport);
        foreach (var f in SafeMany("update.recent", "Windows Update", Updates)) yield return f;
        foreach (var f in SafeMany("uac.enabled", "User Account Control", Uac)) yield return f;
        yield return Safe("secureboot", "Secure Boot", SecureBoot);
        yield return Safe("hvci", "Memory integrity", MemoryIntegrity);
        yield return Safe("bitlocker", "Drive encryption", DriveEncryption);
        yield return Safe("smartscreen", "SmartScreen app protection", SmartScreen);
    }

    /// <summary>
    /// Wraps a single-result check. An exception is logged and replaced by an error finding
    /// carrying the given id and title, so the rest of Run still executes.
    /// </summary>
    static Finding Safe(string id, string title, Func<Finding> check)
    {
        try { return check(); }
        catch (Exception ex) { Log.Error($"Check {id} failed", ex); return Check.Error(id, C, title, ex); }
    }
    /// <summary>
    /// ToList forces the whole iterator to run inside the try. Without it, the check's body would
    /// only execute later, when Run enumerates the result, and an exception would escape this
    /// catch. It would then stop the scan partway through that check's findings.
    /// </summary>
    static IEnumerable<Finding> SafeMany(string id, string title, Func<IEnumerable<Finding>> check)
    {
        try { return check().ToList(); }
        catch (Exception ex) { Log.Error($"Check {id} failed", ex); return new[] { Check.Error(id, C, title, ex) }; }
    }

    /// <summary>
    /// Builds a display name from the kernel build number and the registry's DisplayVersion. For
    /// example, build 22631 with DisplayVersion "23H2" gives "Windows 11 23H2 (build 22631)", and a
    /// missing DisplayVersion drops the middle part. A build of 22000 or higher counts as Windows
    /// 11.
    /// </summary>
    public static (int Build, string Name, bool Managed) OsInfo()
    {
        int build = Environment.OSVersion.Version.Build;
        var key = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        string edition = Reg.GetString(key, "EditionID") ?? "";
        string display = Reg.GetString(key, "DisplayVersion") ?? "";
        string name = $"{(build >= 22000 ? "Windows 11" : "Windows 10")}{(display.Length > 0 ? " " + display : "")} (build {build})";
        // Any EditionID containing one of these words, matched case-insensitively, marks the PC as
        // managed. OsSupport uses this to soften its end-of-support result. A missing EditionID
        // becomes an empty string and so is never managed.
        bool managed = edition.Contains("Enterprise", StringComparison.OrdinalIgnoreCase) ||
                       edition.Contains("Education", StringComparison.OrdinalIgnoreCase) ||
                       edition.Contains("Server", StringComparison.OrdinalIgnoreCase) ||
                       edition.Contains("IoT", StringComparison.OrdinalIgnoreCase);
        return (build, name, managed);
    }

    /// <summary>
    /// A missing EditionID becomes an empty string, which counts as not Home. DriveEncryption uses
    /// this to choose between Device encryption and BitLocker wording and links.
    /// </summary>
    public static bool IsHomeEdition() =>
        (Reg.GetString(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID") ?? "")
        .StartsWith("Core", StringComparison.OrdinalIgnoreCase);

    static Finding OsSupport()
    {
        var (build, name, managed) = OsInfo();
        // With no match, LastOrDefault returns the default tuple: Build 0, a null Name and the
        // minimum DateTime as End.
        var release = Releases.LastOrDefault(r => r.Build <= build);
        // The default tuple has Build 0. That only happens when the build is older than every
        // listed release (below 19041), so there is no end date to show. Managed editions go on to
        // the informational result below: long-term-servicing and server builds that old may still
        // be supported.
        if (release.Build == 0 && !managed)
        {
            return Check.WithGuide(
                Check.Fail("os.support", C, Severity.Critical,
                    "Your version of Windows is no longer supported",
                    $"{name} stopped getting security updates years ago.",
                    "Unsupported Windows doesn't get fixes for newly discovered security holes, so attackers can use them freely."),
                "ms-settings:windowsupdate", "Open Windows Update", new[]
                {
                    "Open Windows Update and install any feature update it offers.",
                    "If none is offered, check whether your PC can run Windows 11 with Microsoft's PC Health Check app.",
                });
        }
        // Builds more than 500 above the newest listed release are assumed to be a release too new
        // for the table and pass without an end date. A build from 26201 up to 26700 still uses
        // the last entry's end date.
        if (build > Releases.Last().Build + 500)
            return Check.Pass("os.support", C, "Windows version is supported",
                $"{name} is getting security updates.");
        // Both End and UtcNow.Date fall on midnight, so days is a whole number. It is 0 on the end
        // date itself, which still counts as supported and lands in the warning below.
        var days = (release.End - DateTime.UtcNow.Date).TotalDays;
        // For a managed build below every listed release, End is the minimum DateTime, so days is
        // hugely negative and this branch shows the fallback text in place of the null Name.
        if (managed && days < 0)
            return Check.Info("os.support", C, "Windows version support",
                $"{name} ({release.Name ?? "older than Windows 10 version 2004"}). Enterprise and Education editions get longer support. Check your organization's schedule.");
        // Only unmanaged PCs reach this point with a past end date, because a managed one already
        // returned the informational result above.
        if (days < 0)
        {
            bool win10 = build < 22000;
            return Check.WithGuide(
                Check.Fail("os.support", C, Severity.Critical,
                    "Your version of Windows no longer gets security updates",
                    $"{release.Name} reached end of support on {release.End:MMMM d, yyyy}.{(win10 ? " (If you enrolled in Windows 10 Extended Security Updates, you're still covered until those end.)" : "")}",
                    "Without security updates, newly found holes in Windows stay open."),
                "ms-settings:windowsupdate", "Open Windows Update", new[]
                {
                    win10 ? "Check whether your PC can upgrade to Windows 11 for free in Windows Update."
                          : "Open Windows Update and install the newest Windows 11 feature update.",
                    "Restart when asked, then run a new scan.",
                });
        }
        // Warns from 60 days before the end date down to the end date itself. For example, an End
        // 45 days away yields a Medium warning that reports "(45 days)".
        if (days <= 60)
            return Check.WithGuide(
                Check.Warn("os.support", C, Severity.Medium,
                    "Your Windows version stops getting updates soon",
                    $"{release.Name} gets security updates only until {release.End:MMMM d, yyyy} ({(int)days} days).",
                    "Upgrade before then so you keep getting security fixes."),
                "ms-settings:windowsupdate", "Open Windows Update", new[]
                {
                    "Open Windows Update and look for a feature update (a new Windows version).",
                    "Choose Download & install, and restart when it's ready.",
                });
        return Check.Pass("os.support", C, "Windows version is supported",
            $"{name} gets security updates until {release.End:MMMM yyyy}.");
    }

    static IEnumerable<Finding> Updates()
    {
        // This stays null if the COM type isn't registered, the history is empty, no entry counts
        // as a successful install, or the query throws. Any of those leads to a Skipped finding
        // instead of a failure.
        DateTime? lastInstall = null;
        try
        {
            var t = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (t != null)
            {
                // Late binding through dynamic calls the Windows Update Agent COM object without a
                // compiled interop assembly. A missing member or a COM error throws here and is
                // caught below.
                dynamic session = Activator.CreateInstance(t)!;
                dynamic searcher = session.CreateUpdateSearcher();
                int total = searcher.GetTotalHistoryCount();
                if (total > 0)
                {
                    // At most 200 history entries are read, starting at index 0. The loop below
                    // keeps the latest qualifying date whatever order they come in.
                    dynamic history = searcher.QueryHistory(0, Math.Min(total, 200));
                    int n = history.Count;
                    for (int i = 0; i < n; i++)
                    {
                        dynamic item = history.Item(i);
                        int op = item.Operation;       // 1 = install
                        int rc = item.ResultCode;      // 2 = succeeded, 3 = succeeded with errors
                        DateTime date = item.Date;
                        // Only install operations that succeeded, or succeeded with errors, count.
                        // Failed or aborted installs and uninstalls never reset the age.
                        if (op == 1 && rc is 2 or 3 && (lastInstall == null || date > lastInstall))
                            lastInstall = date.ToUniversalTime();
                    }
                }
            }
        }
        catch (Exception ex) { Log.Warn("Windows Update history unavailable: " + ex.Message); }

        if (lastInstall == null)
            yield return Check.Skipped("update.recent", C, "Recent Windows updates", "Windows Update history isn't available on this PC.");
        else
        {
            // The cast truncates the span, so 21.9 days reads as 21. The result passes at 21 days
            // or fewer, warns from 22 to 45, and fails above 45.
            int days = (int)(DateTime.UtcNow - lastInstall.Value).TotalDays;
            if (days > 45)
                yield return Check.WithGuide(
                    Check.Fail("update.recent", C, Severity.High,
                        "Windows hasn't installed updates in a while",
                        $"The last update was installed {days} days ago. Microsoft releases security fixes every month.",
                        "Most attacks use security holes that already have a fix. Staying up to date closes them."),
                    "ms-settings:windowsupdate", "Open Windows Update", new[]
                    {
                        "Open Windows Update and choose Check for updates.",
                        "Install everything offered, then restart.",
                    });
            else if (days > 21)
                yield return Check.WithGuide(
                    Check.Warn("update.recent", C, Severity.Medium,
                        "Windows updates are a little behind",
                        $"The last update was installed {days} days ago."),
                    "ms-settings:windowsupdate", "Open Windows Update", new[]
                    {
                        "Open Windows Update and choose Check for updates.",
                        "Install what's offered and restart if asked.",
                    });
            else
                yield return Check.Pass("update.recent", C, "Windows is up to date",
                    "The last update was installed " + (days == 0 ? "today" : days + " days ago") + ".");
        }
        // A missing registry value reaches TryParse as null and fails to parse, so the pause check
        // passes. The value is parsed with the current culture and converted to UTC before it is
        // compared with UtcNow.
        if (DateTime.TryParse(Reg.GetString(@"HKLM\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesExpiryTime"),
            null, DateTimeStyles.AdjustToUniversal, out var paused) && paused > DateTime.UtcNow)
            yield return Check.WithGuide(
                Check.Warn("update.paused", C, Severity.Medium,
                    "Windows updates are paused",
                    $"Updates are paused until {paused.ToLocalTime():MMMM d}. Security fixes won't install until then."),
                "ms-settings:windowsupdate", "Open Windows Update", new[]
                {
                    "Open Windows Update.",
                    "Choose Resume updates.",
                });
        else
            yield return Check.Pass("update.paused", C, "Windows updates aren't paused", "Updates install automatically.");
        // The presence of either key counts as a pending restart. Their contents are not read.
        if (Reg.KeyExists(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired") ||
            Reg.KeyExists(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            yield return Check.WithGuide(
                Check.Warn("update.reboot", C, Severity.Low,
                    "Restart to finish installing updates",
                    "Some updates are downloaded but won't protect you until you restart."),
                "ms-settings:windowsupdate", "Open Windows Update", new[]
                {
                    "Save your work.",
                    "Restart your PC (Start > Power > Update and restart).",
                });
        else
            yield return Check.Pass("update.reboot", C, "No restart waiting", "No updates are waiting for a restart.");
    }

    /// <summary>
    /// A missing value falls back to the value the fixes below write, so a PC without these policy
    /// values is treated as having UAC on, prompting and using the secure desktop.
    /// </summary>
    static IEnumerable<Finding> Uac()
    {
        const string p = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        int lua = Reg.GetInt(p, "EnableLUA") ?? 1;
        int consent = Reg.GetInt(p, "ConsentPromptBehaviorAdmin") ?? 5;
        int secure = Reg.GetInt(p, "PromptOnSecureDesktop") ?? 1;
        // When UAC is off, this is the only UAC finding. Its fix rewrites all three values, so
        // separate prompt and secure-desktop findings would duplicate it. The yield break skips
        // them.
        if (lua == 0)
        {
            // Check.Restart marks the fix as needing a reboot, because a change to EnableLUA only
            // applies after a restart.
            yield return Check.Restart(
                Check.WithFix(
                    Check.Fail("uac.enabled", C, Severity.Critical,
                        "User Account Control is turned off",
                        "Every program you run gets full control of your PC without asking.",
                        "UAC is what stops programs from quietly making system-wide changes, like installing drivers or turning off your antivirus."),
                    "Turn on User Account Control",
                    "Sets UAC back to the Windows default. Takes effect after a restart.",
                    FixOp.RegDword(p, "EnableLUA", 1),
                    FixOp.RegDword(p, "ConsentPromptBehaviorAdmin", 5),
                    FixOp.RegDword(p, "PromptOnSecureDesktop", 1)));
            yield break;
        }
        yield return Check.Pass("uac.enabled", C, "User Account Control is on", "Programs must ask before making system-wide changes.");
        // Only a value of 0 fails. Every other ConsentPromptBehaviorAdmin value, including
        // non-default ones, passes.
        if (consent == 0)
            yield return Check.WithFix(
                Check.Fail("uac.prompt", C, Severity.High,
                    "Programs get admin rights without asking",
                    "User Account Control is set to \"Never notify\", so any program can take admin rights silently."),
                "Restore the permission prompt",
                "Sets UAC to \"Notify me only when apps try to make changes\" (the Windows default).",
                FixOp.RegDword(p, "ConsentPromptBehaviorAdmin", 5));
        else
            yield return Check.Pass("uac.prompt", C, "Admin permission prompts are on", "Programs ask before taking admin rights.");
        if (secure == 0)
            yield return Check.WithFix(
                Check.Warn("uac.securedesktop", C, Severity.Low,
                    "Permission prompts aren't shown on the secure desktop",
                    "Other programs could interfere with, or click on, the admin permission prompt."),
                "Use the secure desktop",
                "Shows UAC prompts on the dimmed secure desktop (the Windows default).",
                FixOp.RegDword(p, "PromptOnSecureDesktop", 1));
        else
            yield return Check.Pass("uac.securedesktop", C, "Permission prompts are protected", "UAC prompts appear on the secure desktop.");
    }

    /// <summary>
    /// Three outcomes: 1 passes, a missing value is read as a PC started in legacy BIOS mode and
    /// reported as information, and any other value is a warning with firmware steps.
    /// </summary>
    static Finding SecureBoot()
    {
        const string k = @"HKLM\SYSTEM\CurrentControlSet\Control\SecureBoot\State";
        int? enabled = Reg.GetInt(k, "UEFISecureBootEnabled");
        if (enabled == 1)
            return Check.Pass("secureboot", C, "Secure Boot is on", "Only trusted software can load while your PC starts.");
        if (enabled == null)
            return Check.Info("secureboot", C, "Secure Boot isn't available",
                "This PC starts in legacy (BIOS) mode, so Secure Boot can't be used. Newer PCs start in UEFI mode, which supports it.");
        // The null link and label leave this guide without an open-settings button, because the
        // setting lives in firmware and not in Windows.
        return Check.WithGuide(
            Check.Warn("secureboot", C, Severity.Medium,
                "Secure Boot is off",
                "Your PC supports Secure Boot, but it's turned off.",
                "Secure Boot blocks \"bootkits\", malware that loads before Windows and hides from antivirus."),
            null, null, new[]
        {
            "Secure Boot is switched on in your PC's firmware (UEFI) settings, not in Windows.",
            "Go to Settings > System > Recovery > Advanced startup > Restart now, then Troubleshoot > Advanced options > UEFI Firmware Settings.",
            "Find Secure Boot (often under Boot or Security), set it to Enabled, then save and exit.",
            "If you're not comfortable changing firmware settings, ask your PC maker's support. It's safe, but menus differ between PCs.",
        });
    }

    /// <summary>
    /// Any value other than 1, including a missing key, gives the Low warning, so a PC that never
    /// configured Core isolation is reported as off.
    /// </summary>
    static Finding MemoryIntegrity()
    {
        int? enabled = Reg.GetInt(@"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled");
        if (enabled == 1)
            return Check.Pass("hvci", C, "Memory integrity is on",
                "Windows checks that drivers are trustworthy before letting them run.");
        return Check.WithGuide(
            Check.Warn("hvci", C, Severity.Low,
                "Memory integrity is off",
                "Memory integrity (part of Core isolation) stops malicious or vulnerable drivers from taking over Windows.",
                "Some old drivers aren't compatible, which is why it's left to you to switch on."),
            "windowsdefender://coreisolation/", "Open Core isolation", new[]
        {
            "Open Windows Security > Device security > Core isolation details.",
            "Turn on Memory integrity. If Windows lists incompatible drivers, update or remove them first.",
            "Restart your PC.",
        });
    }

    static Finding DriveEncryption()
    {
        // Falls back to "C:" if SystemDrive is unset. The trailing backslash turns the drive
        // letter into a root path that Shell NameSpace accepts.
        string drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:") + "\\";
        int? prot = null;
        try
        {
            var t = Type.GetTypeFromProgID("Shell.Application");
            if (t != null)
            {
                dynamic shell = Activator.CreateInstance(t)!;
                dynamic folder = shell.NameSpace(drive);
                // The null-conditional calls let a missing folder or property leave prot null
                // rather than throw. A non-numeric value also leaves it null.
                string? val = folder?.Self?.ExtendedProperty("System.Volume.BitLockerProtection")?.ToString();
                if (val != null && int.TryParse(val, out int v)) prot = v;
            }
        }
        catch (Exception ex) { Log.Warn("BitLocker state unavailable: " + ex.Message); }
        // The protection codes are sorted into groups here: 1, 3 and 6 pass, 5 counts as
        // suspended, null or 0 means no report, and any other value fails as unencrypted.
        if (prot is 1 or 3 or 6)
            return Check.Pass("bitlocker", C, "Your drive is encrypted",
                "Drive " + drive.TrimEnd('\\') + " is protected by BitLocker / device encryption.");
        if (prot == 5)
            return Check.WithGuide(
                Check.Warn("bitlocker", C, Severity.Medium,
                    "Drive encryption is paused",
                    "BitLocker is suspended, so your files are readable if someone takes the drive out of the PC."),
                "control:/name Microsoft.BitLockerDriveEncryption", "Open BitLocker", new[]
                {
                    "Open BitLocker Drive Encryption.",
                    "Choose Resume protection next to your system drive.",
                });
        // IsPortable runs two WMI queries, so it and the edition lookup only happen after the
        // early returns above have ruled out the pass and suspended cases.
        bool portable = IsPortable();
        bool home = IsHomeEdition();
        if (prot is null or 0)
            return Check.Info("bitlocker", C, "Drive encryption isn't available",
                home ? "BitLocker isn't included in Windows Home. If your PC supports it, look for Device encryption under Settings > Privacy & security."
                     : "Windows couldn't report encryption for your system drive. It may not support BitLocker.");
        // A portable PC raises the severity to High. Home editions get the Device encryption
        // settings page, and other editions get the BitLocker control panel.
        return Check.WithGuide(
            Check.Fail("bitlocker", C, portable ? Severity.High : Severity.Medium,
                "Your drive isn't encrypted",
                portable ? "If this laptop is lost or stolen, anyone can take the drive out and read your files."
                         : "Anyone with physical access to this PC could read your files by removing the drive.",
                "Encryption keeps your files unreadable without your Windows sign-in."),
            home ? "ms-settings:deviceencryption" : "control:/name Microsoft.BitLockerDriveEncryption",
            home ? "Open Device encryption" : "Open BitLocker",
            new[]
            {
                "First, make sure you can get your recovery key later. Sign in to Windows with a Microsoft account, or be ready to save the key somewhere safe.",
                home ? "Open Settings > Privacy & security > Device encryption and turn it on."
                     : "Open BitLocker Drive Encryption and choose Turn on BitLocker next to your system drive.",
                "Save the recovery key when asked (your Microsoft account, a USB stick or a printout, but not on this PC's own drive).",
                "Keep using your PC while it encrypts in the background.",
            });
    }

    /// <summary>
    /// A PC counts as portable if any enclosure reports one of the listed chassis type codes. If
    /// none does, any Win32_Battery instance also makes it portable.
    /// </summary>
    static bool IsPortable()
    {
        foreach (var enc in Wmi.Query("root\\cimv2", "SELECT ChassisTypes FROM Win32_SystemEnclosure"))
        {
            // The pattern match only accepts a ushort array. A missing property or a value of
            // another type skips to the next enclosure and then to the battery query.
            if (enc.TryGetValue("ChassisTypes", out var ct) && ct is ushort[] types &&
                types.Any(t => t is 8 or 9 or 10 or 11 or 14 or 30 or 31 or 32))
                return true;
        }
        return Wmi.Query("root\\cimv2", "SELECT Name FROM Win32_Battery").Count > 0;
    }

    static Finding SmartScreen()
    {
        // The policy value takes precedence: 0 fails whatever Explorer says, and any other value
        // that is present passes.
        int? policy = Reg.GetInt(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\System", "EnableSmartScreen");
        string? explorer = Reg.GetString(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", "SmartScreenEnabled");
        // The Explorer value is consulted only when no policy is set, and only "Off", matched
        // case-insensitively, fails. A missing Explorer value passes.
        if (policy == 0 || (policy == null && string.Equals(explorer, "Off", StringComparison.OrdinalIgnoreCase)))
            return Check.WithGuide(
                Check.Fail("smartscreen", C, Severity.High,
                    "SmartScreen is off for apps and files",
                    "Windows won't warn you before you run a program that's known to be malicious or very new.",
                    "SmartScreen blocks a large share of malware downloads before they ever run."),
                "windowsdefender://appbrowser/", "Open App & browser control", new[]
                {
                    "Open Windows Security > App & browser control > Reputation-based protection settings.",
                    "Turn on Check apps and files.",
                });
        return Check.Pass("smartscreen", C, "SmartScreen checks apps and files", "Windows warns you before running unrecognized downloads.");
    }
}
