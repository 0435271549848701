/*
 * Runs a fixed series of Windows network-exposure checks and turns each result into findings for
 * the network category. The checks read the registry, WMI, native TCP listener and Wi-Fi data, and
 * the hosts file. Some findings carry a fix operation to run later, and others carry only guide
 * steps or evidence lines. Run calls the checks in a set order through Try, so a check that throws
 * becomes an error finding and the remaining checks still run. The static tables below are
 * read-only lookups shared by the port and hosts checks.
 */
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using SollaLin.Core;
using SollaLin.Fixes;

namespace SollaLin.Scanning.Scanners;

/// <summary>
/// Network exposure. Things installed software opened up that you may not mean to
/// have open, plus the standard “lock this down” hardening. Only inspects — every
/// recommendation has a fix elsewhere, or is marked as guide-only where changing it
/// would risk breaking something.
/// </summary>
public sealed class NetworkScanner : IScanner
{
    public string Name => "Network";
    /// <summary>
    /// Every finding from this scanner is filed under this category.
    /// </summary>
    private const string C = Categories.Network;

    // Services that have no business being reachable from the network, and why.
    private static readonly Dictionary<int, (string Name, Severity Sev, string Why)> RiskyPorts = new()
    {
        [21] = ("FTP file server", Severity.Medium, "FTP sends passwords and files unencrypted, and is a common target for break-ins."),
        [23] = ("Telnet server", Severity.High, "Telnet gives remote command-line access with no encryption at all."),
        [5900] = ("VNC remote control", Severity.High, "VNC lets someone see and control your screen. It's often attacked, and passwords are weak by design."),
        [5901] = ("VNC remote control", Severity.High, "VNC lets someone see and control your screen. It's often attacked, and passwords are weak by design."),
        [5902] = ("VNC remote control", Severity.High, "VNC lets someone see and control your screen. It's often attacked, and passwords are weak by design."),
        [5985] = ("Windows Remote Management (HTTP)", Severity.Medium, "WinRM allows remote administration of this PC."),
        [5986] = ("Windows Remote Management (HTTPS)", Severity.Low, "WinRM allows remote administration of this PC."),
        [22] = ("SSH server", Severity.Low, "An SSH server allows remote command-line sign-in. Fine if you set it up on purpose."),
        [1433] = ("SQL Server database", Severity.Low, "A database is accepting connections from your network."),
        [3306] = ("MySQL/MariaDB database", Severity.Low, "A database is accepting connections from your network."),
        [5432] = ("PostgreSQL database", Severity.Low, "A database is accepting connections from your network."),
        [27017] = ("MongoDB database", Severity.Medium, "MongoDB often ships with no password, and exposed copies are regularly stolen."),
        [6379] = ("Redis database", Severity.Medium, "Redis has no password by default, and exposed copies are often hijacked."),
    };

    // Plain Windows ports — always present, not worth mentioning.
    private static readonly HashSet<int> WindowsDefaultPorts =
    [
        135, 139, 445, 5040, 5357, 5358, 7680,
        49664, 49665, 49666, 49667, 49668, 49669, 49670,
    ];

    // Windows-owned, so not individually reported.
    private static readonly HashSet<string> SystemProcesses = new(StringComparer.OrdinalIgnoreCase)
    { "System", "svchost", "lsass", "wininit", "services", "spoolsv", "Idle" };

    // Well-known domains that shouldn't be redirected by the hosts file.
    private static readonly string[] SensitiveDomains =
    [
        "google.", "microsoft.", "windowsupdate.", "live.com", "office.", "apple.",
        "facebook.", "paypal.", "amazon.", "bank", "chase.", "wellsfargo.", "barclays.", "hsbc.",
        "gmail.", "outlook.", "yahoo.", "icloud.", "github.", "steam",
        "avast.", "norton.", "mcafee.", "kaspersky.", "malwarebytes.", "bitdefender.", "eset.", "virustotal.", "sollalin.",
    ];

