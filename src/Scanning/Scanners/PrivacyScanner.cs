/*
 * Runs a fixed set of Windows privacy checks against registry values and returns at most one
 * Finding per check, in the order they are listed in Run. Run wraps each check in a local Try,
 * which appends any non-null result to a shared list, or logs an exception and appends an error
 * finding so the remaining checks still run. Most checks read a single value and return a pass
 * when it already holds the private setting; otherwise they return a warning that carries a
 * registry fix and a Settings guide. The camera, microphone and location checks share Capability,
 * which reads the machine-wide and user consent switches, walks the per-app subkeys and returns an
 * informational finding that lists recently used apps.
 */
using SollaLin.Core;
using SollaLin.Fixes;

namespace SollaLin.Scanning.Scanners;

/// <summary>
/// Advertising ID, typing-data sharing, camera/mic/location access and similar privacy controls.
/// </summary>
public sealed class PrivacyScanner : IScanner
{
    public string Name => "Privacy";

    /// <summary>
    /// The whole list is built before it is returned, so every check runs even if the caller reads
    /// only part of the result.
    /// </summary>
    public IEnumerable<Finding> Run(ScanContext ctx)
    {
        var all = new List<Finding>();

        // The `is { } r` pattern drops null results. An exception becomes Check.Error under this
        // id and title, so the id passed here only shows up in error findings. The success ids are
        // written separately inside each check method, and the two must be kept in sync.
        void Try(string id, string title, Func<Finding?> f)
        {
            try { if (f() is { } r) all.Add(r); }
            catch (Exception ex) { Log.Error($"Check {id} failed", ex); all.Add(Check.Error(id, C, title, ex)); }
        }

        Try("privacy.ad_id", "Advertising ID", AdvertisingId);
        Try("privacy.tailored", "Tailored experiences", Tailored);
        Try("privacy.diagnostics", "Diagnostic data", Diagnostics);
        Try("privacy.app_tracking", "App launch tracking", AppTracking);
        Try("privacy.lang_list", "Language list", LanguageList);
        Try("privacy.suggestions", "Suggestions and ads", Suggestions);
        Try("privacy.clipboard", "Clipboard sync", CloudClipboard);
        Try("privacy.speech", "Online speech recognition", OnlineSpeech);
        Try("privacy.inking", "Inking and typing data", Inking);
        // Lambdas adapt the parameterised Capability to Try's Func<Finding?>. The first argument
        // names the ConsentStore subkey, the third is the lower-case noun used in messages, and
        // the fourth is the Settings link for the guide.
        Try("privacy.camera", "Camera access", () => Capability("webcam", "privacy.camera", "camera", "ms-settings:privacy-webcam"));
        Try("privacy.microphone", "Microphone access", () => Capability("microphone", "privacy.microphone", "microphone", "ms-settings:privacy-microphone"));
        Try("privacy.location", "Location access", () => Capability("location", "privacy.location", "location", "ms-settings:privacy-location"));

        return all;
    }

    /// <summary>
    /// Category shared by every finding this scanner produces, including error findings from Try.
    /// </summary>
    private const string C = Categories.Privacy;

    /// <summary>
    /// ContentDeliveryManager value names read by Suggestions. Any name whose value is not 0,
    /// including one that is missing, makes the check warn, and only those names are written by the
    /// fix.
    /// </summary>
    private static readonly string[] SuggestionValues =
    [
        "SubscribedContent-338393Enabled", "SubscribedContent-353694Enabled",
        "SubscribedContent-353696Enabled", "SubscribedContent-338388Enabled",
        "SubscribedContent-338389Enabled", "SubscribedContent-310093Enabled",
        "SystemPaneSuggestionsEnabled", "SoftLandingEnabled"
    ];

