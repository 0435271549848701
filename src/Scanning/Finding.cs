using System.Linq;
using SollaLin.Fixes;

namespace SollaLin.Scanning;

/// <summary>One result row from a check.</summary>
public sealed class Finding
{
    public required string Id { get; init; }
    public required string Category { get; init; }
    public required string Title { get; init; }
    public string Summary { get; set; } = string.Empty;
    public CheckStatus Status { get; set; }
    public Severity Severity { get; set; }

    /// <summary>Plain-English explanation of what the problem means and why it matters.</summary>
    public string? Why { get; set; }

    /// <summary>Concrete values that led to this result, shown under "Details" - so nothing is a black box.</summary>
    public List<string> Evidence { get; set; } = [];

    public FixMode FixMode { get; set; }
    public List<FixOp> FixOps { get; set; } = [];
    public string? FixLabel { get; set; }
    public string? FixDescription { get; set; }

    /// <summary>Steps for a guided fix, or the manual fallback for an auto check (filled in from <see cref="ManualGuides"/>).</summary>
    public List<string> GuideSteps { get; set; } = [];
    public string? GuideLink { get; set; }
    public string? GuideLinkLabel { get; set; }

    public bool NeedsRestart { get; set; }
    public bool Ignored { get; set; }

    /// <summary>
    /// Only Warn and Fail count as problems; Info, Skipped and Error never do.
    /// </summary>
    public bool IsProblem => Status is CheckStatus.Warn or CheckStatus.Fail;
    /// <summary>
    /// One operation that needs admin is enough to mark the whole fix as needing admin.
    /// </summary>
    public bool RequiresAdmin => FixOps.Any(o => o.RequiresAdmin);
}