    /// <summary>
    /// Results come back in the order listed here. Each check's findings are grouped together, so
    /// firewall findings always come before port and Wi-Fi findings.
    /// </summary>
    public IEnumerable<Finding> Run(ScanContext ctx)
    {
        var all = new List<Finding>();
        Try("firewall", "Firewall", Firewall, all);
        Try("rdp.enabled", "Remote Desktop", RemoteDesktop, all);
        Try("remote_assistance", "Remote Assistance", RemoteAssistance, all);
        Try("smb1", "SMBv1", Smb1, all);
        Try("ports", "Open ports", Ports, all);
        Try("wifi.current", "Wi-Fi security", Wifi, all);
        Try("hosts", "Hosts file", Hosts, all);
        Try("proxy", "Proxy", Proxy, all);
        Try("llmnr", "LLMNR", Llmnr, all);
        return all;
    }

    /// <summary>
    /// Each check is an iterator, so its body only runs when AddRange enumerates it. That is why
    /// exceptions thrown partway through a check are still caught here. The error finding uses the
    /// id passed in, which may differ from the ids the check yields itself.
    /// </summary>
    private static void Try(string id, string title, Func<IEnumerable<Finding>> f, List<Finding> all)
    {
        try { all.AddRange(f()); }
        catch (Exception ex) { Log.Error("Check " + id + " failed", ex); all.Add(Check.Error(id, C, title, ex)); }
    }

    // ---------------------------------------------------------------- firewall

