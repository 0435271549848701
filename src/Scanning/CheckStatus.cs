namespace SollaLin.Scanning;

/// <summary>How a check came out. Only Warn and Fail count as problems (Finding.IsProblem).</summary>
public enum CheckStatus
{
    Pass,
    Warn,
    Fail,
    Info,
    Skipped,
    Error,
}
