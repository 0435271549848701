namespace SollaLin.Cleanup;

/// <summary>What one cleanup run did, shown to the person when it ends.</summary>
public sealed class CleanupResult
{
    public long FreedBytes { get; set; }
    public int DeletedFiles { get; set; }
    /// <summary>Files that were in use or couldn't be deleted; leaving them is correct.</summary>
    public int SkippedFiles { get; set; }
    public List<string> Messages { get; set; } = [];
}