    private static IEnumerable<Finding> Firewall()
    {
        // If WMI returns no row or no value, the PC is treated as not joined to a domain, and the
        // domain profile is rated Low.
        var domain = Wmi.Query("root\\cimv2", "SELECT PartOfDomain FROM Win32_ComputerSystem")
            .Select(r => Wmi.Bool(r, "PartOfDomain")).FirstOrDefault() ?? false;

        // The domain profile only matters on a managed network, so on a home PC
        // it's reported with low severity.
        var profiles = new[]
        {
            ("public", "public networks", Severity.High),
            ("private", "private (home) networks", Severity.Medium),
            ("domain", "work (domain) networks", domain ? Severity.High : Severity.Low),
        };

        // Each of the three firewall profiles gets exactly one finding with id
        // "firewall.<profile>".
        foreach (var (id, label, sev) in profiles)
        {
            var key = "firewall." + id;
            bool? on = FixExecutor.FirewallEnabled(id);
            // Any EnableFirewall value under the policy key counts as a policy, whatever it is.
            // For example, firewall off with a policy value of 0 gives a Fail with no fix and
            // tells the user to contact IT support.
            var policy = Reg.GetInt(@"HKLM\SOFTWARE\Policies\Microsoft\WindowsFirewall\" + FixExecutor.ProfileKey(id), "EnableFirewall");

            // The branches are checked in order: unknown state is skipped, on passes,
            // policy-controlled fails without a fix, and anything else fails with a fix that turns
            // the profile on.
            if (on is null)
                yield return Check.Skipped(key, C, "Firewall on " + label, "Windows didn't report this firewall setting.");
            else if (on == true)
                yield return Check.Pass(key, C, "Firewall is on for " + label,
                    "Unsolicited connections from the network are blocked.");
            else if (policy != null)
                yield return Check.Fail(key, C, sev, "Firewall is off for " + label,
                    "Your organization's policy has turned it off. Contact your IT support.");
            else
                yield return Check.WithFix(
                    Check.Fail(key, C, sev, "Firewall is off for " + label,
                        "Windows Firewall isn't blocking unsolicited connections when you're on " + label + ".",
                        "The firewall stops other devices on the network, including on public Wi-Fi, from reaching services on your PC."),
                    "Turn on the firewall",
                    "Turns Windows Firewall on for " + label + ".",
                    FixOp.Firewall(id, true));
        }
    }

    // ---------------------------------------------------------- remote access

    private static IEnumerable<Finding> RemoteDesktop()
    {
        // On Home editions only the rdp.enabled pass is reported, and no rdp.nla finding is
        // produced.
        if (WindowsScanner.IsHomeEdition())
        {
            yield return Check.Pass("rdp.enabled", C, "Remote Desktop can't accept connections",
                "Windows Home can't be controlled with Remote Desktop.");
            yield break;
        }

        // A missing value defaults to 1 and counts as off. Any other value, such as 0 or 2, means
        // Remote Desktop is treated as on.
        if ((Reg.GetInt(@"HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections") ?? 1) == 1)
        {
            yield return Check.Pass("rdp.enabled", C, "Remote Desktop is off",
                "Nobody can sign in to this PC over the network with Remote Desktop.");
            yield break;
        }

        // The fix writes 1 back to the same value this check reads, so a later scan reports Remote
        // Desktop as off.
        yield return Check.WithFix(
            Check.Fail("rdp.enabled", C, Severity.High, "Remote Desktop is on",
                "This PC accepts Remote Desktop sign-ins from the network.",
                "Remote Desktop is one of the most attacked services on the internet. Turn it off unless you use it."),
            "Turn off Remote Desktop",
            "Stops this PC accepting Remote Desktop connections. You can turn it back on in Settings > System > Remote Desktop.",
            FixOp.RegDword(@"HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections", 1));

        // This is reached only when Remote Desktop is on. Only an explicit 0 fails; a missing
        // UserAuthentication value passes.
        if (Reg.GetInt(@"HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication") == 0)
            yield return Check.WithFix(
                Check.Fail("rdp.nla", C, Severity.High, "Remote Desktop doesn't require sign-in first",
                    "Network Level Authentication is off, so anyone can reach the Windows sign-in screen remotely."),
                "Require Network Level Authentication",
                "People must sign in before a Remote Desktop session starts.",
                FixOp.RegDword(@"HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication", 1));
        else
            yield return Check.Pass("rdp.nla", C, "Remote Desktop requires sign-in first",
                "Network Level Authentication is on.");
    }

    private static IEnumerable<Finding> RemoteAssistance()
    {
        // Only an exact value of 1 warns. A missing or any other value is reported as off.
        if (Reg.GetInt(@"HKLM\SYSTEM\CurrentControlSet\Control\Remote Assistance", "fAllowToGetHelp") == 1)
            yield return Check.WithFix(
                Check.Warn("remote_assistance", C, Severity.Low, "Remote Assistance is allowed",
                    "Someone you send an invitation to can view and control your PC. Scammers often ask people to use it."),
                "Turn off Remote Assistance",
                "Stops Remote Assistance invitations. (Quick Assist still works when you start it yourself.)",
                FixOp.RegDword(@"HKLM\SYSTEM\CurrentControlSet\Control\Remote Assistance", "fAllowToGetHelp", 0));
        else
            yield return Check.Pass("remote_assistance", C, "Remote Assistance is off",
                "Remote Assistance invitations can't be used.");
    }

    private static IEnumerable<Finding> Smb1()
    {
        // SMBv1 is the protocol WannaCry spread through.
        var clientService = Reg.GetInt(@"HKLM\SYSTEM\CurrentControlSet\Services\mrxsmb10", "Start");
        // Only an explicit SMB1 value of 1 counts as the server side being on. A missing value is
        // treated as off.
        var serverEnabled = Reg.GetInt(@"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1");
        // The client driver counts as enabled when its service Start value exists and isn't 4, the
        // service "disabled" start type. For example, Start = 3 means enabled, and a missing key
        // means not enabled.
        var enabled = clientService is not null && clientService != 4;

        // The check passes only when neither the client driver nor the server setting is on.
        if (!enabled && serverEnabled != 1)
        {
            yield return Check.Pass("smb1", C, "The old SMBv1 file-sharing protocol is off",
                "SMBv1, the protocol behind WannaCry, isn't running.");
            yield break;
        }

        // The failure is built once and then gets either a registry fix or a guide attached,
        // depending on which side is on.
        var f = Check.Fail("smb1", C, Severity.High, "The old SMBv1 file-sharing protocol is on",
            "SMBv1 is a 30-year-old file-sharing protocol with serious flaws. It's how the WannaCry ransomware spread.",
            "Modern Windows doesn't need it. Only very old network drives or printers might.");

        // A registry fix is offered only when the server setting alone is on. For example, client
        // Start = 3 with SMB1 = 1 takes the guide path instead, because the driver has to be
        // removed as a feature.
        if (serverEnabled == 1 && !enabled)
            // This setting works, but a restart is what actually applies it.
            Check.Restart(Check.WithFix(f, "Turn off SMBv1",
                "Stops this PC offering SMBv1 file sharing. Takes effect after a restart.",
                FixOp.RegDword(@"HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1", 0)));
        else
            // The client driver has to be removed as a Windows feature.
            Check.WithGuide(f, "optionalfeatures", "Open Windows Features", new[]
            {
                "Open Turn Windows features on or off.",
                "Untick SMB 1.0/CIFS File Sharing Support.",
                "Choose OK and restart. If an old network drive stops working afterwards, it's worth replacing.",
            });

        // Both branches decorate the same failure object, and this is the only finding yielded on
        // the failing path.
        yield return f;
    }

    // ---------------------------------------------------------------- ports

    private static string ProcessName(int pid)
    {
        // PIDs 0 and 4 get fixed names without querying them. Both names are in SystemProcesses,
        // so these listeners are left out of the informational list.
        if (pid == 0) return "Idle";
        if (pid == 4) return "System";
        // If the process has exited or can't be opened, the fallback "process N" never matches
        // SystemProcesses, so that listener is still listed.
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return "process " + pid; }
    }

