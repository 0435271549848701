using SollaLin.Cleanup;

namespace SollaLin.Tests;

public class CleanupTests
{
    private static string Write(string dir, string name, int bytes, TimeSpan age)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
        return path;
    }

    [Fact]
    public void Old_temp_files_and_the_recycle_bin_are_measured_and_cleaned()
    {
        var temp = Path.Combine(Path.GetTempPath(), "cleanup-case");
        var old = Write(temp, "old.log", 3000, TimeSpan.FromHours(2));
        var fresh = Write(temp, "fresh.log", 5000, TimeSpan.FromMinutes(30));
        var trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "Trash");
        Write(Path.Combine(trash, "files", "photos"), "a.jpg", 700, TimeSpan.Zero);
        Write(Path.Combine(trash, "files"), "notes.txt", 300, TimeSpan.Zero);
        Write(Path.Combine(trash, "info"), "notes.txt.trashinfo", 60, TimeSpan.Zero);

        var categories = CleanupEngine.Analyze().ToDictionary(c => c.Id);
        Assert.Equal((1000L, 2), (categories["recyclebin"].Bytes, categories["recyclebin"].Files));
        Assert.True(categories["temp"].Bytes >= 3000);

        var result = CleanupEngine.Clean(["temp", "recyclebin"]);

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh)); // younger than an hour: it may still be in use
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(trash, "files")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(trash, "info")));
        Assert.True(result.FreedBytes >= 4000);
        Assert.Empty(result.Messages);
    }
}
