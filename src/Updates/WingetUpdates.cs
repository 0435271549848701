using SollaLin.Core;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace SollaLin.Updates;

/// <summary>One pending app update reported by winget.</summary>
public sealed class AppUpdate
{
    public required string Name { get; init; }
    public required string Id { get; init; }
    public required string Version { get; init; }
    public required string Available { get; init; }
    public string Source { get; init; } = "winget";
    /// <summary>Common, high-value targets — browsers, Zoom, Acrobat, Java and the like.</summary>
    public bool HighRisk { get; set; }
}

/// <summary>The result of one winget query, cached on disk.</summary>
public sealed class WingetCache
{
    public DateTime CheckedAt { get; set; }
    public List<AppUpdate> Updates { get; set; } = new();
    public bool Available { get; set; } = true;
}

/// <summary>
/// Updates apps through winget — Windows' own package manager.
/// </summary>
public static class Winget
{
    /// <summary>One lock, not "is one already running": querying winget is slow, and
    /// a second caller arriving mid-query would just start a parallel one. Every awaiter shares
    /// the single answer.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static readonly string[] HighRiskKeywords =
    [
        "chrome", "firefox", "edge", "brave", "opera", "vivaldi", "zoom", "slack", "discord", "teams",
        "skype", "webex", "acrobat", "reader", "foxit", "java", "jre", "jdk", "openjdk", "vlc",
        "7zip", "7-zip", "winrar", "notepad++", "putty", "winscp", "filezilla", "teamviewer", "anydesk", "rustdesk",
        "telegram", "whatsapp", "signal", "thunderbird", "libreoffice", "openoffice", "keepass", "python", "nodejs", "node.js",
        "git", "virtualbox", "vmware", "gimp", "obs",
    ];

    private static string CachePath => AppInfo.DataFile("winget-cache.json");