    private static string? ProcessPath(int pid)
    {
        // Reading MainModule can throw for protected processes, and in that case null is returned
        // instead of a path.
        try { using var p = Process.GetProcessById(pid); return p.MainModule?.FileName; }
        catch { return null; }
    }

    private static IEnumerable<Finding> Ports()
    {
        var listeners = NetNative.TcpListeners()
            .Where(l => !IPAddress.IsLoopback(l.Address))
            .GroupBy(l => (l.Port, l.Pid)).Select(g => g.First()).ToList();

        // Only an explicit 0 counts as Remote Desktop on here. Port 3389 is then left out of the
        // informational list, because RemoteDesktop already reports it.
        var rdpOn = !WindowsScanner.IsHomeEdition()
            && Reg.GetInt(@"HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections") == 0;

        // This tracks ports that already have a warning, so a risky port served by several
        // processes gives a single "ports.<n>" finding.
        var reported = new HashSet<int>();
        var findings = new List<Finding>();

        foreach (var l in listeners.OrderBy(l => l.Port))
        {
            if (!RiskyPorts.TryGetValue(l.Port, out var rp)) continue;
            // The listeners are sorted by port, so the first process seen on a port is the one
            // named in the warning.
            if (!reported.Add(l.Port)) continue;

            var proc = ProcessName(l.Pid);
            findings.Add(Check.WithGuide(
                Check.WithEvidence(
                    Check.Warn("ports." + l.Port, C, rp.Sev, $"{rp.Name} is open to your network",
                        $"{proc} is accepting connections on port {l.Port} from other devices.", rp.Why),
                    new[] { $"Program: {proc} (PID {l.Pid})", $"Port: {l.Port}", $"Listening on: {l.Address}" }),
                steps: new[]
                {
                    $"If you didn't set up {rp.Name.ToLowerInvariant()} on purpose, uninstall the program that provides it ({proc}) from Settings > Apps.",
                    "If you need it, make sure it has a strong password and only allow it on private networks in Windows Firewall.",
                }));
        }

        // The pass is added only when no port in RiskyPorts is listening on a non-loopback
        // address.
        if (!reported.Any())
            findings.Add(Check.Pass("ports.risky", C, "No risky services are open",
                "No remote-control, file-transfer or database services are exposed to your network."));

        // Everything else that's listening, listed as information only.
        var others = listeners
            .Where(l => !RiskyPorts.ContainsKey(l.Port) && !WindowsDefaultPorts.Contains(l.Port)
                        && !(rdpOn && l.Port == 3389))
            .Select(l => (l.Port, Proc: ProcessName(l.Pid), Path: ProcessPath(l.Pid)))
            .Where(x => !SystemProcesses.Contains(x.Proc))
            .GroupBy(x => x.Proc)
            .Select(g => $"{g.Key} — port{(g.Count() > 1 ? "s" : "")} {string.Join(", ", g.Select(x => x.Port).Distinct().OrderBy(p => p))}")
            .ToList();

        // The list excludes risky ports (already warned above), Windows default ports, and system
        // processes. One line is built per process name, such as "app — ports 8080, 8081", so the
        // count here is the number of distinct names.
        if (others.Count > 0)
            findings.Add(Check.WithEvidence(
                Check.Info("ports.listeners", C,
                    others.Count == 1 ? "1 program accepts network connections" : $"{others.Count} programs accept network connections",
                    "These programs are listening for connections from other devices. That's normal for apps like game launchers, sync tools and media servers. Check you recognize them."),
                others));

        return findings;
    }

