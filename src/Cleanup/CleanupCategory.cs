namespace SollaLin.Cleanup;

/// <summary>One box on the Cleanup page: what a target holds now that would be deleted.</summary>
public sealed class CleanupCategory
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Set when the files also tell something about the person (history, previews).</summary>
    public bool Privacy { get; set; }
    public bool DefaultSelected { get; set; }
    /// <summary>Why this category can't be cleaned right now (its browser is open), or null.</summary>
    public string? Blocked { get; set; }
    public long Bytes { get; set; }
    public int Files { get; set; }
}
