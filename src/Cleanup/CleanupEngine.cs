/*
 * Measures and deletes files older than an hour in a fixed set of temp, crash-report, thumbnail,
 * shader, recent-list and browser-cache folders, plus the Recycle Bin through shell32. Analyze and
 * Clean both walk a fresh Targets sequence and both go through Files, which applies the age cutoff
 * and skips reparse points. A file Analyze counts is therefore one Clean will try to delete,
 * unless it changed in between. A target whose blocking process is running is flagged by Analyze
 * and skipped by Clean. After deleting, Clean prunes old, empty subdirectories of each target
 * folder.
 */
using System.IO;
using System.Runtime.InteropServices;
using SollaLin.Core;
using SollaLin.Scanning.Scanners;

namespace SollaLin.Cleanup;

public static class CleanupEngine
{
    /// <summary>
    /// With a null root path the shell reports the combined size and item count of the bins on
    /// every drive; a return of 0 means success.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref ShQueryRbInfo info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? pszRootPath, uint dwFlags);

    /// <summary>
    /// Resolved once when the type initializes; every fixed target path below is built from this or
    /// Roaming.
    /// </summary>
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    // Clearly-old files only — both so nothing in use right now gets caught,
    // and so the browser's "current" files are never proposed.
    private static readonly TimeSpan MinAge = TimeSpan.FromHours(1);

    /// <summary>
    /// Folders is a function rather than a list, so paths such as browser profile directories are
    /// discovered each time the target is enumerated. A null Pattern becomes "*" in Files.
    /// BlockingProcesses holds names as GetProcessesByName expects them, without ".exe".
    /// </summary>
    private sealed record Target(
        string Id,
        string Title,
        string Description,
        bool Privacy,
        bool DefaultSelected,
        Func<IEnumerable<string>> Folders,
        string? Pattern = null,
        string[]? BlockingProcesses = null);

    /// Cleanup targets: TEMP, WER's queues, the thumbnailer, the GPU shader caches,
    /// Explorer's recent-files lists and the browsers' caches.
    private static IEnumerable<Target> Targets()
    {
        // Only the Temp root is listed; because this id is not "recent" or "thumbs", Files
        // recurses into all of its subfolders.
        yield return new("temp", "Temporary files", "Files apps left behind in your Temp folder.",
            false, true, () => new[] { Path.GetTempPath() });

        yield return new("wer", "Crash reports", "Old Windows Error Reporting files.",
            false, true, () => new[]
            {
                Path.Combine(Local, @"Microsoft\Windows\WER\ReportArchive"),
                Path.Combine(Local, @"Microsoft\Windows\WER\ReportQueue"),
                Path.Combine(Local, "CrashDumps"),
            });

        // The pattern limits deletion to the thumbnail databases, so the other files in the
        // Explorer folder are left alone.
        yield return new("thumbs", "Thumbnail cache", "Picture previews Windows rebuilds as needed. Can reveal images you've viewed, even after they're deleted.",
            true, true, () => new[] { Path.Combine(Local, @"Microsoft\Windows\Explorer") },
            Pattern: "thumbcache_*.db");

        yield return new("shader", "Graphics shader cache", "Cached graphics data that games and apps rebuild automatically.",
            false, true, () => new[]
            {
                Path.Combine(Local, "D3DSCache"),
                Path.Combine(Local, @"NVIDIA\DXCache"),
                Path.Combine(Local, @"AMD\DxCache"),
            });

        // Not selected by default. This target is enumerated without recursion, so the two
        // destination subfolders are listed as folders of their own to be reached at all.
        yield return new("recent", "Recent files list", "The list of documents you've opened recently, as shown in File Explorer and jump lists.",
            true, false, () => new[]
            {
                Path.Combine(Roaming, @"Microsoft\Windows\Recent"),
                Path.Combine(Roaming, @"Microsoft\Windows\Recent\AutomaticDestinations"),
                Path.Combine(Roaming, @"Microsoft\Windows\Recent\CustomDestinations"),
            });

        // Each Chromium browser gets its own target with id "browser.<key>", so the caller can
        // select browsers individually.
        foreach (var b in BrowserScanner.ChromiumBrowsers())
        {
            // For example, an ExePath of "C:\App\browser.exe" gives the process name "browser";
            // without an ExePath, the key is used as the name.
            var process = b.ExePath is null ? b.Key : Path.GetFileNameWithoutExtension(b.ExePath);
            yield return new Target(
                $"browser.{b.Key}",
                $"{b.Name} cache",
                $"Website files {b.Name} saved to load pages faster. You stay signed in to websites.",
                Privacy: true,
                DefaultSelected: true,
                Folders: () =>
                {
                    // Only the "Default" and "Profile N" directories contribute folders, each
                    // giving three cache folders. Any that don't exist are dropped later by Files.
                    if (!Directory.Exists(b.UserDataDir))
                        return Array.Empty<string>();
                    return Directory.EnumerateDirectories(b.UserDataDir)
                        .Where(d => Path.GetFileName(d) == "Default"
                                    || Path.GetFileName(d).StartsWith("Profile ", StringComparison.Ordinal))
                        .SelectMany(p => new[]
                        {
                            Path.Combine(p, "Cache"),
                            Path.Combine(p, "Code Cache"),
                            Path.Combine(p, "GPUCache"),
                        });
                },
                BlockingProcesses: new[] { process });
        }

        var ffProfiles = Path.Combine(Local, @"Mozilla\Firefox\Profiles");
        // Unlike the Chromium targets, this one is offered only if the Profiles folder exists when
        // Targets runs.
        if (Directory.Exists(ffProfiles))
        {
            yield return new Target(
                "browser.firefox", "Firefox cache",
                "Website files Firefox saved to load pages faster. You stay signed in to websites.",
                Privacy: true,
                DefaultSelected: true,
                Folders: () => Directory.EnumerateDirectories(ffProfiles).Select(p => Path.Combine(p, "cache2")),
                BlockingProcesses: new[] { "firefox" });
        }
    }

