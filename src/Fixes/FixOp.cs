using System.Text.Json.Serialization;

namespace SollaLin.Fixes;

/// <summary>
/// One change a fix makes, as data: it is saved in the undo journal and handed to the elevated
/// helper as JSON, so it holds only its type and string arguments. FixExecutor.Validate decides
/// what is allowed; the factories below are the only shapes the scanners create.
/// </summary>
public sealed class FixOp
{
    public string Type { get; set; } = "";
    public Dictionary<string, string> Args { get; set; } = [];

    /// <summary>Worked out from the op itself, never read from JSON, so a journal entry can't talk its way out of the UAC prompt.</summary>
    [JsonIgnore]
    public bool RequiresAdmin => Type switch
    {
        "regDword" or "regString" or "regDelete" or "startupApproved" => Arg("path").StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase),
        "refresh" => false,
        _ => true,
    };

    public string Arg(string name) => Args.TryGetValue(name, out var v) ? v : "";

    private static FixOp Make(string type, params (string Key, string Value)[] args) =>
        new() { Type = type, Args = args.ToDictionary(a => a.Key, a => a.Value) };

    public static FixOp RegDword(string path, string name, int value) =>
        Make("regDword", ("path", path), ("name", name), ("value", value.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    public static FixOp RegString(string path, string name, string value) => Make("regString", ("path", path), ("name", name), ("value", value));

    public static FixOp RegDelete(string path, string name) => Make("regDelete", ("path", path), ("name", name));

    /// <summary>A Microsoft Defender preference, set with Set-MpPreference.</summary>
    public static FixOp Defender(string preference, string value) => Make("defender", ("preference", preference), ("value", value));

    /// <summary>"signatureUpdate" or "quickScan": one-off actions with nothing to undo.</summary>
    public static FixOp DefenderAction(string action) => Make("defenderAction", ("action", action));

    public static FixOp Account(string name, bool enabled) => Make("account", ("name", name), ("enabled", enabled ? "1" : "0"));

    /// <summary>profile: public, private or domain.</summary>
    public static FixOp Firewall(string profile, bool on) => Make("firewall", ("profile", profile), ("on", on ? "1" : "0"));

    /// <summary>A saved Wi-Fi profile's connection mode: "manual" or "auto".</summary>
    public static FixOp Wlan(string profileName, string mode) => Make("wlan", ("profile", profileName), ("mode", mode));

    /// <summary>Task Manager's own switch for a startup entry: the StartupApproved value, which leaves the entry itself in place.</summary>
    public static FixOp StartupApproved(string approvedKeyPath, string valueName, bool enable) =>
        Make("startupApproved", ("path", approvedKeyPath), ("name", valueName), ("enable", enable ? "1" : "0"));

    public static FixOp Task(string taskPath, bool enable) => Make("task", ("path", taskPath), ("enable", enable ? "1" : "0"));

    /// <summary>Makes Windows pick up settings just written to the registry ("screensaver").</summary>
    public static FixOp Refresh(string what) => Make("refresh", ("what", what));
}
