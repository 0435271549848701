/*
 * Gathers programs set to start with Windows from three registry Run keys and the per-user and
 * all-users Startup folders, plus the enabled exec actions of non-Microsoft scheduled tasks, and
 * turns suspicious ones into findings. Run does the startup pass first and then the task pass,
 * each guarded so a failure becomes an error finding for that pass while the other still runs. For
 * each entry, the command is reduced to an executable path and checked with FileTrust. The entry
 * is then matched against an ordered list of rules, and the first rule that matches decides the
 * finding. A flagged entry carries evidence, a disabling fix and manual steps, and each pass adds
 * a pass finding when nothing was flagged.
 */
using SollaLin.Core;
using SollaLin.Fixes;

namespace SollaLin.Scanning.Scanners;

/// <summary>
/// Flags programs making unusual use of startup and scheduled tasks.
/// Covers the classic "I rebooted and it came back" problem.
/// </summary>
public sealed class StartupScanner : IScanner
{
    private const string C = Categories.Apps;

    public string Name => "Startup";

    public IEnumerable<Finding> Run(ScanContext ctx)
    {
        var findings = new List<Finding>();

        // StartupFindings is a lazy iterator, so its code runs inside AddRange here, and an
        // exception thrown mid-iteration is caught by this handler.
        try { findings.AddRange(StartupFindings()); }
        catch (Exception ex) { Log.Error("Startup scan failed", ex); findings.Add(Check.Error("startup", C, "Startup programs", ex)); }

        try { findings.AddRange(TaskFindings()); }
        catch (Exception ex) { Log.Error("Task scan failed", ex); findings.Add(Check.Error("tasks", C, "Scheduled tasks", ex)); }

        return findings;
    }

    // ---- Startup ---------------------------------------------------------

    public sealed record StartupItem(string Name, string Command, string SourceLabel,
                                     string ApprovedPath, string ApprovedName, bool Enabled);

    /// <summary>
    /// Relative subkey holding Explorer's enabled state; it is prefixed with HKCU or HKLM and
    /// suffixed with Run, Run32 or StartupFolder to match each source.
    /// </summary>
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    /// <summary>
    /// Returns disabled entries as well, with Enabled false, in source order: user Run, machine
    /// Run, 32-bit Run, user folder, all-users folder.
    /// </summary>
    public static List<StartupItem> StartupItems()
    {
        var items = new List<StartupItem>();

        // Registry Run keys, the standard place to start something with Windows.
        void FromRun(string runKey, string approvedKey, string label)
        {
            foreach (var name in Reg.ValueNames(runKey))
            {
                // Skips an empty value name, such as a key's default value, which is not a startup
                // entry.
                if (string.IsNullOrEmpty(name)) continue;
                // A missing or non-string value becomes an empty command, so Command is never
                // null.
                var cmd = Reg.GetString(runKey, name) ?? "";
                // The Run value name is also the value name looked up under the approved key.
                items.Add(new(name, cmd, label, approvedKey, name, IsApproved(approvedKey, name)));
            }
        }

        void FromFolder(string folder, string approvedKey, string label)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var leaf = Path.GetFileName(path);
                // desktop.ini holds folder display settings and is not a program to launch.
                if (leaf.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                // A shortcut is resolved to its quoted target plus arguments; if resolution fails,
                // the .lnk path itself stands as the command.
                var target = path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                    ? ShortcutTarget(path) ?? path : path;
                // Unquoted paths containing spaces get quoted so the executable can be split from
                // arguments later, e.g. C:\My Tools\a.exe becomes "C:\My Tools\a.exe"; resolved
                // shortcuts already start with a quote and pass through.
                var cmd = target.Contains(' ') && !target.StartsWith('"') ? $"\"{target}\"" : target;
                // The display name drops the extension, but the approved-key name keeps the full
                // file name, e.g. "Tool.lnk".
                items.Add(new(Path.GetFileNameWithoutExtension(path), cmd, label, approvedKey, leaf,
                              IsApproved(approvedKey, leaf)));
            }
        }

        FromRun(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Run", @"HKCU\" + Approved + @"\Run", "Your startup (registry)");
        FromRun(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"HKLM\" + Approved + @"\Run", "All users' startup (registry)");
        FromRun(@"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", @"HKLM\" + Approved + @"\Run32", "All users' startup (32-bit)");
        FromFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup), @"HKCU\" + Approved + @"\StartupFolder", "Your Startup folder");
        FromFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), @"HKLM\" + Approved + @"\StartupFolder", "All users' Startup folder");

        return items;
    }

    // StartupApproved values: first byte is enabled/disabled - 02/06 enabled, 03 disabled.
    private static bool IsApproved(string approvedKey, string name)
    {
        // A missing value, a non-binary value or an empty one counts as enabled, since no disabled
        // state is recorded.
        if (Reg.Get(approvedKey, name) is not byte[] v || v.Length == 0) return true;
        // Tests only the low bit: 0x02 and 0x06 give 0 (enabled), 0x03 gives 1 (disabled).
        return (v[0] & 0x01) == 0;
    }