    /// <summary>
    /// Returns one category per target in Targets order, with the Recycle Bin appended last. A
    /// blocked category is still measured, so its size can be shown alongside the message.
    /// </summary>
    public static List<CleanupCategory> Analyze()
    {
        var result = new List<CleanupCategory>();

        foreach (var t in Targets())
        {
            var cat = new CleanupCategory
            {
                Id = t.Id,
                Title = t.Title,
                Description = t.Description,
                Privacy = t.Privacy,
                DefaultSelected = t.DefaultSelected,
            };

            // The property pattern binds procs only when BlockingProcesses is non-null.
            if (t.BlockingProcesses is { } procs && procs.Any(IsRunning))
            {
                cat.Blocked = "Close the browser first";
            }

            foreach (var file in Files(t))
            {
                try
                {
                    cat.Bytes += file.Length;
                    cat.Files++;
                }
                catch
                {
                    /* vanished between enumerate and measure */
                }
            }

            result.Add(cat);
        }

        // A failed query yields zero bytes and zero items rather than an error.
        var rb = RecycleBinSize();
        result.Add(new CleanupCategory
        {
            Id = "recyclebin",
            Title = "Recycle Bin",
            Description = "Files you've already deleted. Emptying it removes them for good.",
            Bytes = rb.Bytes,
            Files = (int)rb.Items,
            DefaultSelected = false,
        });

        return result;
    }

    /// <summary>
    /// Ids that match no target are ignored, except "recyclebin". The HashSet collapses duplicate
    /// ids.
    /// </summary>
    public static CleanupResult Clean(IEnumerable<string> ids)
    {
        var wanted = new HashSet<string>(ids);
        var result = new CleanupResult();

        foreach (var t in Targets().Where(t => wanted.Contains(t.Id)))
        {
            if (t.BlockingProcesses is { } procs && procs.Any(IsRunning))
            {
                /* user asked to close the browser; if it is still running it is
                   still using these files, and deleting a locked one would just fail */
                result.Messages.Add($"{t.Title}: skipped because the browser is open.");
                continue;
            }

            foreach (var file in Files(t))
            {
                try
                {
                    // The length is read before deleting, because it is only counted once the
                    // delete succeeds.
                    var len = file.Length;
                    // Clearing attributes such as read-only first keeps FileInfo.Delete from
                    // refusing the file.
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                    result.FreedBytes += len;
                    result.DeletedFiles++;
                }
                catch
                {
                    result.SkippedFiles++; /* locked by its app — correct to leave it */
                }
            }

            // This runs after the files are gone, so subdirectories this pass emptied are found
            // empty. The target folder itself is never removed, only its subdirectories.
            foreach (var folder in t.Folders())
            {
                RemoveEmptyDirs(folder);
            }
        }

        if (wanted.Contains("recyclebin"))
        {
            // The size is taken before emptying, since afterwards the bin reports nothing.
            var rb = RecycleBinSize();
            const uint SHERB_NOCONFIRMATION = 0x1, SHERB_NOPROGRESSUI = 0x2, SHERB_NOSOUND = 0x4;
            var hr = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
            // When the bin was already empty, the result counts as success whatever hr is, and it
            // adds zero.
            if (hr == 0 || rb.Items == 0)
            {
                result.FreedBytes += rb.Bytes;
                result.DeletedFiles += (int)rb.Items;
            }
            else
            {
                result.Messages.Add("The Recycle Bin couldn't be emptied.");
            }
        }

        Log.Info($"Cleanup freed {result.FreedBytes} bytes ({result.DeletedFiles} files, {result.SkippedFiles} skipped)");
        return result;
    }

