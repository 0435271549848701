using Microsoft.Win32;

namespace SollaLin.Core;

/// <summary>
/// Registry reads for the checks. Keys are written "HKLM\..." or "HKCU\..." and read in the 64-bit
/// view, so a WOW6432Node path means what it says. A missing key or value reads as null or empty:
/// most checks treat "not set" as the Windows default.
/// </summary>
public static class Reg
{
    public static object? Get(string key, string name) => Read(key, k => k?.GetValue(name), null);

    public static string? GetString(string key, string name) => Get(key, name) as string;

    /// <summary>DWORDs, and numbers that an app wrote as text, which Windows itself also accepts.</summary>
    public static int? GetInt(string key, string name) => Get(key, name) switch
    {
        int i => i,
        long l => (int)l,
        string s when int.TryParse(s, out var n) => n,
        _ => null,
    };

    public static string[] SubKeyNames(string key) => Read(key, k => k?.GetSubKeyNames() ?? [], []);

    public static string[] ValueNames(string key) => Read(key, k => k?.GetValueNames() ?? [], []);

    public static bool KeyExists(string key) => Read(key, k => k is not null, false);

    /// <summary>Opens the key read-only (null when missing); a key this account may not read counts as missing.</summary>
    private static T Read<T>(string key, Func<RegistryKey?, T> read, T denied)
    {
        try
        {
            var (root, sub) = Split(key);
            using (root)
            using (var k = root.OpenSubKey(sub))
                return read(k);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return denied;
        }
    }

    /// <summary>The hive's base key (the caller disposes it) and the path below it.</summary>
    internal static (RegistryKey Root, string Sub) Split(string key)
    {
        var slash = key.IndexOf('\\');
        var hive = slash < 0 ? key : key.Substring(0, slash);
        var sub = slash < 0 ? "" : key.Substring(slash + 1);
        var root = hive.ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            _ => throw new ArgumentException("Unknown registry hive: " + hive),
        };
        return (RegistryKey.OpenBaseKey(root, RegistryView.Registry64), sub);
    }
}
