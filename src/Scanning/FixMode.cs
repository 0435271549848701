namespace SollaLin.Scanning;

/// <summary>What the page can offer for a finding: nothing, steps to follow, or a one-click fix.</summary>
public enum FixMode
{
    None,
    Guided,
    Auto,
}