    /// <summary>
    /// Any failure in the lookup reports "not running", which lets the target proceed.
    /// </summary>
    private static bool IsRunning(string processName)
    {
        try
        {
            return System.Diagnostics.Process.GetProcessesByName(processName).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static IEnumerable<FileInfo> Files(Target t)
    {
        // For example, at 14:00 UTC the cutoff is 13:00, so a file last written at 13:30 is
        // skipped.
        var cutoff = DateTime.UtcNow - MinAge;
        foreach (var folder in t.Folders())
        {
            if (!Directory.Exists(folder)) continue;
            var dir = new DirectoryInfo(folder);
            // Checking the root matters because the enumeration options only skip reparse points
            // found below it.
            if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue; /* junction/link — never follow */

            // The "recent" and "thumbs" folders are read flat; every other target recurses.
            foreach (var file in Enumerate(dir, t.Pattern ?? "*",
                         recurse: t.Id is not ("recent" or "thumbs"))) // those two are flat
            {
                FileInfo? info = null;
                try
                {
                    // Reading Attributes or LastWriteTimeUtc can throw if the file was just
                    // removed, so both checks sit inside the try.
                    if (file.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                    if (file.LastWriteTimeUtc > cutoff) continue;
                    info = file;
                }
                catch { /* vanished between enumerate and measure */ }

                // The yield sits outside the try, because C# does not allow yield return inside a
                // try block that has a catch.
                if (info is not null)
                    yield return info;
            }
        }
    }

    /// <summary>
    /// The files are materialized with ToList inside the try, so an error during iteration is
    /// caught. Any failure returns an empty list, and files already found are dropped. System files
    /// are never returned.
    /// </summary>
    private static IEnumerable<FileInfo> Enumerate(DirectoryInfo dir, string pattern, bool recurse)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recurse,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false,
        };
        try { return dir.EnumerateFiles(pattern, options).ToList(); }
        catch { return new List<FileInfo>(); }
    }

    /// <summary>
    /// Deletes empty subdirectories older than MinAge, but never the folder passed in.
    /// </summary>
    private static void RemoveEmptyDirs(string folder)
    {
        if (!Directory.Exists(folder)) return;
        try
        {
            var subdirs = Directory.EnumerateDirectories(folder, "*",
                              new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                          .OrderByDescending(d => d.Length);
            foreach (var d in subdirs)
            {
                try
                {
                    // Directory.Delete without recursion fails on a non-empty directory; that
                    // failure, like any other, is swallowed per directory.
                    if (!Directory.EnumerateFileSystemEntries(d).Any()
                        && Directory.GetLastWriteTimeUtc(d) < DateTime.UtcNow - MinAge)
                        Directory.Delete(d);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// The 64-bit shell's SHQUERYRBINFO has natural alignment: 4 bytes of padding follow the 4-byte
    /// size, so the two 64-bit counts start at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ShQueryRbInfo
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// Returns (0, 0) whenever the shell returns a nonzero result.
    /// </summary>
    private static (long Bytes, long Items) RecycleBinSize()
    {
        // The shell checks cbSize against the structure it expects: 4 + 4 (padding) + 8 + 8 = 24
        // bytes.
        var info = new ShQueryRbInfo { cbSize = Marshal.SizeOf<ShQueryRbInfo>() };
        return SHQueryRecycleBin(null, ref info) == 0
            ? (info.i64Size, info.i64NumItems)
            : (0, 0);
    }
}
