using System.Text.Json.Nodes;
using SollaLin.Scanning;
using SollaLin.Scanning.Scanners;

namespace SollaLin.Tests;

/// <summary>ProtectionScanner against the WMI stand-in's repository, edited per case.</summary>
public class ProtectionTests
{
    private static Dictionary<string, Finding> Scan(Action<JsonObject> edit)
    {
        var repo = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "repository.json")))!.AsObject();
        edit(repo);
        var file = Path.Combine(TestEnvironment.Root, "wmi-repository.json");
        File.WriteAllText(file, repo.ToJsonString());
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", file);
        return new ProtectionScanner().Run(new ScanContext()).ToDictionary(f => f.Id);
    }

    private static JsonObject Defender(JsonObject repo) => repo[@"root\Microsoft\Windows\Defender"]!["MSFT_MpComputerStatus"]![0]!.AsObject();

    private static (CheckStatus, Severity) Of(Finding f) => (f.Status, f.Severity);

    [Fact]
    public void Defender_settings_are_judged_from_its_status()
    {
        var healthy = Scan(_ => { });
        Assert.Equal(CheckStatus.Pass, healthy["av.present"].Status);
        Assert.All(new[] { "defender.realtime", "defender.signatures", "defender.tamper", "defender.pua", "defender.scan" },
            id => Assert.Equal(CheckStatus.Pass, healthy[id].Status));

        var weak = Scan(r =>
        {
            var d = Defender(r);
            d["RealTimeProtectionEnabled"] = false;
            d["AntivirusSignatureAge"] = new JsonObject { ["uint32"] = 10 };
            d["QuickScanAge"] = new JsonObject { ["uint32"] = 4294967295u };
            r[@"root\Microsoft\Windows\Defender"]!["MSFT_MpPreference"]![0]!["PUAProtection"] = new JsonObject { ["uint8"] = 0 };
        });
        Assert.Equal((CheckStatus.Fail, Severity.Critical), Of(weak["defender.realtime"]));
        Assert.Equal((CheckStatus.Fail, Severity.High), Of(weak["defender.signatures"]));
        Assert.Equal("defenderAction", weak["defender.signatures"].FixOps.Single().Type);
        Assert.Equal((CheckStatus.Warn, Severity.Low), Of(weak["defender.pua"]));
        // A Defender that never ran a quick scan reports the largest age; that is neither "over a
        // month" nor a recent scan.
        Assert.False(weak.ContainsKey("defender.scan"));
    }

    [Fact]
    public void Antivirus_presence_covers_none_passive_third_party_and_no_wmi()
    {
        var none = Scan(r =>
        {
            r[@"root\SecurityCenter2"]!["AntiVirusProduct"] = new JsonArray();
            Defender(r)["AntivirusEnabled"] = false;
        });
        Assert.Equal((CheckStatus.Fail, Severity.Critical), Of(none["av.present"]));
        Assert.Single(none);

        // Defender in passive mode steps aside for an enabled third-party product with old definitions.
        var thirdParty = Scan(r =>
        {
            r[@"root\SecurityCenter2"]!["AntiVirusProduct"]!.AsArray().Add(new JsonObject
            {
                ["displayName"] = "Example AV", ["productState"] = new JsonObject { ["uint32"] = 0x061110 },
            });
            Defender(r)["AMRunningMode"] = "Passive Mode";
        });
        Assert.Equal("Example AV is protecting this PC.", thirdParty["av.present"].Summary);
        Assert.Equal((CheckStatus.Fail, Severity.High), Of(thirdParty["av.definitions"]));
        Assert.DoesNotContain("defender.realtime", thirdParty.Keys);

        var noWmi = Scan(r => r.Remove(@"root\SecurityCenter2"));
        Assert.Equal(CheckStatus.Error, noWmi["av.present"].Status);
    }
}