    private static Finding? AdvertisingId()
    {
        // The policy value is checked first, so a value of 1 passes even when the user-level
        // Enabled value is still on.
        if (Reg.GetInt(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\AdvertisingInfo", "DisabledByGroupPolicy") == 1)
            return Check.Pass("privacy.ad_id", C, "Advertising ID is off", "Apps can't use an ID to track you for ads.");

        // GetInt returns a nullable int here. A null makes `v == 0` false, so a missing value
        // falls through to the warning.
        var v = Reg.GetInt(@"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled");
        if (v == 0)
            return Check.Pass("privacy.ad_id", C, "Advertising ID is off", "Apps can't use an ID to track you for ads.");

        return Check.Warn("privacy.ad_id", C, Severity.Low,
            "Apps can track you with an advertising ID",
            "Windows gives each user an advertising ID that apps can use to build a profile of you across apps.")
            .WithFix("Turn off advertising ID",
                "Stops apps using your advertising ID. The ads you see become less personalized, not more frequent.",
                FixOp.RegDword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0))
            .WithGuide("ms-settings:privacy-general", "Open General privacy settings",
                "Open Settings > Privacy & security > General.",
                "Turn off \"Let apps show me personalized ads by using my advertising ID\".");
    }

    private static Finding? Tailored()
    {
        // As with the advertising ID, only an explicit 0 passes, and a missing value warns.
        var v = Reg.GetInt(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled");
        if (v == 0)
            return Check.Pass("privacy.tailored", C, "Tailored experiences are off", "Microsoft doesn't use your diagnostic data for personalized tips and ads.");

        return Check.Warn("privacy.tailored", C, Severity.Low,
            "Microsoft uses your diagnostic data for tips and ads",
            "\"Tailored experiences\" lets Microsoft use data about how you use Windows to personalize tips, ads and recommendations.")
            .WithFix("Turn off tailored experiences",
                "Stops Microsoft personalizing tips and ads from your diagnostic data.",
                FixOp.RegDword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0))
            .WithGuide("ms-settings:privacy-feedback", "Open Diagnostics & feedback",
                "Open Settings > Privacy & security > Diagnostics & feedback.",
                "Open Tailored experiences and turn it off.");
    }

    private static Finding? Diagnostics()
    {
        // AllowTelemetry: 0=Security (enterprise only), 1=Required, 2=Enhanced, 3=Full.
        var v = Reg.GetInt(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry");
        // If the policy value exists at all, whatever its number, the check only reports Info and
        // offers no fix, because the fix below writes a different key.
        if (v.HasValue)
            return Check.Info("privacy.diagnostics", C, "Diagnostic data is managed by policy",
                "Your organization or a tool you used has set how much diagnostic data Windows sends.");

        // A missing value, 0 or 1 passes. For example, 3 reaches the warning, and its fix writes 1
        // to both AllowTelemetry and MaxTelemetryAllowed.
        var cu = Reg.GetInt(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection", "AllowTelemetry");
        if (cu is null or <= 1)
            return Check.Pass("privacy.diagnostics", C, "Only required diagnostic data is sent",
                "Windows sends Microsoft only the basic data it needs to keep Windows secure and working.");

        return Check.Warn("privacy.diagnostics", C, Severity.Low,
            "Windows sends optional diagnostic data",
            "Optional diagnostic data includes details about the websites you browse and how you use apps and features.")
            .WithFix("Send only required data",
                "Sets diagnostic data to Required only (the most private setting Windows offers).",
                FixOp.RegDword(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection", "AllowTelemetry", 1),
                FixOp.RegDword(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\DataCollection", "MaxTelemetryAllowed", 1))
            .WithGuide("ms-settings:privacy-feedback", "Open Diagnostics & feedback",
                "Open Settings > Privacy & security > Diagnostics & feedback.",
                "Turn off Send optional diagnostic data.");
    }

    private static Finding? AppTracking()
    {
        // Only an explicit 0 passes, so a missing Start_TrackProgs is reported as tracking.
        var v = Reg.GetInt(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Start_TrackProgs");
        if (v == 0)
            return Check.Pass("privacy.app_tracking", C, "App launches aren't tracked", "Windows doesn't record which apps you open to tune Start and search.");

        return Check.Warn("privacy.app_tracking", C, Severity.Low,
            "Windows tracks which apps you open",
            "Windows keeps a record of the apps you launch to personalize Start and search results.")
            .WithFix("Stop tracking app launches",
                "Windows stops recording app launches. Start still shows your pinned and recent apps.",
                FixOp.RegDword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "Start_TrackProgs", 0))
            .WithGuide("ms-settings:privacy-general", "Open General privacy settings",
                "Open Settings > Privacy & security > General.",
                "Turn off \"Let Windows improve Start and search results by tracking app launches\".");
    }

    private static Finding? LanguageList()
    {
        // The polarity is reversed here: 1 means the list is hidden. Only an explicit 1 passes,
        // and a missing value warns.
        var v = Reg.GetInt(@"HKCU\Control Panel\International\User Profile", "HttpAcceptLanguageOptOut");
        if (v == 1)
            return Check.Pass("privacy.lang_list", C, "Websites can't read your language list", "Your list of languages isn't shared with websites.");

        return Check.Warn("privacy.lang_list", C, Severity.Low,
            "Websites can read your language list",
            "Websites can see every language you've added to Windows, which helps them fingerprint and track you.")
            .WithFix("Hide my language list",
                "Websites stop seeing your language list and use your browser's language instead.",
                FixOp.RegDword(@"HKCU\Control Panel\International\User Profile", "HttpAcceptLanguageOptOut", 1))
            .WithGuide("ms-settings:privacy-general", "Open General privacy settings",
                "Open Settings > Privacy & security > General.",
                "Turn off \"Let websites show me locally relevant content by accessing my language list\".");
    }

    private static Finding? Suggestions()
    {
        // A missing value is null, which is `!= 0`, so it lands in bad. For example, if every name
        // but SoftLandingEnabled is already 0, bad holds one name and the fix writes only that
        // value.
        var bad = SuggestionValues.Where(v =>
            Reg.GetInt(@"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", v) != 0).ToList();

        if (bad.Count == 0)
            return Check.Pass("privacy.suggestions", C, "Windows suggestions and ads are off",
                "Windows won't push app suggestions, tips or promotions at you.");

        return Check.Warn("privacy.suggestions", C, Severity.Low,
            "Windows shows you suggestions and ads",
            "Windows shows promoted apps, tips and \"suggested content\" in Start, Settings and on the lock screen, based on how you use your PC.")
            .WithFix("Turn off suggestions and ads",
                "Turns off suggested content in Settings, suggested apps in Start, tips, and the post-update welcome screen.",
                bad.Select(v => FixOp.RegDword(@"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", v, 0)).ToArray())
            .WithGuide("ms-settings:privacy-general", "Open General privacy settings",
                "Open Settings > Privacy & security > General and turn off \"Show me suggested content in the Settings app\".",
                "In Settings > Personalization > Start, turn off \"Show recommendations for tips, shortcuts, new apps, and more\".",
                "In Settings > System > Notifications > Additional settings, untick the tips and suggestions options.");
    }

    private static Finding? CloudClipboard()
    {
        // The test is the reverse of AdvertisingId's: anything but an explicit 1, including a
        // missing value, counts as off and passes.
        var v = Reg.GetInt(@"HKCU\Software\Microsoft\Clipboard", "EnableCloudClipboard");
        if (v != 1)
            return Check.Pass("privacy.clipboard", C, "Clipboard isn't synced online", "Things you copy stay on this PC.");

        return Check.Warn("privacy.clipboard", C, Severity.Low,
            "Everything you copy is synced to the cloud",
            "Clipboard sync uploads what you copy, including passwords you copy and paste, to your Microsoft account so other devices can use it.")
            .WithFix("Stop syncing the clipboard",
                "Turns off clipboard sync across devices. Clipboard history on this PC still works.",
                FixOp.RegDword(@"HKCU\Software\Microsoft\Clipboard", "EnableCloudClipboard", 0))
            .WithGuide("ms-settings:clipboard", "Open Clipboard settings",
                "Open Settings > System > Clipboard.",
                "Turn off Share across your devices.");
    }

    private static Finding? OnlineSpeech()
    {
        // As with the clipboard check, only an explicit 1 warns, and a missing HasAccepted passes.
        var v = Reg.GetInt(@"HKCU\Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy", "HasAccepted");
        if (v != 1)
            return Check.Pass("privacy.speech", C, "Online speech recognition is off", "Your voice isn't sent to Microsoft's cloud for recognition.");

        return Check.Warn("privacy.speech", C, Severity.Low,
            "Your voice is sent to the cloud",
            "Online speech recognition sends your voice to Microsoft when you use dictation or voice typing.")
            .WithFix("Turn off online speech recognition",
                "Voice typing uses on-device recognition where available.",
                FixOp.RegDword(@"HKCU\Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy", "HasAccepted", 0))
            .WithGuide("ms-settings:privacy-speech", "Open Speech settings",
                "Open Settings > Privacy & security > Speech.",
                "Turn off Online speech recognition.");
    }

    private static Finding? Inking()
    {
        // Only an explicit 1 warns, and a missing or other value passes.
        var v = Reg.GetInt(@"HKCU\Software\Microsoft\Input\TIPC", "Enabled");
        if (v != 1)
            return Check.Pass("privacy.inking", C, "Typing data isn't shared", "Your typing and handwriting aren't sent to Microsoft to improve recognition.");

        return Check.Warn("privacy.inking", C, Severity.Low,
            "Your typing and handwriting data is shared",
            "\"Improve inking and typing\" sends samples of what you type and write to Microsoft.")
            .WithFix("Stop sharing typing data",
                "Stops sending inking and typing samples to Microsoft.",
                FixOp.RegDword(@"HKCU\Software\Microsoft\Input\TIPC", "Enabled", 0))
            .WithGuide("ms-settings:privacy-feedback", "Open Diagnostics & feedback",
                "Open Settings > Privacy & security > Diagnostics & feedback.",
                "Turn off Improve inking and typing.");
    }

    // -- App permissions (camera, microphone, location) ---------------------------------------
    // The same answer Settings gives under Privacy & security, read straight from the consent
    // store.
    //
    // Windows keeps two-tier state per capability:
    //   HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\<cap>\Value
    //       the machine-wide switch ("Let apps..." = Allow/Deny)
    //   HKCU\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\<cap>
    //       each app's own subkey carries "Value" (Allow/Deny) and "LastUsedTimeStop" (a FILETIME,
    //       so "used in the last month" is readable without logging anything ourselves)
    private static Finding? Capability(string store, string id, string noun, string settingsLink)
    {
        // The user-level key, which also serves as the parent for each packaged app's subkey and
        // for the NonPackaged tree.
        var root = @"HKCU\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\" + store;
        var machineValue = Reg.GetString(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\" + store, "Value");
        var userValue = Reg.GetString(root, "Value");

        // Capitalises the first letter for titles, for example "camera" becomes "Camera". An empty
        // noun would throw on noun[0].
        var friendlyNoun = char.ToUpperInvariant(noun[0]) + noun[1..];

        // Deny at either level passes, with case ignored. Null values never equal "Deny", so a
        // missing switch counts as not denied and falls through to the per-app listing.
        if (string.Equals(machineValue, "Deny", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(userValue, "Deny", StringComparison.OrdinalIgnoreCase))
            return Check.Pass(id, C, friendlyNoun + " access is off", "No apps can use your " + noun + ".");

        // Win32 / classic desktop apps keep their settings under a NonPackaged tree whose key
        // names are the app's path with the backslashes replaced by '#'. UWP apps are named by
        // package family name. Both can carry LastUsedTimeStop.
        var uses = new List<(string App, DateTime? LastUsed, bool Allowed)>();
        // Appends one tuple per subkey of keyPath to uses. The nonPackaged flag selects how the
        // key name is turned into a label.
        void Collect(string keyPath, bool nonPackaged)
        {
            foreach (var name in Reg.SubKeyNames(keyPath))
            {
                // Skips the NonPackaged container when scanning the packaged level, because it is
                // read separately by the second Collect call rather than being treated as an app.
                if (!nonPackaged && name.Equals("NonPackaged", StringComparison.OrdinalIgnoreCase))
                    continue;
                var sub = keyPath + "\\" + name;
                // An app counts as allowed unless its Value is "Deny" (case ignored), so a missing
                // Value counts as allowed.
                var allowed = !string.Equals(Reg.GetString(sub, "Value"), "Deny", StringComparison.OrdinalIgnoreCase);
                var stop = Reg.Get(sub, "LastUsedTimeStop");
                // Only a positive long is read as a UTC FILETIME. Any other type, a missing value,
                // or 0 gives null, and such an app never appears in recent.
                DateTime? last = stop is long ft && ft > 0 ? DateTime.FromFileTimeUtc(ft) : null;
                // For example, a key named "C:#Tools#app.exe" becomes "C:\Tools\app.exe", and
                // GetFileName returns "app.exe".
                var label = nonPackaged
                    ? Path.GetFileName(name.Replace('#', '\\'))
                    : FriendlyPackageName(name);
                uses.Add((label, last, allowed));
            }
        }
        // Packaged apps are collected first, then desktop apps. Both feed the same uses list,
        // which the code below filters, counts and sorts.
        Collect(root, false);
        Collect(root + "\\NonPackaged", true);

        // Keeps apps last used within 30 days of now (UTC), newest first. OrderByDescending is
        // stable, so ties keep collection order.
        var recent = uses
            .Where(u => u.LastUsed is { } d && d > DateTime.UtcNow.AddDays(-30))
            .OrderByDescending(u => u.LastUsed)
            .ToList();
        // Counts every collected app that is not denied, whether or not it was used recently. The
        // count is used only when recent is empty.
        var allowedCount = uses.Count(u => u.Allowed);
        // The null-forgiving operator holds because recent contains only entries with a LastUsed
        // value. Times are converted to local time and shown as abbreviated month, day and 12-hour
        // time.
        var evidence = recent.Select(u => $"{u.App} — last used {u.LastUsed!.Value.ToLocalTime():MMM d, h:mm tt}").ToList();

        // The title prefers the recent count, for example "1 app used your camera this month".
        // With no recent use it falls back to allowedCount, which gives "0 apps can use your
        // camera" when nothing is allowed. In that case the evidence list is empty.
        return Check.Info(id, C,
                recent.Count > 0
                    ? $"{recent.Count} app{(recent.Count == 1 ? "" : "s")} used your {noun} this month"
                    : $"{allowedCount} app{(allowedCount == 1 ? "" : "s")} can use your {noun}",
                "Check you recognize every app on this list. If one surprises you, turn off its " + noun + " access.")
            .WithEvidence(evidence)
            .WithGuide(settingsLink, "Open " + friendlyNoun + " settings",
                "Open Settings > Privacy & security > " + friendlyNoun + ".",
                "Turn off " + noun + " access for any app you don't use or trust.");
    }

    /// <summary>Pretty-prints a package family name (Microsoft.WindowsCamera_8wekyb3d8bbwe -> WindowsCamera).</summary>
    private static string FriendlyPackageName(string package)
    {
        // Keeps the text before the first underscore, then the part after its last dot. For
        // example, "Alpha.Beta.Viewer_xyz" gives "Alpha.Beta.Viewer" and then "Viewer".
        var bare = package.Split('_')[0];
        var dot = bare.LastIndexOf('.');
        // If there is no dot, or the dot is the final character, the slice would be empty or
        // meaningless, so the whole pre-underscore name is returned instead.
        return dot >= 0 && dot < bare.Length - 1 ? bare[(dot + 1)..] : bare;
    }
}
