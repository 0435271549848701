/*
 * Runs four independent sign-in checks and turns each into findings: automatic sign-in and a
 * stored password, the Guest account and accounts with no password, whether the current user holds
 * admin rights, and whether the PC locks itself. Run wraps every check so one failing check
 * becomes an error finding instead of stopping the rest. Data comes from the registry, WMI, Win32
 * calls declared here and powercfg output. Several findings carry fix operations or manual steps
 * for the user.
 */
using System.Runtime.InteropServices;
using SollaLin.Core;
using SollaLin.Fixes;

namespace SollaLin.Scanning.Scanners;

/// <summary>
/// Sign-in and account checks: automatic sign-in, the Guest account, accounts
/// without a password, everyday admin use and the screen lock.
/// </summary>
public sealed class AccountsScanner : IScanner
{
    public string Name => "Accounts";
    /// <summary>
    /// Category given to every finding this scanner produces, including the error findings from
    /// Run.
    /// </summary>
    private const string C = Categories.Accounts;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "SYSLIB1054", Justification = "DllImport keeps the error-code behaviour this repo already relies on; a LibraryImport conversion would change it.")]
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string user, string domain, string password, int logonType, int provider, out IntPtr token);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Used only by DailyAdmin to read the token's elevation type as a 4-byte integer.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "SYSLIB1054", Justification = "DllImport keeps the error-code behaviour this repo already relies on; a LibraryImport conversion would change it.")]
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returned);

    /// <summary>
    /// The check methods are lazy iterators, so their work and any exception happen inside Try's
    /// AddRange, not when they are called.
    /// </summary>
    public IEnumerable<Finding> Run(ScanContext ctx)
    {
        List<Finding> all = [];
        // Findings a check yielded before it threw stay in the list, followed by an error finding
        // carrying the check's id and title.
        void Try(string id, string title, Func<IEnumerable<Finding>> f)
        {
            try { all.AddRange(f()); }
            catch (Exception ex) { Log.Error($"Check {id} failed", ex); all.Add(Check.Error(id, C, title, ex)); }
        }

        // Order here is the order of findings in the result; each call is isolated, so a failing
        // check doesn't stop the ones after it.
        Try("accounts.autologon", "Automatic sign-in", AutoLogon);
        Try("accounts.guest", "Local accounts", LocalAccounts);
        Try("accounts.admin", "Administrator use", DailyAdmin);
        Try("accounts.lock", "Screen lock", ScreenLock);


        return all;
    }

    private static IEnumerable<Finding> AutoLogon()
    {
        // A missing value gives null, which counts as off.
        var on = Reg.GetString(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "AutoAdminLogon") == "1";
        // Only the value's presence matters, so even an empty stored password counts.
        var pw = Reg.Get(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "DefaultPassword") != null;
        // Both set gives the Critical case; auto sign-in without a stored password falls to the
        // Medium warning; anything else passes.
        if (on && pw)
        {
            // noundo: deleting the stored password outright can't be reversed.
            var delete = FixOp.RegDelete(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "DefaultPassword");
            // Marks the delete operation as one the fix system must not offer to undo.
            delete.Args["noundo"] = "1";
            yield return Check.WithFix(
                Check.Fail(
                    id: "accounts.autologon", category: C, severity: Severity.Critical,
                    "Your Windows password is stored in plain text",
                    "Windows is set to sign in automatically, and your password is saved unencrypted in the registry. Any program can read it.",
                    "Anyone who starts this PC gets straight in, and malware can grab the password and reuse it elsewhere."),
                title: "Remove the stored password",
                detail: "Deletes the saved password and turns off automatic sign-in. You'll type your password (or PIN) when Windows starts. This can't be undone, but you can set up automatic sign-in again if you need it.",
                ops:
                [
                    FixOp.RegString(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "AutoAdminLogon", "0"),
                    delete,
                ]);
        }
        else if (on)
        {
            yield return Check.WithGuide(
                Check.Warn("accounts.autologon", C, Severity.Medium, "Windows signs in automatically", "Anyone who turns on this PC gets into your account without a password."),
                steps: ["Press Windows+R, type netplwiz and press Enter.",
                        "Tick \"Users must enter a user name and password to use this computer\" and choose OK.",
                        "If that box isn't shown, go to Settings > Accounts > Sign-in options and turn off \"For improved security, only allow Windows Hello sign-in\" first."]);
        }
        else
        {
            yield return Check.Pass("accounts.autologon", C, "Windows asks you to sign in", "Automatic sign-in is off and no password is stored in plain text.");
        }
    }

    /// <summary>
    /// LogonUser with an empty password against the local machine succeeding (or
    /// failing with account-issue) rather than specifically "bad password" means
    /// <paramref name="user"/> has no password at all.
    /// </summary>
    private static bool HasBlankPassword(string user)
    {
        // An empty password tried as a network logon against "." (the local machine); success
        // means the account accepts a blank password.
        if (LogonUser(user, ".", "", LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out var token))
        {
            CloseHandle(token);
            // The token from a successful logon must be closed here, since nothing else holds it.
            return true;
        }
        // 1327 = ERROR_ACCOUNT_RESTRICTION: logon refused because the account has
        // a blank/restricted password. 1326 = wrong password (account HAS one).
        return Marshal.GetLastWin32Error() == 1327; // ERROR_ACCOUNT_RESTRICTION
    }

    /// <summary>
    /// Yields two findings: accounts.guest and accounts.blank_password.
    /// </summary>
    private static IEnumerable<Finding> LocalAccounts()
    {
        var host = Environment.MachineName;
        // Single quotes in the machine name are doubled so they stay inside the WQL string
        // literal.
        var accounts = Wmi.Query("root\\cimv2",
            $"SELECT Name, SID, Disabled, Lockout FROM Win32_UserAccount WHERE LocalAccount = TRUE AND Domain = '{host.Replace("'", "''")}'");

        // The built-in Guest account's SID ends in -501.
        var guest = accounts.FirstOrDefault(a => (Wmi.Str(a, "SID") ?? "").EndsWith("-501"));
        // Only an explicit false counts as enabled, so an unknown Disabled value reports the Guest
        // account as off.
        if (guest != null && Wmi.Bool(guest, "Disabled") == false)
        {
            // The account's real name is needed for the fix, since the Guest account can be
            // renamed; "Guest" is only the fallback.
            var name = Wmi.Str(guest, "Name") ?? "Guest";
            yield return Check.WithFix(Check.Fail("accounts.guest", C, Severity.Medium, "The Guest account is on", "Anyone can use this PC through the Guest account without a password."),
                title: "Turn off the Guest account", detail: "Disables the built-in Guest account.",
                ops: [FixOp.Account(name, false)]);
        }
        else yield return Check.Pass("accounts.guest", C, "The Guest account is off", "Nobody can use this PC without their own account.");

        var blank = new List<string>();
        // Disabled accounts are skipped; a null Lockout still counts as not locked out, so such
        // accounts are tested.
        foreach (var a in accounts.Where(a => Wmi.Bool(a, "Disabled") == false && Wmi.Bool(a, "Lockout") != true))
        {
            // Skip the built-in Guest, DefaultAccount and WDAGUtilityAccount.
            if (System.Text.RegularExpressions.Regex.IsMatch(Wmi.Str(a, "SID") ?? "", @"-(501|503|504)$")) continue;
            var name = Wmi.Str(a, "Name");
            // Each remaining account costs one LogonUser call; nameless entries are skipped.
            if (!string.IsNullOrEmpty(name) && HasBlankPassword(name)) blank.Add(name);
        }
        // The title follows the count, e.g. 1 gives "1 account has no password" and 3 gives "3
        // accounts have no password"; the names go in as evidence.
        if (blank.Count > 0)
            yield return Check.WithGuide(
                Check.WithEvidence(Check.Fail("accounts.blank_password", C, Severity.High,
                    $"{blank.Count} account{(blank.Count == 1 ? " has" : "s have")} no password", "Anyone who can reach this PC, in person or sometimes over the network, can sign in to these accounts."), blank),
                link: "ms-settings:signinoptions", linkLabel: "Open Sign-in options",
                steps: ["If it's your account: Settings > Accounts > Sign-in options > Password > Add.",
                        "For other accounts: Settings > Accounts > Other users. Remove accounts nobody uses, or sign in as that person and add a password."]);
        else yield return Check.Pass("accounts.blank_password", C, "Every account has a password", "No active account can be used without a password.");
    }

    /// <summary>
    /// Yields one finding: a pass for a non-admin, or an informational note with steps for an
    /// admin.
    /// </summary>
    private static IEnumerable<Finding> DailyAdmin()
    {
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();

        // TokenElevationType: 1 default, 2 full (admin rights NOT stripped), 3 limited.
        GetTokenInformation(id.Token, 18, out var et, 4, out _);
        var principal = new System.Security.Principal.WindowsPrincipal(id);
        // A limited (3) token belongs to an admin whose rights UAC filtered, and IsInRole can
        // report false for it, so the elevation type is checked alongside the role.
        var isAdmin = et is 2 or 3 || principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

        if (!isAdmin)
        {
            yield return Check.Pass("accounts.admin", C, "You use a standard account", "Everyday use without admin rights limits what malware can do.");
            yield break;
        }

        // Being an admin isn't automatically a problem; with UAC on, tools prompt
        // for consent. This is informational, not an error.
        yield return Check.WithGuide(
            Check.Info("accounts.admin", C, "You use an administrator account every day",
                "That's common and fine with User Account Control on. For extra safety, some people keep a separate admin account and use a standard account day to day."),
            link: "ms-settings:otherusers", linkLabel: "Open Other users",
            steps: ["Create a second account and make it an Administrator (Settings > Accounts > Other users).",
                    "Sign in with the new admin account, then change your everyday account to a Standard user.",
                    "When something needs admin rights, Windows asks for the admin account's password."]);
    }

    /// <summary>
    /// Tries three ways the PC might lock itself, in order, and passes on the first that locks
    /// within the limit; only when none does is the warning with a fix returned.
    /// </summary>
    private static IEnumerable<Finding> ScreenLock()
    {
        // Machine policy wins if set.
        var policy = Reg.GetInt(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "InactivityTimeoutSecs");
        // Timeouts are in seconds, so 900 is 15 minutes; a shorter time is shown as whole minutes,
        // so 90 becomes 1, and one under a minute in seconds.
        if (policy is > 0 and <= 900) { yield return Check.Pass("accounts.lock", C, "Your PC locks when you step away", $"It locks after {(policy < 60 ? $"{policy} seconds" : $"{policy / 60} minutes")} of inactivity."); yield break; }

        // Screen saver with lock-on-resume (the classic enforced desktop setting).
        var ssActive = Reg.GetString(@"HKCU\Control Panel\Desktop", "ScreenSaveActive") == "1"
            && !string.IsNullOrEmpty(Reg.GetString(@"HKCU\Control Panel\Desktop", "SCRNSAVE.EXE"));
        // The screen saver only locks on resume when this is "1".
        var secure = Reg.GetString(@"HKCU\Control Panel\Desktop", "ScreenSaverIsSecure") == "1";
        // A missing or non-numeric timeout leaves 0, which fails the range test below.
        int.TryParse(Reg.GetString(@"HKCU\Control Panel\Desktop", "ScreenSaveTimeOut"), out var ssTimeout);
        // All three must hold: e.g. an active screen saver with timeout "600" but
        // ScreenSaverIsSecure unset doesn't pass.
        if (ssActive && secure && ssTimeout is > 0 and <= 900)
        {
            yield return Check.Pass("accounts.lock", C, "Your PC locks when you step away", $"The screen locks after {(ssTimeout < 60 ? $"{ssTimeout} seconds" : $"{ssTimeout / 60} minutes")}.");
            yield break;
        }

        // Power plan: the PC goes to sleep and Windows asks for a password on wake.
        var (sleep, prompt) = PowerSetting("SUB_SLEEP", "STANDBYIDLE");
        // Only the AC value is used; the sleep call above likewise supplies just the AC standby
        // timeout.
        var (password, _) = PowerSetting("SUB_NONE", "CONSOLELOCK");
        // Sleep is in seconds, so the limit is 30 minutes; 0 means the PC never sleeps and fails
        // here.
        if (sleep is > 0 and <= 1800 && password != 0)
        {
            // Minutes are whole, e.g. 1200 seconds shows as 20 minutes.
            yield return Check.Pass("accounts.lock", C, "Your PC locks when you step away", $"It goes to sleep after {sleep / 60} minutes and asks you to sign in when it wakes.");
            yield break;
        }

        // Not set up to lock itself: offer to turn on the classic Windows
        // screen saver that locks.
        yield return Check.WithGuide(
            Check.WithFix(
                Check.Warn("accounts.lock", C, Severity.Low, "Your PC doesn't lock itself", "If you walk away, your PC stays unlocked, and anyone nearby can use it."),
                title: "Lock after 10 minutes",
                detail: "Turns on a blank screen saver that locks the PC after 10 minutes of inactivity. Press Windows+L to lock straight away any time.",
                ops:
                [
                    FixOp.RegString(@"HKCU\Control Panel\Desktop", "ScreenSaveActive", "1"),
                    FixOp.RegString(@"HKCU\Control Panel\Desktop", "ScreenSaveTimeOut", "600"),
                    FixOp.RegString(@"HKCU\Control Panel\Desktop", "ScreenSaverIsSecure", "1"),
                    FixOp.RegString(@"HKCU\Control Panel\Desktop", "SCRNSAVE.EXE", System.IO.Path.Combine(Environment.SystemDirectory, "scrnsave.scr")),
                    FixOp.Refresh("screensaver"),
                ]),
            link: "ms-settings:lockscreen", linkLabel: "Open Lock screen settings",
            steps: ["Or do it yourself: Settings > Personalization > Lock screen > Screen saver.",
                    "Pick a screen saver, set Wait to 10 minutes and tick \"On resume, display logon screen\"."]);
    }

    /// <summary>AC and DC values for a power-plan setting. Reads them back from the active plan.</summary>
    private static (int? ac, int? dc) PowerSetting(string subgroup, string setting)
    {
        // Any failure, including a powercfg error or timeout, is logged as a warning and gives
        // (null, null), which fails the range tests in ScreenLock.
        try
        {
            // Queries only the active power plan, with a 10-second limit.
            var r = Proc.Run(Proc.System32("powercfg.exe"), ["/q", "SCHEME_CURRENT", subgroup, setting], TimeSpan.FromSeconds(10));
            // Each 8-digit hex value after a colon is parsed, e.g. "0x00000708" gives 1800; values
            // from 0x80000000 upward come out negative.
            var values = System.Text.RegularExpressions.Regex.Matches(r.Output, @":\s*0x([0-9a-fA-F]{8})")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => Convert.ToInt32(m.Groups[1].Value, 16)).ToList();
            // The current AC and DC values are the last two listed.
            if (values.Count >= 2) return (values[^2], values[^1]);
        }
        catch (Exception ex) { Log.Warn("powercfg failed: " + ex.Message); }
        // Also reached when fewer than two values were found.
        return (null, null);
    }

    /// <summary>
    /// Logon type and provider passed to LogonUser in HasBlankPassword.
    /// </summary>
    private const int LOGON32_LOGON_NETWORK = 3;
    private const int LOGON32_PROVIDER_DEFAULT = 0;
}