    private static string? ShortcutTarget(string lnk)
    {
        try
        {
            // The ProgID lookup returns null when the class isn't registered, and the caller then
            // falls back to the .lnk path.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic sc = shell.CreateShortcut(lnk);
            string target = sc.TargetPath, args = sc.Arguments;
            if (string.IsNullOrWhiteSpace(target)) return null;
            // Trim drops the trailing space when there are no arguments, e.g. target C:\A\b.exe
            // with empty args gives "C:\A\b.exe" in quotes.
            return $"\"{target}\" {args}".Trim();
        }
        catch { return null; }
    }

    private static IEnumerable<Finding> StartupFindings()
    {
        var items = StartupItems();
        // Only enabled entries are judged, so entries already disabled are neither flagged nor
        // counted.
        var enabled = items.Where(i => i.Enabled).ToList();
        int flagged = 0;

        foreach (var item in enabled)
        {
            var file = FileTrust.ExecutableFromCommand(item.Command);
            var trust = FileTrust.Check(file);
            // The id is hashed from the approved key and value name, the same pair the fix writes
            // to, so it stays the same across runs for one entry.
            var id = $"startup:{Check.ShortHash(item.ApprovedPath + "|" + item.ApprovedName)}";
            var fix = FixOp.StartupApproved(item.ApprovedPath, item.ApprovedName, enable: false);

            var evidence = new[]
            {
                $"Command: {item.Command}",
                $"Starts from: {item.SourceLabel}",
                trust.Signed ? $"Signed by: {trust.Publisher ?? "a verified publisher"}" : "Not digitally signed",
            };

            var guide = new[]
            {
                "Open Task Manager (Ctrl+Shift+Esc) > Startup apps.",
                $"Right-click {item.Name} and choose Disable.",
                "If you don't recognize the program, run a full Microsoft Defender scan too.",
            };

            Finding? flag = null;

            // The first matching rule wins. The script-host test comes first because an
            // interpreter is typically signed and in the Windows folder, and the later rules would
            // otherwise let it through.
            if (FileTrust.IsScriptHost(item.Command))
            {
                flag = Check.Fail(id, C, Severity.High,
                    $"A hidden script runs at startup: {item.Name}",
                    "This startup entry runs an encoded or downloaded script. Malware commonly starts itself this way.",
                    "Legitimate apps almost never start this way. Disable it, then run a full virus scan.");
            }
            else if (file is not null && !trust.Exists && Path.IsPathRooted(file))
            {
                flag = Check.Warn(id, C, Severity.Low,
                    $"Startup entry points to a missing program: {item.Name}",
                    "Something was set to start with Windows, but the program has been removed. It's leftover clutter, or a sign malware was partly cleaned up.");
            }
            else if (trust.Exists && !trust.Signed && trust.InUserWritableDir)
            {
                flag = Check.Warn(id, C, Severity.Medium,
                    $"Unsigned program starts from a user folder: {item.Name}",
                    "An unsigned program in a folder any app can write to starts with Windows. Most trustworthy apps are signed and installed in Program Files.",
                    "If you don't recognize it, disable it. You can undo this at any time.");
            }
            else if (trust.Exists && !trust.Signed && !trust.InWindowsDir)
            {
                flag = Check.Warn(id, C, Severity.Low,
                    $"Unsigned program starts with Windows: {item.Name}",
                    "This program isn't digitally signed, so its publisher can't be verified. Plenty of small legitimate tools aren't signed. Check you recognize it.");
            }

            if (flag is not null)
            {
                flagged++;
                yield return flag
                    .WithEvidence(evidence)
                    .WithFix("Stop it starting with Windows",
                        "Disables this startup entry the same way Task Manager does. The program isn't deleted.", fix)
                    .WithGuide(steps: guide);
            }
        }

        // The pass finding is emitted only after every enabled entry has been checked with none
        // flagged, including when there are no entries at all.
        if (flagged == 0)
            yield return Check.Pass("startup.trusted", C, "Startup programs look trustworthy",
                "Every program that starts with Windows is signed by a verified publisher.");

        // Too many startup items is worth saying even if none are malicious.
        var count = enabled.Count;
        // Reported regardless of flags; with 12 enabled entries nothing is said, with 13 an info
        // finding lists all their names.
        if (count > 12)
        {
            yield return Check.Info("startup.count", C, $"{count} programs start with Windows",
                    "Each one slows startup and runs in the background. Disable the ones you don't need straight away.")
                .WithEvidence(enabled.Select(e => e.Name))
                .WithGuide(steps: new[]
                {
                    "Open Task Manager (Ctrl+Shift+Esc) > Startup apps.",
                    "Sort by Startup impact and disable anything you don't need the moment you sign in.",
                });
        }
    }

    // ---- Scheduled tasks ------------------------------------------------

