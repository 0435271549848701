namespace SollaLin.Scanning;

/// <summary>
/// How much a problem matters. The order is meaningful: Scoring and BackgroundWork compare with
/// <c>&gt;=</c>, so a new level must go in its place, not at the end.
/// </summary>
public enum Severity
{
    Info,
    Low,
    Medium,
    High,
    Critical,
}
