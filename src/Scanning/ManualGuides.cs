/*
 * Adds fallback manual steps to findings that already carry an automatic fix. Guides maps a check
 * id, or an id prefix ending in a dot, to an optional link, a link label and a list of steps.
 * Apply copies the matching entry onto the finding without overwriting anything the check set
 * itself.
 */
namespace SollaLin.Scanning;

/// <summary>
/// Manual steps for checks that have an automatic fix, shown as a fallback alongside it.
/// </summary>
public static class ManualGuides
{
    /// <summary>
    /// A key ending in '.' matches every id that starts with it, so "firewall." covers all ids with
    /// that prefix. Other keys must equal the id exactly. Links are Windows launch URIs (control:,
    /// ms-settings:, windowsdefender:) or a command name. Entries with a null link show only the
    /// steps.
    /// </summary>
    private static readonly Dictionary<string, (string? Link, string? LinkLabel, string[] Steps)> Guides =
        new Dictionary<string, (string? Link, string? LinkLabel, string[] Steps)>
        {
            ["uac.enabled"] = ("control:/name Microsoft.UserAccounts", "Open User Accounts", [
                "Open Control Panel > User Accounts > Change User Account Control settings.",
                "Move the slider to the second notch (\"Notify me only when apps try to make changes\").",
                "Choose OK and restart your PC."]),
            ["uac.prompt"] = ("control:/name Microsoft.UserAccounts", "Open User Accounts", [
                "Open Control Panel > User Accounts > Change User Account Control settings.",
                "Move the slider up to the second notch or higher.",
                "Choose OK."]),
            ["uac.securedesktop"] = ("control:/name Microsoft.UserAccounts", "Open User Accounts", [
                "Open Control Panel > User Accounts > Change User Account Control settings.",
                "Set the slider to the second notch (the default) and choose OK."]),

            ["defender.signatures"] = ("windowsdefender://threat/", "Open Virus & threat protection", [
                "Open Windows Security > Virus & threat protection.",
                "Under Virus & threat protection updates, choose Protection updates > Check for updates."]),
            ["defender.pua"] = ("windowsdefender://appbrowser/", "Open App & browser control", [
                "Open Windows Security > App & browser control > Reputation-based protection settings.",
                "Turn on Potentially unwanted app blocking and tick Block apps."]),
            ["defender.scan"] = ("windowsdefender://threat/", "Open Virus & threat protection", [
                "Open Windows Security > Virus & threat protection.",
                "Choose Quick scan."]),
            ["firewall."] = ("windowsdefender://network/", "Open Firewall & network protection", [
                "Open Windows Security > Firewall & network protection.",
                "Choose each network type that says Off, and turn on Microsoft Defender Firewall."]),

            ["rdp.enabled"] = ("ms-settings:remotedesktop", "Open Remote Desktop settings", [
                "Open Settings > System > Remote Desktop.",
                "Turn Remote Desktop off."]),
            ["rdp.nla"] = ("ms-settings:remotedesktop", "Open Remote Desktop settings", [
                "Open Settings > System > Remote Desktop.",
                "Turn on \"Require devices to use Network Level Authentication to connect\"."]),
            ["remote_assistance"] = ("control:/name Microsoft.System", "Open System", [
                "Press Windows+R, type SystemPropertiesRemote and press Enter.",
                "Untick \"Allow Remote Assistance connections to this computer\" and choose OK."]),
            ["smb1"] = ("optionalfeatures", "Open Windows Features", [
                "Open Turn Windows features on or off.",
                "Untick SMB 1.0/CIFS File Sharing Support, choose OK and restart."]),
            ["wifi.saved_open"] = ("ms-settings:network-wifisettings", "Open Wi-Fi settings", [
                "Open Settings > Network & internet > Wi-Fi > Manage known networks.",
                "Open each network listed here and turn off Connect automatically when in range, or choose Forget."]),
            ["llmnr"] = (null, null, [
                "On Windows Pro: press Windows+R, type gpedit.msc and press Enter.",
                "Go to Computer Configuration > Administrative Templates > Network > DNS Client.",
                "Open Turn off multicast name resolution, set it to Enabled and choose OK."]),

            ["accounts.autologon"] = (null, null, [
                "Press Windows+R, type netplwiz and press Enter.",
                "Tick \"Users must enter a user name and password to use this computer\" and choose OK.",
                "Then change your Windows password, because the old one may have been read."]),
            ["accounts.guest"] = (null, null, [
                "Right-click Start and open Terminal (Admin).",
                "Type: net user guest /active:no and press Enter."]),
        };

    /// <summary>
    /// Meant to run after a check has built its finding. It changes the finding in place and
    /// returns nothing.
    /// </summary>
    public static void Apply(Finding f)
    {
        // Guided and unfixable findings are left alone, and so are auto findings whose check
        // already supplied steps through WithGuide. This keeps Apply from appending a second set
        // of steps.
        if (f.FixMode != FixMode.Auto || f.GuideSteps.Count > 0)
        {
            return;
        }

        // The first entry in the dictionary's enumeration that matches is used. An id that matched
        // both an exact key and a prefix key would get whichever comes first.
        var match = Guides.FirstOrDefault(g => f.Id == g.Key || (g.Key.EndsWith('.') && f.Id.StartsWith(g.Key)));
        // FirstOrDefault on a dictionary returns a default KeyValuePair when nothing matches. Its
        // Key is null, and that is how "no guide" is detected.
        if (match.Key == null)
        {
            return;
        }

        // The steps are appended, but the link and label use ??= so a link the check set itself is
        // kept.
        f.GuideSteps.AddRange(match.Value.Steps);
        f.GuideLink ??= match.Value.Link;
        f.GuideLinkLabel ??= match.Value.LinkLabel;
    }
}
