namespace SollaLin.Fixes;

/// <summary>One fix as the Changes page lists it, with what is needed to undo it.</summary>
public sealed class JournalEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FindingId { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime AppliedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UndoneAt { get; set; }
    public List<AppliedOp> Ops { get; set; } = [];

    public bool CanUndo => UndoneAt is null && Ops.Any(o => o.Undo is not null);
}
