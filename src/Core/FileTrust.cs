using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SollaLin.Core;

/// <summary>What can be said about a program file without running it.</summary>
public sealed record TrustInfo(bool Exists, bool Signed, string? Publisher, bool InUserWritableDir, bool InWindowsDir);

/// <summary>Who signed a program and where it lives, for the startup and scheduled-task checks and the updater.</summary>
public static class FileTrust
{
    private static readonly string[] ExecutableExtensions = [".exe", ".com", ".bat", ".cmd", ".scr", ".ps1", ".vbs", ".js"];

    private static readonly string[] ScriptHosts = ["powershell", "pwsh", "wscript", "cscript", "mshta", "cmd", "rundll32", "regsvr32"];

    /// <summary>Signs of a script that arrives encoded or from the internet rather than from a file on disk.</summary>
    private static readonly string[] ScriptMarkers =
    [
        "-enc ", "-encodedcommand", "-e ", "frombase64string", "downloadstring", "downloadfile", "invoke-webrequest",
        "iwr ", "invoke-expression", "iex ", "iex(", "net.webclient", "bitstransfer", "http://", "https://", "javascript:", "vbscript:",
    ];

    /// <summary>
    /// The program a command line starts: the quoted part when it starts with a quote, otherwise the
    /// shortest prefix that names an existing file or ends in a program extension, so an unquoted
    /// "C:\Program Files\x.exe -a" still finds x.exe.
    /// </summary>
    public static string? ExecutableFromCommand(string? command)
    {
        var cmd = Environment.ExpandEnvironmentVariables(command ?? "").Trim();
        if (cmd.Length == 0) return null;
        if (cmd[0] == '"')
        {
            var end = cmd.IndexOf('"', 1);
            var quoted = end < 0 ? cmd.Substring(1) : cmd.Substring(1, end - 1);
            return quoted.Length == 0 ? null : quoted;
        }
        var parts = cmd.Split(' ');
        for (var i = 1; i <= parts.Length; i++)
        {
            var candidate = string.Join(" ", parts.Take(i));
            if (File.Exists(candidate) || ExecutableExtensions.Any(e => candidate.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }
        return parts[0];
    }

    public static TrustInfo Check(string? file)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return new TrustInfo(false, false, null, false, false);
        var full = Path.GetFullPath(file);
        var signed = VerifyEmbeddedSignature(full);
        var userDirs = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Path.GetTempPath(),
            Environment.GetEnvironmentVariable("PUBLIC") ?? "",
        };
        return new TrustInfo(true, signed, signed ? SignerName(full) : null,
            userDirs.Any(d => IsUnder(full, d)),
            IsUnder(full, Environment.GetFolderPath(Environment.SpecialFolder.Windows)));
    }

    /// <summary>A script host running an encoded or downloaded script, the way malware starts itself.</summary>
    public static bool IsScriptHost(string? command)
    {
        var exe = ExecutableFromCommand(command);
        if (exe is null) return false;
        var name = Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
        if (!ScriptHosts.Contains(name)) return false;
        var rest = (command ?? "").ToLowerInvariant() + " ";
        return ScriptMarkers.Any(rest.Contains);
    }

    /// <summary>Whether Windows trusts the file's Authenticode signature (WinVerifyTrust, no prompts, no revocation fetch).</summary>
    public static bool VerifyEmbeddedSignature(string path)
    {
        try
        {
            var fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
            var filePtr = Marshal.AllocHGlobal(fileInfo.cbStruct);
            try
            {
                Marshal.StructureToPtr(fileInfo, filePtr, false);
                var data = new WinTrustData
                {
                    cbStruct = Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = 2, // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = filePtr,
                    dwStateAction = 0,
                    dwProvFlags = 0x1000, // WTD_CACHE_ONLY_URL_RETRIEVAL: never wait on the network
                };
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally { Marshal.FreeHGlobal(filePtr); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No Windows trust provider here: nothing can be vouched for.
            return false;
        }
    }

    /// <summary>The signing certificate's name, or null for an unsigned or unreadable file.</summary>
    public static string? SignerName(string path)
    {
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch { return null; }
    }

    /// <summary>An empty folder (Mono reports some special folders as "") contains nothing.</summary>
    private static bool IsUnder(string path, string dir) =>
        dir.Length > 0 && path.StartsWith(dir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