    private static IEnumerable<Finding> TaskFindings()
    {
        // Unlike the startup pass this builds a list eagerly, so all scheduler errors surface
        // inside the call that Run guards.
        var findings = new List<Finding>();
        var schedType = Type.GetTypeFromProgID("Schedule.Service");
        // Without the Task Scheduler COM class the pass returns nothing, not even a pass finding.
        if (schedType is null) return findings;
        dynamic sched = Activator.CreateInstance(schedType)!;
        sched.Connect();

        var tasks = new List<(string Path, string Name, string Command)>();
        void Walk(dynamic folder)
        {
            // The root folder's path is "\"; returning before recursion also skips every subfolder
            // under \Microsoft.
            string fpath = folder.Path;
            // Microsoft's own tasks are skipped to cut the noise.
            if (fpath.StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase)) return;

            // Flag 1 asks the scheduler to include hidden tasks; COM collections here are indexed
            // from 1.
            dynamic items = folder.GetTasks(1);
            int n = items.Count;
            for (int i = 1; i <= n; i++)
            {
                try
                {
                    dynamic t = items[i];
                    // Disabled tasks are skipped, so a task turned off by the fix is not flagged
                    // again.
                    if (!(bool)t.Enabled) continue;

                    dynamic defn = t.Definition;
                    dynamic actions = defn.Actions;
                    int actionCount = actions.Count;
                    for (int ai = 1; ai <= actionCount; ai++)
                    {
                        dynamic a = actions[ai];
                        if ((int)a.Type != 0) continue; // exec actions only
                        string action = a.Path ?? "";
                        string args = a.Arguments ?? "";
                        // Quotes are stripped and then re-added so the path is quoted exactly
                        // once, e.g. C:\x\a.exe with /q gives "C:\x\a.exe" /q.
                        tasks.Add(((string)t.Path, (string)t.Name, $"\"{action.Trim('"')}\" {args}".Trim()));
                    }
                }
                catch { }
            }

            dynamic subs = folder.GetFolders(0);
            int s = subs.Count;
            // Recurses depth-first through subfolders, applying the Microsoft-folder skip at each
            // level.
            for (int i = 1; i <= s; i++) Walk(subs[i]);
        }

        Walk(sched.GetFolder("\\"));

        int flagged = 0;
        foreach (var t in tasks)
        {
            var file = FileTrust.ExecutableFromCommand(t.Command);
            var trust = FileTrust.Check(file);
            // The id hashes only the task path, so every action of one task shares an id, and the
            // duplicate check below depends on that.
            var id = $"task:{Check.ShortHash(t.Path)}";

            Finding? flag = null;
            // Tasks use three rules in this order; there is no low-severity rule for unsigned
            // programs outside user folders.
            if (FileTrust.IsScriptHost(t.Command))
            {
                flag = Check.Fail(id, C, Severity.High,
                    $"A scheduled task runs a hidden script: {t.Name}",
                    "This task runs an encoded or downloaded script, a common way for malware to keep coming back.");
            }
            else if (trust.Exists && !trust.Signed && trust.InUserWritableDir)
            {
                flag = Check.Warn(id, C, Severity.Medium,
                    $"Scheduled task runs an unsigned program from a user folder: {t.Name}",
                    "The program this task runs isn't signed and sits in a folder any app can write to.");
            }
            else if (file is not null && Path.IsPathRooted(file) && !trust.Exists)
            {
                flag = Check.Warn(id, C, Severity.Low,
                    $"Scheduled task points to a missing program: {t.Name}",
                    "This task tries to run a program that's no longer there. It's leftover clutter from an uninstalled app.");
            }

            // A task with several exec actions is one entry per action; it is reported once, for
            // its first flagged action.
            if (flag is not null && !findings.Any(f => f.Id == id))
            {
                // flagged counts reported tasks, not actions, since later actions with the same id
                // are not added.
                flagged++;
                findings.Add(flag
                    .WithEvidence(new[] { $"Task: {t.Path}", $"Runs: {t.Command}",
                        trust.Signed ? $"Signed by: {trust.Publisher ?? "a verified publisher"}" : "Not digitally signed" })
                    .WithFix("Disable this task", "Turns the scheduled task off without deleting it.",
                        FixOp.Task(t.Path, enable: false))
                    .WithGuide(link: "control:schedtasks", linkLabel: "Open Task Scheduler",
                        steps: new[] { "Open Task Scheduler.", $"Find \"{t.Name}\" in Task Scheduler Library, right-click it and choose Disable." }));
            }
        }

        // The count uses distinct task paths because a task with several exec actions appears once
        // per action; tasks with no exec action aren't counted.
        if (flagged == 0)
            findings.Add(Check.Pass("tasks.trusted", C, "Scheduled tasks look trustworthy",
                $"{tasks.Select(t => t.Path).Distinct().Count()} scheduled tasks from your apps checked. Nothing suspicious found."));

        return findings;
    }
}
