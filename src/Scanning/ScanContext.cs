namespace SollaLin.Scanning;

/// <summary>Per-scan state handed to every check: cancellation so closing the window doesn't hang a check.</summary>
public sealed class ScanContext
{
    public CancellationToken Cancel { get; init; }
    /// <summary>
    /// Set when a quicker scan was asked for.
    /// </summary>
    public bool Quick { get; init; }
}
