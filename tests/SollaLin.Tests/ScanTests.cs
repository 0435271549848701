using Microsoft.Win32;
using SollaLin.Core;
using SollaLin.Scanning;

namespace SollaLin.Tests;

public class ScanTests
{
    private const string AdKey = @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo";

    private static void SetAdvertisingId(int enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(AdKey);
        key.SetValue("Enabled", enabled, RegistryValueKind.DWord);
    }

    [Fact]
    public async Task Scan_follows_the_registry_and_is_saved_with_a_history_point()
    {
        SetAdvertisingId(0);
        using (var uac = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
            uac.SetValue("EnableLUA", 0, RegistryValueKind.DWord);
        var result = await ScanEngine.RunAsync("manual");

        var adId = result.Findings.Single(f => f.Id == "privacy.ad_id");
        Assert.Equal(CheckStatus.Pass, adId.Status);
        var uacOff = result.Findings.Single(f => f.Id == "uac.enabled");
        Assert.Equal((CheckStatus.Fail, Severity.Critical, FixMode.Auto, true), (uacOff.Status, uacOff.Severity, uacOff.FixMode, uacOff.RequiresAdmin));
        Assert.DoesNotContain(result.Findings, f => f.Id == "uac.prompt");
        Assert.Equal(Scoring.Score(result.Findings), result.Score);
        Assert.Equal(result.Score, ScanEngine.LastResult()!.Score);
        var point = ScanEngine.History().Last();
        Assert.Equal((result.Score, "manual"), (point.Score, point.Trigger));
        Assert.Equal(result.Counts()["low"], point.Counts["low"]);

        SetAdvertisingId(1);
        var again = await ScanEngine.RunAsync("scheduled");
        var warned = again.Findings.Single(f => f.Id == "privacy.ad_id");
        Assert.Equal((CheckStatus.Warn, Severity.Low, FixMode.Auto), (warned.Status, warned.Severity, warned.FixMode));
        Assert.Equal(2, ScanEngine.History().Count - ScanEngine.History().Count(h => h.At < result.FinishedAt));
    }

    [Fact]
    public async Task Ignored_finding_leaves_the_score()
    {
        SetAdvertisingId(1);
        Settings.Current.Ignored.Clear();
        var before = await ScanEngine.RunAsync("manual");
        Settings.Current.Ignored.Add("PRIVACY.AD_ID");
        try
        {
            var after = ScanEngine.LastResult()!;
            var adId = after.Findings.Single(f => f.Id == "privacy.ad_id");
            Assert.True(adId.Ignored);
            Assert.Equal(0, Scoring.Points(adId));
            Assert.Equal(before.Counts()["low"] - 1, after.Counts()["low"]);
        }
        finally { Settings.Current.Ignored.Clear(); }
    }

    private static Finding Problem(string category, Severity severity, string id) =>
        Check.Warn(id, category, severity, id, "");

    [Fact]
    public void Score_caps_lows_per_category_and_falls_exponentially()
    {
        // Five Lows in one category cost the cap of four points; the same five spread over two cost five.
        var oneCategory = Enumerable.Range(0, 5).Select(i => Problem("privacy", Severity.Low, "l" + i)).ToList();
        Assert.Equal((int)Math.Round(100 * Math.Exp(-4 / 70.0)), Scoring.Score(oneCategory));
        var twoCategories = oneCategory.Select((f, i) => Problem(i < 3 ? "privacy" : "apps", Severity.Low, f.Id)).ToList();
        Assert.Equal((int)Math.Round(100 * Math.Exp(-5 / 70.0)), Scoring.Score(twoCategories));

        // One Critical and one Medium: penalty 24, about 71; passes and Info findings cost nothing.
        var mixed = new List<Finding>
        {
            Problem("system", Severity.Critical, "c"), Problem("network", Severity.Medium, "m"),
            Check.Pass("p", "system", "p", ""), Check.Info("i", "system", "i", ""),
        };
        Assert.Equal(71, Scoring.Score(mixed));
        Assert.Equal(100, Scoring.CategoryScores(mixed.Skip(2))["system"]);
    }
}
