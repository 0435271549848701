namespace SollaLin.Fixes;

/// <summary>One applied op and the op that reverses it (null where nothing can be reversed).</summary>
public sealed class AppliedOp
{
    public FixOp Op { get; set; } = new();
    public FixOp? Undo { get; set; }
}
