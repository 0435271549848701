using SollaLin.Updates;

namespace SollaLin.Tests;

public class WingetTests
{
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

        Assert.Equal(["Google.Chrome", "Vendor.VeryLongAppId"], items.Select(i => i.Id));
        Assert.Equal(("Google Chrome", "130.0.1", "131.0.2", "winget"), (items[0].Name, items[0].Version, items[0].Available, items[0].Source));
        Assert.Equal("A Very Long App Nam", items[1].Name);
        Assert.Empty(Winget.Parse("No installed package found matching input criteria."));
    }
}
