using SollaLin.Core;
using SollaLin.Scanning;
using SollaLin.Scanning.Scanners;
using SollaLin.Updates;

namespace SollaLin.Tests;

public class UpdatesTests
{
    private static string StateFile => Path.Combine(TestEnvironment.Root, "winget-packages.tsv");

    /// <summary>Puts the winget stand-in where Winget.ExePath looks and gives it a fresh copy of its packages.</summary>
    private static void InstallWinget()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps");
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "winget.exe"), Path.Combine(dir, "winget.exe"), overwrite: true);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "packages.tsv"), StateFile, overwrite: true);
        Environment.SetEnvironmentVariable("WINGET_PACKAGES", StateFile);
    }

    [Fact]
    public async Task Pending_updates_are_listed_cached_scanned_and_upgraded()
    {
        InstallWinget();
        var list = (await Winget.ListAsync(TimeSpan.Zero))!;
        Assert.True(list.Available);
        Assert.Equal(["Google.Chrome", "Mozilla.Firefox", "7zip.7zip"], list.Updates.Where(u => u.HighRisk).Select(u => u.Id));
        Assert.Equal(5, list.Updates.Count);

        // Within its age the cached answer stands, even though winget's state changed meanwhile.
        File.WriteAllText(StateFile, "");
        Assert.Equal(5, (await Winget.ListAsync(TimeSpan.FromHours(6)))!.Updates.Count);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "packages.tsv"), StateFile, overwrite: true);

        var findings = new SoftwareScanner().Run(new ScanContext { Quick = true }).ToList();
        var risky = findings.Single(f => f.Id == "updates.high_risk");
        Assert.Equal((CheckStatus.Fail, Severity.High, 3), (risky.Status, risky.Severity, risky.Evidence.Count));
        Assert.Equal(CheckStatus.Warn, findings.Single(f => f.Id == "updates.apps").Status);

        Assert.Null(await Winget.UpgradeAsync("Google.Chrome"));
        Assert.Contains("Google.Chrome\t131.0.6778.86\t131.0.6778.86", File.ReadAllText(StateFile));
        Assert.DoesNotContain((await Winget.ListAsync(TimeSpan.FromHours(6)))!.Updates, u => u.Id == "Google.Chrome");
    }

    [Fact]
    public async Task An_id_that_winget_cut_off_still_upgrades_its_package()
    {
        InstallWinget();
        File.AppendAllText(StateFile, "Contoso Data Protection Suite Enterprise Edition (x64)\tContoso.DataProtectionSuite.EnterpriseEdition.x64\t3.1.0\t3.2.0\twinget\n");
        var cut = (await Winget.ListAsync(TimeSpan.Zero))!.Updates.Single(u => u.Id.StartsWith("Contoso."));
        Assert.EndsWith("…", cut.Id);

        Assert.Null(await Winget.UpgradeAsync(cut.Id));
        Assert.Contains("Contoso.DataProtectionSuite.EnterpriseEdition.x64\t3.2.0\t3.2.0", File.ReadAllText(StateFile));
    }

    [Fact]
    public async Task Upgrade_reports_why_it_failed()
    {
        InstallWinget();
        Assert.Equal("No installed package found matching input criteria.", await Winget.UpgradeAsync("Vendor.Missing"));
        Assert.Equal("No newer package versions are available from the configured sources.", await Winget.UpgradeAsync("Rizonesoft.Notepad3"));
        Assert.Equal("Invalid package id.", await Winget.UpgradeAsync("Google.Chrome --force"));
    }

    [Fact]
    public void Parse_reads_winget_upgrade_table()
    {
        // winget draws a spinner with backspaces before the table, and ends lines with CRLF.
        var output =
            "-\b\\\b|\b/\b \b" +
            "Name                 Id                    Version      Available    Source\r\n" +
            "-----------------------------------------------------------------------------\r\n" +
            "Google Chrome        Google.Chrome         130.0.1      131.0.2      winget\r\n" +
            "Some Tool            Vendor.Tool           Unknown      2.0          winget\r\n" +
            "A Very Long App Nam… Vendor.VeryLongAppId… 1.2          1.3          winget\r\n" +
            "3 upgrades available.\r\n";

        var items = Winget.Parse(output);

        Assert.Equal(["Google.Chrome", "Vendor.VeryLongAppId…"], items.Select(i => i.Id));
        Assert.Equal(("Google Chrome", "130.0.1", "131.0.2", "winget"), (items[0].Name, items[0].Version, items[0].Available, items[0].Source));
        Assert.Equal("A Very Long App Nam", items[1].Name);
        Assert.Empty(Winget.Parse("No installed package found matching input criteria."));
    }
}
