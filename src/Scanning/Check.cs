/*
 * Builds Finding objects for checks. Each factory fixes the CheckStatus and, where it has no
 * severity parameter, sets Severity.Info. The extension methods then attach an automatic fix,
 * guided steps, evidence or a restart flag, and each returns the same instance so calls can be
 * chained. ShortHash turns a string into a short, case-insensitive identifier.
 */
using System.Security.Cryptography;
using SollaLin.Core;
using SollaLin.Fixes;

namespace SollaLin.Scanning;

/// <summary>Convenience constructors for the check pipeline - keeps check bodies short and consistent.</summary>
public static class Check
{
    /// <summary>
    /// Pass, Info, Skipped and Error have no severity parameter because they are not counted as
    /// problems; only Warn and Fail make IsProblem true.
    /// </summary>
    public static Finding Pass(string id, string category, string title, string summary) =>
        new() { Id = id, Category = category, Title = title, Summary = summary, Status = CheckStatus.Pass, Severity = Severity.Info };

    public static Finding Fail(string id, string category, Severity severity, string title, string summary, string? why = null) =>
        new() { Id = id, Category = category, Title = title, Summary = summary, Why = why, Status = CheckStatus.Fail, Severity = severity };

    public static Finding Warn(string id, string category, Severity severity, string title, string summary, string? why = null) =>
        new() { Id = id, Category = category, Title = title, Summary = summary, Why = why, Status = CheckStatus.Warn, Severity = severity };

    public static Finding Info(string id, string category, string title, string summary) =>
        new() { Id = id, Category = category, Title = title, Summary = summary, Status = CheckStatus.Info, Severity = Severity.Info };

    public static Finding Skipped(string id, string category, string title, string reason) =>
        new() { Id = id, Category = category, Title = title, Summary = reason, Status = CheckStatus.Skipped, Severity = Severity.Info };

    /// <summary>
    /// The exception's message becomes the summary the user sees, and the exception itself is not
    /// kept on the finding.
    /// </summary>
    public static Finding Error(string id, string category, string title, Exception ex) =>
        new() { Id = id, Category = category, Title = title, Summary = "This check couldn't run: " + ex.Message, Status = CheckStatus.Error, Severity = Severity.Info };

    /// <summary>
    /// Switches the finding to FixMode.Auto even if a guide was attached earlier, and appends to
    /// any ops already present rather than replacing them.
    /// </summary>
    public static Finding WithFix(this Finding f, string title, string detail, params FixOp[] ops)
    {
        f.FixMode = FixMode.Auto;
        f.FixLabel = title;
        f.FixDescription = detail;
        f.FixOps.AddRange(ops);
        return f;
    }

    /// <summary>
    /// A guide never downgrades an existing fix. If WithFix ran first, the mode stays Auto and the
    /// steps act as the manual fallback, which also makes ManualGuides.Apply skip this finding.
    /// </summary>
    public static Finding WithGuide(this Finding f, string? link = null, string? linkLabel = null, params string[] steps)
    {
        f.GuideSteps.AddRange(steps);
        f.GuideLink = link;
        f.GuideLinkLabel = linkLabel;
        if (f.FixMode == FixMode.None)
        {
            f.FixMode = FixMode.Guided;
        }

        return f;
    }

    public static Finding WithEvidence(this Finding f, IEnumerable<string> lines)
    {
        f.Evidence.AddRange(lines);
        return f;
    }

    public static Finding Restart(this Finding f)
    {
        f.NeedsRestart = true;
        return f;
    }

    /// <summary>
    /// The input is lowercased, hashed with SHA-256 and cut to the first 5 bytes, giving 10
    /// lowercase hex characters. "ABC" and "abc" therefore yield the same value.
    /// </summary>
    public static string ShortHash(string s) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s.ToLowerInvariant())), 0, 5).ToLowerInvariant();
}