    public static string? ExePath()
    {
        var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             @"Microsoft\WindowsApps\winget.exe");
        return File.Exists(p) ? p : null;
    }

    /// <summary>The last successful query, whatever its age — null only when this machine has
    /// never had one.</summary>
    public static WingetCache? Cached() => Json.ReadFile<WingetCache>(CachePath);

    /// <summary>Pending app upgrades — cached because the query is slow.</summary>
    public static async Task<WingetCache?> ListAsync(TimeSpan maxAge, CancellationToken ct = default)
    {
        var hit = Json.ReadFile<WingetCache>(CachePath);
        // Fast path without the lock for a fresh cache.
        if (hit is not null && DateTime.UtcNow - hit.CheckedAt < maxAge) return hit;

        await Gate.WaitAsync(ct);
        try
        {
            // A concurrent caller may have just filled the cache while we waited — reuse it
            // rather than launching a second query.
            hit = Json.ReadFile<WingetCache>(CachePath);
            if (hit is not null && DateTime.UtcNow - hit.CheckedAt < maxAge) return hit;

            var exe = ExePath();
            // No winget: an "unavailable" result is returned but not cached, so each call checks
            // again.
            if (exe is null) return new WingetCache { CheckedAt = DateTime.UtcNow, Available = false };

            // 3 minutes: the first `winget upgrade` on a machine also does a one-time
            // source agreement fetch, which on a busy or low-powered PC can be slow.
            var r = await Proc.RunAsync(exe,
                        ["upgrade", "--accept-source-agreements", "--disable-interactivity"],
                        TimeSpan.FromMinutes(3), Encoding.UTF8, ct);
            if (r.TimedOut)
            {
                Log.Warn("winget upgrade timed out");
                // Keep whatever was cached before — a timeout is not "0 updates".
                return hit ?? new WingetCache { CheckedAt = DateTime.UtcNow, Available = false };
            }

            var result = new WingetCache { CheckedAt = DateTime.UtcNow, Updates = Parse(r.Output) };
            foreach (var u in result.Updates)
            {
                var hay = (u.Id + " " + u.Name).ToLowerInvariant();
                // Plain substring match on lowercased id and name, so short keywords such as "git"
                // also match longer names.
                u.HighRisk = HighRiskKeywords.Any(k => hay.Contains(k));
            }
            Json.WriteFile(CachePath, result);
            return result;
        }
        finally { Gate.Release(); }
    }

    /// <summary>Applies one update.</summary>
    public static async Task<string?> UpgradeAsync(string id, CancellationToken ct = default)
    {
        var exe = ExePath();
        if (exe is null) return "Windows Package Manager (winget) isn't installed. Get \"App Installer\" from the Microsoft Store.";
        // Rejects whitespace and quotes, and ids over 200 characters, before the id reaches the
        // command line.
        if (id.Length > 200 || id.Any(c => char.IsWhiteSpace(c) || c == '"')) return "Invalid package id.";

        // An id that winget cut off ("…") can't match exactly; the part it showed is matched
        // instead, and winget refuses it when more than one package fits.
        string[] args = ["upgrade", "--id", id.TrimEnd('…'), "--silent",
                         "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity"];
        var r = await Proc.RunAsync(exe, id.EndsWith("…") ? args : [.. args, "--exact"],
                    TimeSpan.FromMinutes(15), Encoding.UTF8, ct);

        // The app upgraded itself — if the user scans again before the cache
        // runs out, the app they just upgraded would STILL be listed, even though it
        // isn't outdated any more.
        try { File.Delete(CachePath); } catch { }

        if (r.TimedOut) return "The update took too long and was stopped.";
        if (r.ExitCode == 0) return null;

        // The last non-blank, non-spinner line usually says why.
        var why = r.Output.Split('\n').Select(l => l.Trim())
                  .LastOrDefault(l => l.Length > 0 && !l.All(c => " -/\\|█▒".Contains(c)));
        Log.Warn($"winget upgrade {id} exited {r.ExitCode}: {why}");
        // Null from the previous step means all output was blank or spinner, so the exit code is
        // shown.
        return why ?? $"winget reported error {r.ExitCode}.";
    }

    /// <summary>winget's table output is column-aligned with the header separated by dashes.
    /// Column start offsets are read from that separator line, then each row is sliced with
    /// them — robust to Name/Id/Version widths varying per package.</summary>
    public static List<AppUpdate> Parse(string output)
    {
        // winget animates a spinner while working, and redraws its progress bar with carriage
        // returns — so the captured text is riddled with \r-joined fragments. Normalise before
        // splitting, or the header search sees one giant line and finds nothing.
        var lines = output.Replace("\r", "").Split('\n')
                          .Select(l => l.Contains('\b') ? l[(l.LastIndexOf('\b') + 1)..] : l).ToList();
        // The separator must be over 20 dashes; sep < 1 also covers a separator with no header
        // line above it.
        var sep = lines.FindIndex(l => l.Trim().Length > 20 && l.Trim().All(c => c == '-'));
        if (sep < 1) return [];

        var header = lines[sep - 1];
        var starts = new List<int>();
        for (var i = 0; i < header.Length; i++)
            if (header[i] != ' ' && (i == 0 || header[i - 1] == ' ')) starts.Add(i);
        // Name, Id, Version and Available are required; Source is optional.
        if (starts.Count < 4) return [];

        var items = new List<AppUpdate>();
        for (var r = sep + 1; r < lines.Count; r++)
        {
            var line = lines[r];
            // Rows shorter than the Available column end the table, such as winget's trailing
            // count line.
            if (string.IsNullOrWhiteSpace(line) || line.Length < starts[3]) break;   // blank / summary line

            string Col(int c)
            {
                var start = starts[c];
                var end = c + 1 < starts.Count ? starts[c + 1] : line.Length;
                // The last column runs to the end of the line; cells past the line end come back
                // empty.
                return start >= line.Length ? "" : line[start..Math.Min(end, line.Length)].Trim();
            }

            var name = Col(0); var id = Col(1); var ver = Col(2); var avail = Col(3);
            var source = starts.Count > 4 ? Col(4) : "winget";

            // A sane package id has no spaces; "Name" cells are space-separated. winget
            // marks rows it can't suggest with "Unknown" — those aren't upgradeable.
            if (id.Length == 0 || avail.Length == 0 || id.Contains(' ')) continue;
            if (ver.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) continue;

            // Strips the ellipsis winget adds when it truncates a long name; a cut-off id keeps it,
            // so UpgradeAsync knows it isn't whole.
            items.Add(new AppUpdate { Name = name.TrimEnd('…'), Id = id, Version = ver, Available = avail, Source = source });
        }
        return items;
    }
}
