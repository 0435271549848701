// Stand-in for Windows Package Manager (winget.exe) on non-Windows machines. It keeps its installed
// packages in the tab-separated state file that WINGET_PACKAGES names (Name, Id, Version, Available,
// Source) and answers the two calls SollaLin makes: `upgrade`, winget's table of packages whose
// available version is newer (cut to 120 columns, as winget cuts a table wider than its console),
// and `upgrade --id ID [--exact] ...`, which moves one to that version.
using System.Text;

namespace SollaLin.Stubs;

internal static class Program
{
    // winget's own codes for "no package matched", "no newer version" and "more than one matched", as an exit
    // status keeps them.
    private const int NoPackageFound = unchecked((int)0x8A150014), NoApplicableUpgrade = unchecked((int)0x8A15002B),
        MultiplePackagesFound = unchecked((int)0x8A150016);
    private const int TableWidth = 120;

    private sealed record Package(string Name, string Id, string Version, string Available, string Source);

    private static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        var state = Environment.GetEnvironmentVariable("WINGET_PACKAGES");
        if (string.IsNullOrEmpty(state) || !File.Exists(state))
        {
            Console.WriteLine("Failed when opening source(s); try the 'source reset' command if the problem persists.");
            return unchecked((int)0x8A15000F);
        }
        var lines = File.ReadAllLines(state).ToList();
        var packages = lines.Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split('\t'))
            .Where(p => p.Length >= 5).Select(p => new Package(p[0], p[1], p[2], p[3], p[4])).ToList();

        if (args.FirstOrDefault() != "upgrade")
        {
            Console.WriteLine("This stand-in answers only 'upgrade'.");
            return 1;
        }
        var idAt = Array.IndexOf(args, "--id");
        return idAt >= 0 && idAt + 1 < args.Length
            ? Upgrade(state!, lines, packages, args[idAt + 1], args.Contains("--exact"))
            : List(packages);
    }

    private static int List(List<Package> packages)
    {
        var rows = packages.Where(p => Newer(p.Available, p.Version)).ToList();
        if (rows.Count == 0)
        {
            Console.WriteLine("No installed package found matching input criteria.");
            return 0;
        }
        var header = new[] { "Name", "Id", "Version", "Available", "Source" };
        var cells = rows.Select(p => new[] { p.Name, p.Id, p.Version, p.Available, p.Source }).ToList();
        var widths = header.Select((h, i) => cells.Select(c => c[i].Length).Append(h.Length).Max() + 1).ToArray();
        // Too wide a table loses a character at a time from the wider of Name and Id; a cut cell ends in "…".
        while (widths.Sum() > TableWidth) widths[widths[0] >= widths[1] ? 0 : 1]--;
        cells.ForEach(c => { for (var i = 0; i < 2; i++) if (c[i].Length >= widths[i]) c[i] = c[i][..(widths[i] - 2)] + "…"; });
        string Row(string[] c) => string.Concat(c.Select((v, i) => i == c.Length - 1 ? v : v.PadRight(widths[i]))).TrimEnd();
        Console.WriteLine(Row(header));
        Console.WriteLine(new string('-', widths.Sum()));
        cells.ForEach(c => Console.WriteLine(Row(c)));
        Console.WriteLine($"{rows.Count} upgrade{(rows.Count == 1 ? "" : "s")} available.");
        return 0;
    }

    private static int Upgrade(string state, List<string> lines, List<Package> packages, string id, bool exact)
    {
        // Without --exact the id matches any package id that contains it, case aside.
        var found = packages.Where(x => exact ? x.Id == id : x.Id.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        if (found.Count > 1)
        {
            Console.WriteLine("Multiple packages found matching input criteria. Please refine the input.");
            return MultiplePackagesFound;
        }
        var p = found.FirstOrDefault();
        if (p is null)
        {
            Console.WriteLine("No installed package found matching input criteria.");
            return NoPackageFound;
        }
        if (!Newer(p.Available, p.Version))
        {
            Console.WriteLine("No available upgrade found.");
            Console.WriteLine("No newer package versions are available from the configured sources.");
            return NoApplicableUpgrade;
        }
        Console.WriteLine($"Found {p.Name} [{p.Id}] Version {p.Available}");
        var at = lines.FindIndex(l => l.Split('\t') is { Length: >= 5 } c && c[1] == p.Id);
        lines[at] = string.Join("\t", p.Name, p.Id, p.Available, p.Available, p.Source);
        File.WriteAllLines(state, lines);
        Console.WriteLine("Successfully installed");
        return 0;
    }

    /// <summary>Compares dotted versions part by part as numbers, as winget orders them.</summary>
    private static bool Newer(string available, string installed)
    {
        var a = available.Split('.');
        var b = installed.Split('.');
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            long.TryParse(i < a.Length ? a[i] : "0", out var x);
            long.TryParse(i < b.Length ? b[i] : "0", out var y);
            if (x != y) return x > y;
        }
        return false;
    }
}
