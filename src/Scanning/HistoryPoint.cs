using SollaLin.Core;

namespace SollaLin.Scanning;

/// <summary>One row of what gets remembered across scans to draw the score-over-time graph.</summary>
public sealed class HistoryPoint
{
    public DateTime At { get; set; }
    public int Score { get; set; }
    /// <summary>
    /// Uses the same keys as ScanResult.Counts.
    /// </summary>
    public Dictionary<string, int> Counts { get; set; } = [];
    /// <summary>
    /// Copied from the scan's own Trigger value.
    /// </summary>
    public string Trigger { get; set; } = "manual";
}
