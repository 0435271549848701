using System.Text;
using Microsoft.Win32;
using SollaLin.Core;
using SollaLin.Fixes;
using SollaLin.Scanning;
using SollaLin.Scanning.Scanners;

namespace SollaLin.Tests;

public class FixTests
{
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    private static object? Value(string key, string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(key);
        return k?.GetValue(name);
    }

    [Fact]
    public async Task Registry_fix_is_applied_journalled_and_undone()
    {
        using (var k = Registry.CurrentUser.CreateSubKey(Advanced)) k.DeleteValue("Start_TrackProgs", false);
        var finding = new PrivacyScanner().Run(new ScanContext()).Single(f => f.Id == "privacy.app_tracking");
        Assert.Equal(FixMode.Auto, finding.FixMode);

        var outcome = (await FixEngine.ApplyAsync([finding])).Single();
        Assert.True(outcome.Ok, outcome.Error);
        Assert.Equal(0, Value(Advanced, "Start_TrackProgs"));
        var entry = FixEngine.Journal().Single(e => e.Id == outcome.JournalId);
        Assert.True(entry.CanUndo);

        // The value wasn't there before the fix, so undoing it deletes it again.
        Assert.Null(await FixEngine.UndoAsync(entry.Id));
        Assert.Null(Value(Advanced, "Start_TrackProgs"));
        Assert.False(FixEngine.Journal().Single(e => e.Id == entry.Id).CanUndo);
        Assert.Equal("That change was already undone.", await FixEngine.UndoAsync(entry.Id));
    }

    [Fact]
    public void Validate_refuses_ops_the_scanners_never_create()
    {
        FixExecutor.Validate(FixOp.RegDword(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA", 1));
        FixExecutor.Validate(FixOp.Task(@"\Vendor\Updater", enable: false));

        var refused = new[]
        {
            FixOp.RegDword(@"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Evil", 1),
            FixOp.RegString(@"HKCU\Control Panel\Desktop", "Wallpaper", "x"),
            FixOp.RegString(@"HKCU\Control Panel\Desktop", "ScreenSaveActive", "1\r\n"),
            FixOp.Task(@"\Microsoft\Windows\Defrag\ScheduledDefrag", enable: false),
            FixOp.Account("guest\" & calc", false),
            FixOp.Defender("DisableRealtimeMonitoring", "1"),
            new FixOp { Type = "shell", Args = { ["command"] = "calc" } },
        };
        foreach (var op in refused)
            Assert.Throws<InvalidOperationException>(() => FixExecutor.Validate(op));
    }

    [Fact]
    public void Elevated_helper_refuses_missing_arguments_and_foreign_result_paths()
    {
        var request = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(new ElevatedRequest
        {
            Ops = [FixOp.RegDword(@"HKCU\Software\Microsoft\Clipboard", "EnableCloudClipboard", 0), FixOp.Refresh("wallpaper")],
        })));
        Assert.Equal(2, Elevation.HelperMain(["--elevated-fix"]));
        var outside = Path.Combine(TestEnvironment.Root, "elevated-x.json");
        Assert.Equal(3, Elevation.HelperMain(["--elevated-fix", request, outside]));
        Assert.False(File.Exists(outside));

        // Inside the data folder it runs each op on its own, refusing the one outside what scanners create.
        var inside = AppInfo.DataFile("elevated-test.json");
        Assert.Equal(0, Elevation.HelperMain(["--elevated-fix", request, inside]));
        var results = Json.ReadFile<ElevatedResponse>(inside)!.Results;
        Assert.True(results[0].Ok);
        Assert.Equal("regDelete", results[0].Undo!.Type);
        Assert.False(results[1].Ok);
    }
}