    // ---------------------------------------------------------------- wifi

    private static IEnumerable<Finding> Wifi()
    {
        var findings = new List<Finding>();
        // This can hold several connections, for example one per wireless adapter, and each one
        // gets its own "wifi.current" finding.
        var connections = NetNative.CurrentWifi();

        // Being offline only skips the current-connection part; the saved-profile check below
        // still runs.
        if (connections.Count == 0)
            findings.Add(Check.Info("wifi.current", C, "Not connected to Wi-Fi",
                "This PC isn't on Wi-Fi right now, so there's no Wi-Fi security to check."));

        foreach (var c in connections)
        {
            // An empty SSID falls back to a generic label, so the messages still read naturally.
            var name = string.IsNullOrEmpty(c.Ssid) ? "your current Wi-Fi" : "\"" + c.Ssid + "\"";
            // 1 = open (WEP when encrypted), 2 = shared key (WEP), 3 and 4 = the original WPA.
            switch (c.AuthAlgorithm)
            {
                // Auth value 1 with no security or no cipher is a truly open network. The
                // when-guard has to come first so that encrypted value-1 networks fall through to
                // the WEP case.
                case 1 when !c.SecurityEnabled || c.CipherAlgorithm == 0:
                    findings.Add(Check.WithGuide(
                        Check.Fail("wifi.current", C, Severity.High, "You're on Wi-Fi with no password",
                            name + " is an open network. Anyone nearby can see unencrypted traffic, and fake hotspots are easy to set up.",
                            "Most websites use HTTPS, but apps, DNS lookups and some sites can still be watched."),
                        link: "ms-settings:network-wifi", linkLabel: "Open Wi-Fi settings",
                        steps: new[]
                        {
                            "Use a password-protected network or your phone's hotspot for anything sensitive.",
                            "If you must use this network, make sure the firewall is on for public networks and avoid signing in to important accounts.",
                        }));
                    break;
                // This case is only reached by value 1 with encryption on, which is WEP. Value 2
                // always lands here too.
                case 1:
                case 2:
                    findings.Add(Check.WithGuide(
                        Check.Fail("wifi.current", C, Severity.High, "Your Wi-Fi uses broken WEP security",
                            name + " uses WEP, which can be cracked in minutes."),
                        steps: new[]
                        {
                            "Sign in to your router's settings (the address is usually on a sticker on the router).",
                            "Change the Wi-Fi security to WPA2-Personal or WPA3-Personal and set a strong password.",
                            "Reconnect your devices with the new password.",
                        }));
                    break;
                case 3 or 4:
                    findings.Add(Check.WithGuide(
                        Check.Warn("wifi.current", C, Severity.Medium, "Your Wi-Fi uses old WPA security",
                            name + " uses the original WPA, which has known weaknesses."),
                        steps: new[]
                        {
                            "Sign in to your router's settings.",
                            "Change the Wi-Fi security to WPA2-Personal (AES) or WPA3-Personal.",
                        }));
                    break;
                // Any other auth value, including ones not listed, is reported as modern security.
                default:
                    findings.Add(Check.Pass("wifi.current", C, "Your Wi-Fi is encrypted", name + " uses modern Wi-Fi security."));
                    break;
            }
        }

        // ---- saved open networks that would be joined automatically ----
        var openAuto = new List<string>();
        // Each saved profile arrives as its name and its XML. The regexes below allow whitespace
        // and any letter case inside the tags.
        foreach (var (name, xml) in NetNative.SavedProfiles())
        {
            var auto = Regex.IsMatch(xml, @"<connectionMode>\s*auto\s*</connectionMode>", RegexOptions.IgnoreCase);
            // A profile counts as open only when authentication is open and encryption is none. An
            // open profile that uses WEP encryption is not included.
            var open = Regex.IsMatch(xml, @"<authentication>\s*open\s*</authentication>", RegexOptions.IgnoreCase)
                       && Regex.IsMatch(xml, @"<encryption>\s*none\s*</encryption>", RegexOptions.IgnoreCase);
            if (auto && open) openAuto.Add(name);
        }

        // One fix operation is created per network, each switching its connection mode to manual.
        if (openAuto.Count > 0)
            findings.Add(Check.WithFix(
                Check.WithEvidence(Check.Warn("wifi.saved_open", C, Severity.Medium,
                    $"{openAuto.Count} open Wi-Fi network{(openAuto.Count == 1 ? "" : "s")} join automatically",
                    "Your PC automatically connects to these password-free networks. Attackers can create a fake hotspot with the same name and your PC will join it."), openAuto),
                "Stop joining automatically",
                "Keeps these networks saved but only connects when you choose them.",
                openAuto.Select(n => FixOp.Wlan(n, "manual")).ToArray()));
        else
            findings.Add(Check.Pass("wifi.saved_open", C, "No open networks join automatically",
                "Your PC won't silently join password-free Wi-Fi."));

        return findings;
    }

