using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SollaLin.Core;

namespace SollaLin.Fixes;

/// <summary>
/// Applies single FixOps and works out how to reverse each. Registry changes go straight to the
/// registry; everything else goes through Windows' own tools (netsh, schtasks, net, PowerShell).
/// </summary>
public static class FixExecutor
{
    private const string Desktop = @"HKCU\Control Panel\Desktop";
    private const string Approved = @"\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>Every registry value a scanner's fix writes or deletes, by key; nothing else may be touched.</summary>
    private static readonly Dictionary<string, string[]> RegistryTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        [@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"] = ["EnableLUA", "ConsentPromptBehaviorAdmin", "PromptOnSecureDesktop"],
        [@"HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server"] = ["fDenyTSConnections"],
        [@"HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"] = ["UserAuthentication"],
        [@"HKLM\SYSTEM\CurrentControlSet\Control\Remote Assistance"] = ["fAllowToGetHelp"],
        [@"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters"] = ["SMB1"],
        [@"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient"] = ["EnableMulticast"],
        [@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"] = ["AutoAdminLogon", "DefaultPassword"],
        [@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection"] = ["AllowTelemetry", "MaxTelemetryAllowed"],
        [Desktop] = ["ScreenSaveActive", "ScreenSaveTimeOut", "ScreenSaverIsSecure", "SCRNSAVE.EXE"],
        [@"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo"] = ["Enabled"],
        [@"HKCU\Software\Microsoft\Windows\CurrentVersion\Privacy"] = ["TailoredExperiencesWithDiagnosticDataEnabled"],
        [@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced"] = ["Start_TrackProgs"],
        [@"HKCU\Control Panel\International\User Profile"] = ["HttpAcceptLanguageOptOut"],
        [@"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager"] =
        [
            "SubscribedContent-338393Enabled", "SubscribedContent-353694Enabled", "SubscribedContent-353696Enabled",
            "SubscribedContent-338388Enabled", "SubscribedContent-338389Enabled", "SubscribedContent-310093Enabled",
            "SystemPaneSuggestionsEnabled", "SoftLandingEnabled",
        ],
        [@"HKCU\Software\Microsoft\Clipboard"] = ["EnableCloudClipboard"],
        [@"HKCU\Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy"] = ["HasAccepted"],
        [@"HKCU\Software\Microsoft\Input\TIPC"] = ["Enabled"],
    };

    private static readonly string[] ApprovedKeys =
        ["HKCU" + Approved + "Run", "HKLM" + Approved + "Run", "HKLM" + Approved + "Run32", "HKCU" + Approved + "StartupFolder", "HKLM" + Approved + "StartupFolder"];

    /// <summary>
    /// Throws for anything the scanners don't create. Undo ops pass too, since they only restore
    /// earlier values of the same settings. The elevated helper calls this on every op it is handed.
    /// </summary>
    public static void Validate(FixOp op)
    {
        bool ok = op.Type switch
        {
            "regDword" => IsTarget(op) && int.TryParse(op.Arg("value"), NumberStyles.Integer, CultureInfo.InvariantCulture, out _),
            "regString" => IsTarget(op) && op.Arg("value").Length <= 260 && !op.Arg("value").Any(char.IsControl),
            "regDelete" => IsTarget(op),
            "startupApproved" => ApprovedKeys.Contains(op.Arg("path"), StringComparer.OrdinalIgnoreCase)
                                 && IsPlainName(op.Arg("name"), 260) && op.Arg("enable") is "0" or "1",
            "defender" => op.Arg("preference") == "PUAProtection" && op.Arg("value") is "0" or "1" or "2",
            "defenderAction" => op.Arg("action") is "signatureUpdate" or "quickScan",
            "account" => IsPlainName(op.Arg("name"), 20) && !op.Arg("name").Any(c => "/[]:;|=,+*?<>@\"".Contains(c))
                         && op.Arg("enabled") is "0" or "1",
            "firewall" => op.Arg("profile") is "public" or "private" or "domain" && op.Arg("on") is "0" or "1",
            "wlan" => IsPlainName(op.Arg("profile"), 256) && !op.Arg("profile").Contains('"') && op.Arg("mode") is "manual" or "auto",
            "task" => op.Arg("path").StartsWith(@"\") && !op.Arg("path").StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase)
                      && op.Arg("path").Length <= 260 && !op.Arg("path").Any(c => c == '"' || char.IsControl(c)) && op.Arg("enable") is "0" or "1",
            "refresh" => op.Arg("what") == "screensaver",
            _ => false,
        };
        if (!ok) throw new InvalidOperationException($"SollaLin doesn't make this change ({op.Type}).");
    }

    private static bool IsTarget(FixOp op) =>
        RegistryTargets.TryGetValue(op.Arg("path"), out var names) && names.Contains(op.Arg("name"), StringComparer.OrdinalIgnoreCase);

    private static bool IsPlainName(string name, int max) =>
        name.Length > 0 && name.Length <= max && !name.Contains('\\') && !name.Any(char.IsControl);

    /// <summary>Applies one op and returns the op that reverses it, or null when it can't be reversed.</summary>
    public static FixOp? Execute(FixOp op)
    {
        Validate(op);
        string path = op.Arg("path"), name = op.Arg("name");
        switch (op.Type)
        {
            case "regDword":
            case "regString":
            case "regDelete":
            {
                var undo = op.Args.ContainsKey("noundo") ? null : Restore(path, name);
                if (op.Type == "regDword") WriteValue(path, name, int.Parse(op.Arg("value"), CultureInfo.InvariantCulture), RegistryValueKind.DWord);
                else if (op.Type == "regString") WriteValue(path, name, op.Arg("value"), RegistryValueKind.String);
                else WriteValue(path, name, null, RegistryValueKind.None);
                return undo;
            }
            case "startupApproved":
            {
                var was = Reg.Get(path, name) is not byte[] { Length: > 0 } old || (old[0] & 0x01) == 0;
                // Task Manager's layout: a DWORD (2 = on, 3 = off), then the FILETIME it was switched off.
                var value = new byte[12];
                value[0] = op.Arg("enable") == "1" ? (byte)2 : (byte)3;
                if (value[0] == 3) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(value, 4);
                WriteValue(path, name, value, RegistryValueKind.Binary);
                return FixOp.StartupApproved(path, name, was);
            }
            case "defender":
            {
                var old = Wmi.Query(@"root\Microsoft\Windows\Defender", "SELECT PUAProtection FROM MSFT_MpPreference")
                    .Select(r => Wmi.Long(r, "PUAProtection")).FirstOrDefault();
                PowerShell($"Set-MpPreference -{op.Arg("preference")} {op.Arg("value")}");
                return old is >= 0 and <= 2 ? FixOp.Defender(op.Arg("preference"), old.Value.ToString(CultureInfo.InvariantCulture)) : null;
            }
            case "defenderAction":
                PowerShell(op.Arg("action") == "quickScan" ? "Start-MpScan -ScanType QuickScan" : "Update-MpSignature");
                return null;
            case "account":
            {
                var enable = op.Arg("enabled") == "1";
                Tool("net.exe", "user", name, enable ? "/active:yes" : "/active:no");
                return FixOp.Account(name, !enable);
            }
            case "firewall":
            {
                var profile = op.Arg("profile");
                var was = FirewallEnabled(profile);
                Tool("netsh.exe", "advfirewall", "set", profile + "profile", "state", op.Arg("on") == "1" ? "on" : "off");
                return was is null ? null : FixOp.Firewall(profile, was.Value);
            }
            case "wlan":
            {
                var profile = op.Arg("profile");
                Tool("netsh.exe", "wlan", "set", "profileparameter", "name=" + profile, "connectionmode=" + op.Arg("mode"));
                return FixOp.Wlan(profile, op.Arg("mode") == "manual" ? "auto" : "manual");
            }
            case "task":
            {
                var enable = op.Arg("enable") == "1";
                Tool("schtasks.exe", "/Change", "/TN", path, enable ? "/ENABLE" : "/DISABLE");
                return FixOp.Task(path, !enable);
            }
            default: // refresh
                RefreshScreensaver();
                // After an undo has put the old values back, Windows must pick those up too.
                return FixOp.Refresh("screensaver");
        }
    }

    /// <summary>The op that puts a registry value back as it is now: its old value, or deleting it when it wasn't there.</summary>
    private static FixOp? Restore(string path, string name) => Reg.Get(path, name) switch
    {
        null => FixOp.RegDelete(path, name),
        int i => FixOp.RegDword(path, name, i),
        string s when s.Length <= 260 && !s.Any(char.IsControl) => FixOp.RegString(path, name, s),
        // A value of a kind no fix writes (binary, QWORD) can't be restored by an op.
        _ => null,
    };

    /// <summary>Writes a value, or deletes it when the value is null.</summary>
    private static void WriteValue(string path, string name, object? value, RegistryValueKind kind)
    {
        var (root, sub) = Reg.Split(path);
        using (root)
        {
            if (value is null)
            {
                using var existing = root.OpenSubKey(sub, writable: true);
                existing?.DeleteValue(name, throwOnMissingValue: false);
                return;
            }
            using var key = root.CreateSubKey(sub) ?? throw new InvalidOperationException("Couldn't open " + path);
            key.SetValue(name, value, kind);
        }
    }

    /// <summary>Null when neither the policy nor the local firewall setting says.</summary>
    public static bool? FirewallEnabled(string profile)
    {
        var key = ProfileKey(profile);
        // A policy value wins over the local setting, as it does in Windows itself.
        var value = Reg.GetInt(@"HKLM\SOFTWARE\Policies\Microsoft\WindowsFirewall\" + key, "EnableFirewall")
                    ?? Reg.GetInt(@"HKLM\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + key, "EnableFirewall");
        return value is null ? null : value != 0;
    }

    /// <summary>The registry key name Windows uses for a firewall profile.</summary>
    public static string ProfileKey(string profile) => profile switch
    {
        "public" => "PublicProfile",
        "private" => "StandardProfile",
        "domain" => "DomainProfile",
        _ => throw new ArgumentException("Unknown firewall profile: " + profile),
    };

    private static void PowerShell(string command) =>
        Tool(@"WindowsPowerShell\v1.0\powershell.exe", "-NoProfile", "-NonInteractive", "-Command", command);

    /// <summary>Runs a System32 tool; a non-zero exit throws with the tool's own last words.</summary>
    private static void Tool(string exe, params string[] args)
    {
        // A quick scan takes minutes; the elevated batch waits up to 35.
        var r = Proc.Run(Proc.System32(exe), args, TimeSpan.FromMinutes(30));
        if (r.TimedOut) throw new TimeoutException(Path.GetFileName(exe) + " took too long.");
        if (r.ExitCode != 0)
            throw new InvalidOperationException(r.Output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0)
                                                ?? $"{Path.GetFileName(exe)} failed ({r.ExitCode}).");
    }

    /// <summary>Hands the screen saver values now in the registry to Windows, so they apply without signing out.</summary>
    private static void RefreshScreensaver()
    {
        const int SPI_SETSCREENSAVETIMEOUT = 0x000F, SPI_SETSCREENSAVEACTIVE = 0x0011, SPIF_SENDCHANGE = 0x2;
        int.TryParse(Reg.GetString(Desktop, "ScreenSaveTimeOut"), out var timeout);
        var active = Reg.GetString(Desktop, "ScreenSaveActive") == "1" ? 1 : 0;
        if (!SystemParametersInfo(SPI_SETSCREENSAVEACTIVE, active, IntPtr.Zero, SPIF_SENDCHANGE)
            || (timeout > 0 && !SystemParametersInfo(SPI_SETSCREENSAVETIMEOUT, timeout, IntPtr.Zero, SPIF_SENDCHANGE)))
            throw new InvalidOperationException("Windows didn't take the new screen saver settings.");
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(int action, int param, IntPtr vparam, int winIni);
}
