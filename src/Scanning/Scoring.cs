namespace SollaLin.Scanning;

/// <summary>
/// Turns findings into a 0--100 score. Higher is better.
///
/// The score falls away from 100 exponentially as the total penalty grows, so
/// each extra problem costs a share of what is left rather than a fixed number
/// of points.
///
/// Severity sets how much each problem costs. Checks that passed or were ignored
/// cost nothing, and Low-severity problems are capped per category so a pile of
/// small issues can't outweigh a serious one.
/// </summary>
public static class Scoring
{
    // Per-problem cost, in score points. A Critical costs twice a High.
    public static int Points(Finding f)
    {
        // A passed or ignored finding returns 0 here, so it adds nothing to any sum that calls
        // Points.
        if (!f.IsProblem || f.Ignored) return 0;
        return f.Severity switch
        {
            Severity.Critical => 20,
            Severity.High => 10,
            Severity.Medium => 4,
            Severity.Low => 1,
            _ => 0,
        };
    }

    // How fast the score falls with penalty. At 70, a single High takes the
    // score to 87 and ten Highs take it to 24.
    private const double Scale = 70.0;

    /// <summary>
    /// Four Low problems in a category cost as much as ten; a fifth one adds nothing.
    /// </summary>
    private const int LowCapPerCategory = 4; // cap the drag of a pile of tiny issues

    private static double CategoryPoints(IEnumerable<Finding> findings)
    {
        var list = findings.ToList();
        // Any severity at or above Medium counts in full, which is how Critical and High reach the
        // total uncapped.
        var hard = list.Where(f => f.Severity >= Severity.Medium).Sum(Points);
        var low = Math.Min(LowCapPerCategory, list.Where(f => f.Severity == Severity.Low).Sum(Points));
        return hard + low;
    }

    public static int Score(IEnumerable<Finding> findings)
    {
        // The Low cap applies per category, so Lows spread over three categories can cost up to 12
        // points in total.
        var penalty = findings.GroupBy(f => f.Category).Sum(g => CategoryPoints(g));
        // Example: one Critical (20) and one Medium (4) give penalty 24 and 100*e^(-24/70), about
        // 71.
        return (int)Math.Round(100.0 * Math.Exp(-penalty / Scale));
    }

    /// <summary>Score per category id. Categories with nothing wrong score 100.</summary>
    public static Dictionary<string, int> CategoryScores(IEnumerable<Finding> findings) =>
        findings.GroupBy(f => f.Category).ToDictionary(g => g.Key, g => (int)Math.Round(100.0 * Math.Exp(-CategoryPoints(g) / 35.0)));

    public static void Apply(ScanResult result)
    {
        result.Score = Score(result.Findings);
        result.CategoryScores = CategoryScores(result.Findings);
    }
}