    // ---------------------------------------------------------------- hosts

    private static IEnumerable<Finding> Hosts()
    {
        // SystemDirectory is normally C:\Windows\System32, which gives the standard hosts path.
        var path = Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts");
        string[]? lines = null; string? err = null;
        // A read failure is not thrown. Its message is kept for the skipped finding below.
        try { lines = File.ReadAllLines(path); }
        catch (Exception ex) { err = ex.Message; }

        if (lines is null)
        {
            yield return Check.Skipped("hosts", C, "Hosts file", "The hosts file couldn't be read: " + err);
            yield break;
        }

        var entries = lines.Select(l => l.Split('#')[0].Trim())
            .Where(l => l.Length > 0)
            .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 2)
            .SelectMany(p => p.Skip(1).Select(host => (Ip: p[0], Host: host.ToLowerInvariant())))
            .Where(e => e.Host != "localhost" && e.Host != "localhost.localdomain")
            .ToList();

        var redirects = entries.Where(e => !IsBlockIp(e.Ip)
            && SensitiveDomains.Any(d => e.Host.Contains(d))).ToList();

        // Redirects take priority: when any are found, the custom-entry and blocklist summaries
        // below are not produced. At most 20 lines are shown as evidence.
        if (redirects.Count > 0)
        {
            yield return Check.WithGuide(
                Check.WithEvidence(Check.Fail("hosts", C, Severity.High, "Important websites are redirected on this PC",
                    "Your hosts file sends some well-known websites to a different address. Malware does this to show fake login pages or block security updates.",
                    null), redirects.Take(20).Select(r => r.Host + " → " + r.Ip)),
                steps: new[]
                {
                    "Run a full scan with Microsoft Defender (Windows Security > Virus & threat protection > Scan options > Full scan).",
                    "Then open Notepad as administrator, open C:\\Windows\\System32\\drivers\\etc\\hosts, delete the lines listed here and save.",
                    "If you added them yourself for work or testing, you can ignore this.",
                });
            yield break;
        }

