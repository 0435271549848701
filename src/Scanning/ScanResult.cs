using SollaLin.Core;

namespace SollaLin.Scanning;

/// <summary>One full scan: a score out of 100 plus every finding. This is what gets rendered, saved and shared.</summary>
public sealed class ScanResult
{
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public int Score { get; set; }
    public Dictionary<string, int> CategoryScores { get; set; } = [];
    public List<Finding> Findings { get; set; } = [];
    public bool RanAsAdmin { get; set; }

    /// <summary>Present on loaded reports (version they were saved with); blank for a fresh scan.</summary>
    public string AppVersion { get; set; } = string.Empty;
    /// <summary>
    /// Tells apart how a scan was started; a scan counts as "manual" unless something else sets it.
    /// </summary>
    public string Trigger { get; set; } = "manual";

    public Dictionary<string, int> Counts() => new()
    {
        ["critical"] = Findings.Count(f => f is { IsProblem: true, Ignored: false, Severity: Severity.Critical }),
        ["high"] = Findings.Count(f => f is { IsProblem: true, Ignored: false, Severity: Severity.High }),
        ["medium"] = Findings.Count(f => f is { IsProblem: true, Ignored: false, Severity: Severity.Medium }),
        ["low"] = Findings.Count(f => f is { IsProblem: true, Ignored: false, Severity: Severity.Low }),
        ["passed"] = Findings.Count(f => f.Status == CheckStatus.Pass),
        ["skipped"] = Findings.Count(f => f.Status is CheckStatus.Skipped or CheckStatus.Error),
    };
}
