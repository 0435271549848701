namespace SollaLin.Core;

/// <summary>The person's choices, kept in DataDir\settings.json. Every toggle starts on.</summary>
public sealed class Settings
{
    private static readonly Lazy<Settings> Loaded = new(() => Json.ReadFile<Settings>(FilePath) ?? new Settings());

    private static string FilePath => AppInfo.DataFile("settings.json");

    /// <summary>Loaded once; every part of the app changes this one instance and then calls Save.</summary>
    public static Settings Current => Loaded.Value;

    /// <summary>"off", "daily" or "weekly".</summary>
    public string Schedule { get; set; } = "off";
    public bool StartWithWindows { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool NotifyScoreDrop { get; set; } = true;
    public bool NotifyBreach { get; set; } = true;
    public bool NotifyUpdates { get; set; } = true;
    /// <summary>Set once the "still running" tray hint has been shown.</summary>
    public bool FirstRunDone { get; set; }
    /// <summary>Finding ids the person chose to ignore; they don't count towards the score.</summary>
    public List<string> Ignored { get; set; } = [];

    public void Save() => Json.WriteFile(FilePath, this);
}
