using System.Security.Principal;

namespace SollaLin.Core;

/// <summary>Facts about this copy of SollaLin and where it keeps its files.</summary>
public static class AppInfo
{
    /// <summary>Three parts ("1.2.0"), so AppUpdater can compare it with an offered version.</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>SollaLin.exe itself, also when a test host or the elevated helper loaded it.</summary>
    public static string ExePath { get; } = typeof(AppInfo).Assembly.Location;

    public static bool IsAdmin { get; } = CheckAdmin();

    private static bool CheckAdmin()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (NotImplementedException)
        {
            // Mono has no Windows identity; there only root may write the machine-wide registry.
            return Environment.UserName == "root";
        }
    }

    /// <summary>%LOCALAPPDATA%\SollaLin, created on use so every caller can write into it straight away.</summary>
    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SollaLin");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string DataFile(string name) => Path.Combine(DataDir, name);

    /// <summary>The web UI's files, copied beside the exe by the build.</summary>
    public static string UiDir => Path.Combine(AppContext.BaseDirectory, "ui");

    /// <summary>The account server. SOLLALIN_API points it elsewhere, for example at a server on this machine.</summary>
    public static string ApiBase =>
        (Environment.GetEnvironmentVariable("SOLLALIN_API") is { Length: > 0 } api ? api : "https://sollalin.com").TrimEnd('/');
}