        // Every remaining entry is either a block (a sink address) or custom (any other address).
        var blocks = entries.Count(e => IsBlockIp(e.Ip));
        var custom = entries.Count - blocks;

        if (custom > 0)
            yield return Check.WithEvidence(
                Check.Info("hosts", C, "Your hosts file has custom entries",
                    $"{custom} custom address{(custom == 1 ? "" : "es")} are set. That's normal if you or an app added them on purpose."),
                entries.Where(e => !IsBlockIp(e.Ip)).Take(20).Select(r => r.Host + " → " + r.Ip));
        else
            yield return Check.Pass("hosts", C, "No websites are redirected",
                blocks > 0 ? $"Your hosts file blocks {blocks} addresses (usually an ad or tracker blocklist) and doesn't redirect any sites." : "Your hosts file is clean.");
    }

    internal static bool IsBlockIp(string ip) =>
        ip is "0.0.0.0" or "127.0.0.1" or "::1" or "::" or "0:0:0:0:0:0:0:0";

    // ---------------------------------------------------------------- proxy

    private static IEnumerable<Finding> Proxy()
    {
        // Only a ProxyEnable value of exactly 1 counts as enabled. A missing value reads as off.
        var enabled = Reg.GetInt(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable") == 1;
        var server = Reg.GetString(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer");
        var pac = Reg.GetString(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings", "AutoConfigURL");

        // A ProxyServer value with ProxyEnable off and no setup script is ignored, and the check
        // passes.
        if (!enabled && string.IsNullOrWhiteSpace(pac))
        {
            yield return Check.Pass("proxy", C, "No proxy is set", "Your internet traffic goes straight to the internet.");
            yield break;
        }

        // When both are set, the setup script address is shown instead of the manual server.
        var shown = !string.IsNullOrWhiteSpace(pac) ? pac : server;
        var looksLocal = shown != null && (shown.Contains("127.0.0.1") || shown.Contains("localhost"));

        yield return Check.WithGuide(
            Check.WithEvidence(
                Check.Warn("proxy", C, looksLocal ? Severity.Low : Severity.Medium,
                    "Your web traffic goes through a proxy",
                    "Windows is set to send web traffic via " + shown + ". That's normal for some workplaces, VPNs and security tools. Malware also uses it to spy on browsing.",
                    null),
                new[] { "Proxy: " + shown }),
            link: "ms-settings:network-proxy", linkLabel: "Open Proxy settings",
            steps: new[]
            {
                "If you don't recognize this proxy, open Settings > Network & internet > Proxy.",
                "Turn off Use a proxy server and Use setup script, then run a virus scan.",
            });
    }

    // ---------------------------------------------------------------- llmnr

    private static IEnumerable<Finding> Llmnr()
    {
        // Only the policy value 0 passes. A missing policy value means the warning is shown.
        var v = Reg.GetInt(@"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast");
        if (v == 0)
        {
            yield return Check.Pass("llmnr", C, "LLMNR name lookups are off",
                "Your PC won't answer or trust LLMNR broadcasts on local networks.");
            yield break;
        }

        // The fix writes the same policy value this check reads, so a later scan passes.
        yield return Check.WithFix(
            Check.Warn("llmnr", C, Severity.Low, "Your PC trusts local name broadcasts (LLMNR)",
                "On shared networks like cafés and hotels, another device can answer these lookups and trick your PC into sending it your Windows sign-in details.",
                null),
            "Turn off LLMNR",
            "Stops Windows using LLMNR broadcasts. Normal DNS name lookups aren't affected.",
            FixOp.RegDword(@"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast", 0));
    }
}
