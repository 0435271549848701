/*
 * Scans the Chromium-based browsers' and Firefox's profile files on disk and turns what it finds
 * into findings. Run walks each Chromium browser that has a user-data folder, then the Firefox
 * profiles. It collects their findings, turns any exception into an error finding for that
 * browser, and adds one summary finding at the end. For Chromium, ScanChromium merges extension
 * entries from both preference files and passes each to EvaluateExtension, which reads the
 * extension's manifest to judge where it came from and how much it can reach. Every file is read
 * through shared-access streams, and a file that is missing or won't parse counts as absent.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using SollaLin.Core;

namespace SollaLin.Scanning.Scanners;

/// <summary>
/// Chrome, Edge, Brave, Vivaldi (Chromium based) and Firefox.
///
/// SollaLin only reads. It never writes to any browser profile, so it
/// can't corrupt anything, even while a browser is open.
/// </summary>
public sealed class BrowserScanner : IScanner
{
    public string Name => "Browsers";
    /// <summary>
    /// Category used for every finding this scanner produces, including the error and summary
    /// findings.
    /// </summary>
    private const string C = Categories.Browsers;

    /// <summary>
    /// Resolved once, when the type is first used. The Chromium and Firefox paths below are built
    /// from these folders.
    /// </summary>
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string Pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    private static readonly string Pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

    /// <summary>URL patterns that mean "runs on every website".</summary>
    private static readonly string[] BroadHosts =
        { "<all_urls>", "*://*/*", "http://*/*", "https://*/*", "*://*/", "http://*/", "https://*/" };

    /// <summary>Permissions powerful enough to be worth flagging on their own.</summary>
    private static readonly string[] PowerfulPermissions =
        { "debugger", "proxy", "nativeMessaging", "management", "webRequestBlocking",
          "declarativeNetRequestWithHostAccess", "privacy", "downloads.open" };

    /// <summary>
    /// ExePath is the first candidate executable that exists, or null. IsChrome turns on the Safe
    /// Browsing and cookie checks in ScanChromium; only the Edge entry sets it to false.
    /// </summary>
    public sealed record Browser(string Key, string Name, string UserDataDir, string ExePath, bool IsChrome);

    /// <summary>
    /// Builds the list fresh on every call, so the disk is checked again each time. A browser is
    /// kept only if its user-data folder exists, whether or not an executable was found.
    /// </summary>
    public static List<Browser> ChromiumBrowsers() => new[]
    {
        new Browser("chrome", "Google Chrome",
            Path.Combine(Local, @"Google\Chrome\User Data"),
            FirstExisting(Path.Combine(Pf, @"Google\Chrome\Application\chrome.exe"),
                          Path.Combine(Pf86, @"Google\Chrome\Application\chrome.exe"),
                          Path.Combine(Local, @"Google\Chrome\Application\chrome.exe")), true),
        new Browser("edge", "Microsoft Edge",
            Path.Combine(Local, @"Microsoft\Edge\User Data"),
            FirstExisting(Path.Combine(Pf86, @"Microsoft\Edge\Application\msedge.exe"),
                          Path.Combine(Pf, @"Microsoft\Edge\Application\msedge.exe")), false),
        new Browser("brave", "Brave",
            Path.Combine(Local, @"BraveSoftware\Brave-Browser\User Data"),
            FirstExisting(Path.Combine(Pf, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
                          Path.Combine(Local, @"BraveSoftware\Brave-Browser\Application\brave.exe")), true),
        new Browser("vivaldi", "Vivaldi",
            Path.Combine(Local, @"Vivaldi\User Data"),
            FirstExisting(Path.Combine(Local, @"Vivaldi\Application\vivaldi.exe"),
                          Path.Combine(Pf, @"Vivaldi\Application\vivaldi.exe")), true),
    }.Where(b => Directory.Exists(b.UserDataDir)).ToList();

    /// <summary>
    /// Candidates are tried in argument order, so the order of paths in each entry decides which
    /// install wins when several exist.
    /// </summary>
    private static string? FirstExisting(params string[] paths) =>
        paths.FirstOrDefault(File.Exists);

    /// <summary>
    /// Each browser is scanned inside its own try, so one failure becomes an error finding and the
    /// rest still run.
    /// </summary>
    public IEnumerable<Finding> Run(ScanContext ctx)
    {
        var findings = new List<Finding>();
        // Set by any Chromium browser with a user-data folder. Firefox only sets it when its scan
        // returned at least one finding.
        bool any = false;

        foreach (var b in ChromiumBrowsers())
        {
            any = true;
            try { findings.AddRange(ScanChromium(b)); }
            catch (Exception ex)
            {
                Log.Error($"{b.Name} scan failed", ex);
                findings.Add(Check.Error($"browser.{b.Key}", C, b.Name, ex));
            }
        }

        try
        {
            // ToList forces the lazy Firefox iterator to run here, inside the try, so exceptions
            // thrown while enumerating are caught below.
            var ff = ScanFirefox().ToList();
            if (ff.Count > 0) any = true;
            findings.AddRange(ff);
        }
        catch (Exception ex)
        {
            Log.Error("Firefox scan failed", ex);
            findings.Add(Check.Error("browser.firefox", C, "Firefox", ex));
        }

        // Exactly one summary is added: an info finding when no browser counted, otherwise a pass
        // only when no collected finding has IsProblem set.
        if (!any)
            findings.Add(Check.Info("browser.none", C, "No supported browsers found",
                "SollaLin checks Chrome, Edge, Brave, Vivaldi and Firefox."));
        else if (!findings.Any(f => f.IsProblem))
            findings.Add(Check.Pass("browser.extensions", C, "No risky browser extensions",
                "No sideloaded or unusually powerful extensions were found, and key safety settings are on."));

        return findings;
    }

    // ------------------------------------------------------------- Chromium

    private static IEnumerable<string> Profiles(string userData) =>
        Directory.EnumerateDirectories(userData)
            .Where(d => (Path.GetFileName(d) == "Default" || Path.GetFileName(d).StartsWith("Profile ", StringComparison.Ordinal))
                        && File.Exists(Path.Combine(d, "Preferences")));

    /// <summary>Read a JSON file without locking out the browser.</summary>
    private static JsonDocument? ReadJson(string path)
    {
        // Any failure, whether an unreadable file, a lock or bad JSON, returns null, so callers
        // treat broken files the same as missing ones.
        try
        {
            if (!File.Exists(path)) return null;
            // ReadWrite and Delete sharing let the file be opened while the browser holds it open
            // or replaces it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Trailing commas and comments are tolerated so slightly non-strict files still parse.
            return JsonDocument.Parse(fs, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        }
        catch { return null; }
    }

    /// <summary>
    /// Walks the property names in order. It returns null as soon as a step is not an object or
    /// lacks the name, and returns root itself for an empty path.
    /// </summary>
    private static JsonElement? Nested(JsonElement root, params string[] path)
    {
        JsonElement cur = root;
        foreach (var p in path)
        {
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(p, out var next)) return null;
            cur = next;
        }
        return cur;
    }

    /// <summary>
    /// Only folders named "Default" or starting with "Profile " that contain a Preferences file are
    /// visited.
    /// </summary>
    private static IEnumerable<Finding> ScanChromium(Browser b)
    {
        var list = new List<Finding>();

        foreach (var profileDir in Profiles(b.UserDataDir))
        {
            string profileName = Path.GetFileName(profileDir);
            // Both documents are disposed at the end of each loop pass, because the JsonElements
            // taken from them are only used within that pass.
            using var prefs = ReadJson(Path.Combine(profileDir, "Preferences"));
            using var secure = ReadJson(Path.Combine(profileDir, "Secure Preferences"));
            // Without Preferences the profile is skipped entirely, even if Secure Preferences
            // parsed.
            if (prefs == null) continue;
            var root = prefs.RootElement;

            // For example, a "Profile 2" folder whose profile name is "Work" is labelled "Brave
            // (Work)", and "Default" is labelled just with the browser name.
            string label = profileName == "Default" ? b.Name : $"{b.Name} ({DisplayProfileName(root) ?? profileName})";

            // Extension state lives in both files; entries from Secure
            // Preferences take precedence over Preferences.
            var settings = new Dictionary<string, JsonElement>();
            // Preferences is read first and Secure Preferences second, so a duplicate extension id
            // ends up with the Secure Preferences entry.
            foreach (var file in new[] { prefs, secure })
            {
                if (file == null) continue;
                var s = Nested(file.RootElement, "extensions", "settings");
                if (s is { ValueKind: JsonValueKind.Object } obj)
                    foreach (var ext in obj.EnumerateObject())
                        settings[ext.Name] = ext.Value;
            }

            foreach (var (extId, ext) in settings)
            {
                var f = EvaluateExtension(b, profileDir, label, extId, ext);
                if (f != null) list.Add(f);
            }

            if (b.IsChrome)
            {
                // Only an explicit false counts. A missing key or any other value adds no finding.
                if (Nested(root, "safebrowsing", "enabled") is { ValueKind: JsonValueKind.False })
                    list.Add(Check.WithGuide(
                        Check.Fail($"browser.{b.Key}.safebrowsing", C, Severity.High,
                            $"Safe Browsing is off in {label}",
                            "The browser won't warn you about known phishing and malware sites."),
                        $"browser:{b.Key}:chrome://settings/security", "Open security settings",
                        $"Open {b.Name} > Settings > Privacy and security > Security.",
                        "Choose Standard protection or Enhanced protection."));

                // The leak-warning check runs only for the "chrome" key, even though IsChrome is
                // true for other browsers.
                if (b.Key == "chrome" && Nested(root, "profile", "password_manager_leak_detection") is { ValueKind: JsonValueKind.False })
                    list.Add(Check.WithGuide(
                        Check.Warn($"browser.{b.Key}.leaks", C, Severity.Low,
                            $"Password leak warnings are off in {label}",
                            "Chrome won't warn you when a saved password shows up in a data breach."),
                        $"browser:{b.Key}:chrome://settings/security", "Open security settings",
                        "Open Chrome > Settings > Privacy and security > Security.",
                        "Turn on \"Warn you if passwords are exposed in a data breach\"."));

                // 0 means third-party cookies are allowed.
                if (Nested(root, "profile", "cookie_controls_mode") is { ValueKind: JsonValueKind.Number } cookieMode && cookieMode.GetInt32() == 0)
                    list.Add(Check.WithGuide(
                        Check.Warn($"browser.{b.Key}.cookies", C, Severity.Low,
                            $"Third-party cookies are allowed in {label}",
                            "Ad networks use third-party cookies to follow you from site to site."),
                        $"browser:{b.Key}:chrome://settings/cookies", "Open cookie settings",
                        $"Open {b.Name} > Settings > Privacy and security > Third-party cookies.",
                        "Choose Block third-party cookies. A few sites may ask you to allow them."));
            }
        }
        return list;
    }

    /// <summary>The profile's display name, if one is set.</summary>
    private static string? DisplayProfileName(JsonElement root) =>
        Nested(root, "profile", "name") is { ValueKind: JsonValueKind.String } e ? e.GetString() : null;

    /// <summary>
    /// Decide whether a single extension is worth reporting. Most extensions are
    /// fine; we report the ones that could plausibly be doing something to the
    /// user without their consent.
    /// </summary>
    private static Finding? EvaluateExtension(Browser b, string profileDir, string label, string extId, JsonElement ext)
    {
        // When location is missing or not a number it defaults to 1, which later keeps the
        // extension out of externalSource.
        int location = ext.TryGetProperty("location", out var locEl) && locEl.ValueKind == JsonValueKind.Number
            ? locEl.GetInt32() : 1;
        // Entries with location 5 or 10 are never reported.
        if (location is 5 or 10) return null;

        // Disabled extensions can't act on the user.
        if ((ext.TryGetProperty("state", out var stateEl) && stateEl.ValueKind == JsonValueKind.Number && stateEl.GetInt32() == 0) ||
            (ext.TryGetProperty("disable_reasons", out var disEl) &&
             ((disEl.ValueKind == JsonValueKind.Number && disEl.GetInt32() != 0) ||
              (disEl.ValueKind == JsonValueKind.Array && disEl.GetArrayLength() > 0))))
            return null;

        // Extensions with location 7 or 9 are never reported; see the early return before the
        // findings are built.
        bool external = location is 7 or 9;

        bool fromWebstore = ext.TryGetProperty("from_webstore", out var wsEl) && wsEl.ValueKind == JsonValueKind.True;

        // Find the extension's own manifest for its name and permissions.
        string? extDir = null;
        // A relative path is taken as relative to the profile's Extensions folder, and a rooted
        // one is used as it stands.
        if (ext.TryGetProperty("path", out var pathEl) && pathEl.ValueKind == JsonValueKind.String)
        {
            var p = pathEl.GetString();
            extDir = Path.IsPathRooted(p) ? p : Path.Combine(profileDir, "Extensions", p);
        }
        if (extDir == null || !Directory.Exists(extDir))
        {
            // Fall back to Extensions\<id>\<version>\
            var candidate = Path.Combine(profileDir, "Extensions", extId);
            // The descending sort is by version number: each dotted part of the folder name before
            // "_" is padded, so given "9.0_0" and "10.0_0", "10.0_0" is picked. An id folder with no
            // subfolders gives null.
            extDir = Directory.Exists(candidate)
                ? Directory.EnumerateDirectories(candidate).OrderByDescending(d => string.Join(".",
                      Path.GetFileName(d).Split('_')[0].Split('.').Select(part => part.PadLeft(10, '0'))), StringComparer.Ordinal).FirstOrDefault()
                : null;
        }

        // The manifest comes from manifest.json when a folder was found. The inline "manifest"
        // entry is used only when no folder was found at all, not when the folder's manifest.json
        // is unreadable.
        JsonElement? manifest = null;
        JsonDocument? manifestDoc = null;
        if (extDir != null)
        {
            manifestDoc = ReadJson(Path.Combine(extDir, "manifest.json"));
            manifest = manifestDoc?.RootElement;
        }
        else if (ext.TryGetProperty("manifest", out var inline))
            manifest = inline;

        // Disposes the document on this exit as well, so it is released on every path.
        if (manifest == null) { manifestDoc?.Dispose(); return null; }

        // The manifest JsonElement points into manifestDoc, so the document is disposed in finally
        // only after all reads of it are done.
        try
        {
            var m = manifest.Value;
            var name = LocalizedName(m, extDir) ?? extId;

            // Themes can't run code.
            if (m.TryGetProperty("theme", out _)) return null;

            var perms = new List<string>();
            // Host access declared in any of these keys, and in content-script match patterns
            // below, all feed the same list.
            foreach (var key in new[] { "permissions", "host_permissions", "optional_host_permissions" })
                if (m.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                    perms.AddRange(arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!));
            if (m.TryGetProperty("content_scripts", out var cs) && cs.ValueKind == JsonValueKind.Array)
                foreach (var entry in cs.EnumerateArray())
                    if (entry.TryGetProperty("matches", out var mt) && mt.ValueKind == JsonValueKind.Array)
                        perms.AddRange(mt.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!));

            bool broadHosts = perms.Any(p => BroadHosts.Contains(p));
            // Distinct removes repeats, since the same permission can appear in more than one
            // manifest key.
            var powerful = perms.Where(p => PowerfulPermissions.Contains(p)).Distinct().ToList();

            // External sources are the classic adware foothold.
            bool externalSource = location is 4 or 8 || !fromWebstore && !external && location != 1;

            var evidence = new List<string>
            {
                $"Browser: {label}",
                $"Extension ID: {extId}",
            };
            if (broadHosts) evidence.Add("Can read and change data on all websites");
            if (powerful.Count > 0) evidence.Add("Powerful permissions: " + string.Join(", ", powerful));

            string id = $"browser.ext:{b.Key}:{extId}";
            string extUrl = $"browser:{b.Key}:{(b.Key == "edge" ? "edge" : "chrome")}://extensions/?id={extId}";
            string[] steps =
            {
                $"Open {b.Name}'s extensions page.",
                $"If you don't use \"{name}\", choose Remove. If you do, check its reviews and that it comes from a publisher you trust.",
            };

            // From here the checks are ordered: an out-of-store source wins, then broad access
            // plus a powerful permission, then broad access alone. Anything else returns null.
            if (external) return null;

            if (externalSource)
                return Check.WithGuide(Check.WithEvidence(
                    Check.Fail(id, C, broadHosts ? Severity.High : Severity.Medium,
                        $"Extension installed outside the store: {name}",
                        $"This {b.Name} extension didn't come from the official store. Adware and data-stealing extensions are often installed this way.",
                        broadHosts ? "It can read and change everything on every website you visit, including passwords you type." : null), evidence),
                    extUrl, "Open extensions page", steps);

            if (broadHosts && powerful.Count > 0)
                return Check.WithGuide(Check.WithEvidence(
                    Check.Warn(id, C, Severity.Medium,
                        $"Extension with full access: {name}",
                        "This extension can read and change everything on every website, and has extra powerful permissions. That's fine for well-known tools like password managers or ad blockers. Make sure you trust it.", null), evidence),
                    extUrl, "Open extensions page", steps);

            if (broadHosts)
            {
                // Built as an info finding and then given the guide fields by hand, instead of
                // through Check.WithGuide.
                var f = Check.WithEvidence(Check.Info(id, C, $"Extension can read all websites: {name}",
                    "This store extension can see and change the content of every site you visit. Keep it only if you use it and trust who made it."), evidence);
                f.GuideSteps.AddRange(steps);
                f.GuideLink = extUrl;
                f.GuideLinkLabel = "Open extensions page";
                return f;
            }

            return null; // nothing interesting
        }
        finally
        {
            manifestDoc?.Dispose();
        }
    }

    /// <summary>Manifest names can be "__MSG_appName__" paths into _locales.</summary>
    private static string? LocalizedName(JsonElement manifest, string? extDir)
    {
        // A missing or non-string name returns null, and the caller then uses the extension id.
        if (!manifest.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String)
            return null;
        var name = nameEl.GetString()!;
        // For "__MSG_appName__" the captured key is "appName". A plain name, or an inline manifest
        // with no folder, is returned unchanged.
        var m = Regex.Match(name, @"^__MSG_(.+)__$");
        if (!m.Success || extDir == null) return name;

        // When default_locale is absent "en" is used, so the last locale tried simply repeats the
        // first.
        string locale = manifest.TryGetProperty("default_locale", out var dl) && dl.ValueKind == JsonValueKind.String
            ? dl.GetString()! : "en";
        // Try English first, then the manifest's default locale.
        foreach (var loc in new[] { "en", "en_US", "en_GB", locale })
        {
            using var msgs = ReadJson(Path.Combine(extDir, "_locales", loc, "messages.json"));
            if (msgs == null) continue;
            foreach (var prop in msgs.RootElement.EnumerateObject())
            {
                // Message keys are compared without regard to case. The first locale file holding
                // the key wins.
                if (!string.Equals(prop.Name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) continue;
                if (prop.Value.TryGetProperty("message", out var val) && val.ValueKind == JsonValueKind.String)
                    return val.GetString();
            }
        }
        // If no locale file has the key, the raw placeholder text is returned.
        return name;
    }

    // -------------------------------------------------------------- Firefox

    private static IEnumerable<Finding> ScanFirefox()
    {
        var profilesRoot = Path.Combine(Roaming, @"Mozilla\Firefox\Profiles");
        // With no Firefox profiles folder the iterator yields nothing, which leaves Run's any flag
        // unset.
        if (!Directory.Exists(profilesRoot)) yield break;

        foreach (var profile in Directory.EnumerateDirectories(profilesRoot))
        {
            string profileName = Path.GetFileName(profile);
            // A folder named "abcd.dev-edition-default" is labelled "Firefox
            // (dev-edition-default)"; names containing "default-release" get plain "Firefox".
            string label = "Firefox" + (profileName.Contains("default-release") ? "" : " (" + profileName.Split('.').Last() + ")");

            using (var doc = ReadJson(Path.Combine(profile, "extensions.json")))
            {
                if (doc != null && doc.RootElement.TryGetProperty("addons", out var addons) && addons.ValueKind == JsonValueKind.Array)
                    foreach (var a in addons.EnumerateArray())
                    {
                        // Only active add-ons of type "extension" go on, so themes and other
                        // add-on types are skipped.
                        if (!a.TryGetProperty("type", out var type) || type.GetString() != "extension") continue;
                        if (!a.TryGetProperty("active", out var active) || active.ValueKind != JsonValueKind.True) continue;

                        var location = a.TryGetProperty("location", out var loc) ? loc.GetString() ?? "" : "";
                        // Built-in and system add-ons are fine.
                        if (location.StartsWith("app-system", StringComparison.Ordinal) || location == "app-builtin") continue;

                        var addonId = a.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "?" : "?";
                        // The name comes from defaultLocale.name, or else the add-on id, which is
                        // "?" when the id is missing.
                        var name = a.TryGetProperty("defaultLocale", out var dl) && dl.TryGetProperty("name", out var n)
                            ? n.GetString() ?? addonId
                            : addonId;

                        // A signedState above 0 counts as signed.
                        bool signed = a.TryGetProperty("signedState", out var ss) && ss.ValueKind == JsonValueKind.Number && ss.GetInt32() > 0;

                        var permOrigins = new List<string>();
                        // Only origins granted under userPermissions are checked here. Null
                        // entries become empty strings, which never match BroadHosts.
                        if (a.TryGetProperty("userPermissions", out var up) && up.ValueKind == JsonValueKind.Object
                            && up.TryGetProperty("origins", out var origins) && origins.ValueKind == JsonValueKind.Array)
                            permOrigins.AddRange(origins.EnumerateArray().Select(x => x.GetString() ?? ""));

                        bool broad = permOrigins.Any(x => BroadHosts.Contains(x));
                        // The add-on id is passed through Check.ShortHash before it goes into the
                        // finding id, unlike the Chromium ids.
                        string id = $"browser.ext:firefox:{Check.ShortHash(addonId)}";
                        string[] steps = {
                            "Open Firefox, press Ctrl+Shift+A (Add-ons and themes).",
                            $"Find \"{name}\" and remove it if you don't use it or don't trust it.",
                        };

                        // An unsigned extension is reported as a failure whatever its permissions.
                        // A signed one is reported only when it has broad origins, and otherwise
                        // yields nothing.
                        if (!signed)
                            yield return Check.WithGuide(Check.WithEvidence(
                                Check.Fail(id, C, Severity.High, $"Unsigned Firefox extension: {name}",
                                    "This extension hasn't been checked and signed by Mozilla. Normal Firefox refuses to run unsigned extensions, so this usually means it was installed in an unusual way."),
                                new[] { $"Browser: {label}", $"Extension ID: {addonId}" }),
                                "browser:firefox:about:addons", "Open Firefox add-ons", steps);
                        else if (broad)
                        {
                            var f = Check.WithEvidence(Check.Info(id, C, $"Extension can read all websites: {name}",
                                "This Firefox extension can see and change the content of every site you visit. Keep it only if you trust it."),
                                new[] { $"Browser: {label}", $"Extension ID: {addonId}" });
                            f.GuideSteps.AddRange(steps);
                            f.GuideLink = "browser:firefox:about:addons";
                            f.GuideLinkLabel = "Open Firefox add-ons";
                            yield return f;
                        }
                    }
            }

            // Dangerous-site blocking off?
            string prefs = Path.Combine(profile, "prefs.js");
            // prefs.js is scanned as text rather than parsed, and a profile without it gets no
            // Safe Browsing finding.
            if (File.Exists(prefs))
            {
                string text;
                // Opened with ReadWrite sharing so a running Firefox doesn't block the read. A
                // read failure skips to the next profile.
                try { using var fs = new FileStream(prefs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); using var r = new StreamReader(fs); text = r.ReadToEnd(); }
                catch { continue; }

                // Only an explicit user_pref setting of false matches, with optional whitespace
                // after the comma. A missing line means the setting is left at its default and
                // adds nothing.
                if (Regex.IsMatch(text, @"user_pref\(""browser\.safebrowsing\.malware\.enabled"",\s*false\)"))
                    yield return Check.WithGuide(Check.Fail($"browser.firefox.safebrowsing:{Check.ShortHash(profile)}", C, Severity.High,
                        $"Dangerous-site blocking is off in {label}",
                        "Firefox won't block known malware and phishing sites."),
                        "browser:firefox:about:preferences#privacy", "Open Firefox privacy settings",
                        @"Open Firefox > Settings > Privacy & Security.",
                        "Under Security, tick Block dangerous and deceptive content.");
            }
        }
    }
}
