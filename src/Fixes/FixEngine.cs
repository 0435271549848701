/*
 * Applies auto-mode fix plans in three phases: ordinary operations run in this process, admin
 * operations go through Elevation.RunAsync in chunks, and refresh operations run last. Each
 * successful operation is stored with its inverse in a journal file, one entry per finding, and
 * UndoAsync later replays those inverses newest first. ApplyAsync and UndoAsync share the Gate
 * semaphore, so their read-modify-write of the journal file never interleaves.
 */
using SollaLin.Core;
using SollaLin.Scanning;

namespace SollaLin.Fixes;

/// <summary>Outcome of one finding's fix attempt, shown to the user.</summary>
public sealed class FixOutcome
{
    public required string FindingId { get; init; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? JournalId { get; set; }
    public bool NeedsRestart { get; set; }
}

/// <summary>
/// Plans, applies, records and undoes the fixes. One fix runs at a time, and
/// elevated operations are batched so each batch goes through one UAC prompt.
/// </summary>
public static class FixEngine
{
    /// <summary>
    /// Held across every await in ApplyAsync and UndoAsync, including the elevated run, so a second
    /// call waits until the first has saved the journal.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    const int MaxJournal = 500;
    /// <summary>
    /// Caps the ops per UAC prompt: 130 admin ops become chunks of 60, 60 and 10, which means three
    /// prompts.
    /// </summary>
    const int MaxOpsPerElevation = 60;

    static string JournalPath => AppInfo.DataFile("undo-journal.json");

    public static List<JournalEntry> Journal()
        => Json.ReadFile<List<JournalEntry>>(JournalPath) ?? [];

    /// <summary>
    /// Keeps only the 500 newest entries by AppliedAt, so older changes drop out of the history and
    /// can no longer be undone.
    /// </summary>
    static void SaveJournal(List<JournalEntry> entries)
        => Json.WriteFile(JournalPath, entries.OrderByDescending(e => e.AppliedAt).Take(MaxJournal).ToList());

    /// <summary>Executes the given findings' fix plans (auto mode).</summary>
    public static async Task<List<FixOutcome>> ApplyAsync(IReadOnlyList<Finding> findings)
    {
        await Gate.WaitAsync();
        try
        {
            var outcomes = new List<FixOutcome>();
            // Findings that are not auto mode or have no ops get no FixOutcome at all.
            var plans = findings.Where(f => f.FixMode == FixMode.Auto && f.FixOps.Count > 0).ToList();

            // ToDictionary throws if two plans share an Id.
            var applied = plans.ToDictionary(f => f.Id, _ => new List<AppliedOp>());
            var errors = plans.ToDictionary(f => f.Id, _ => new List<string>());

            /* run ordinary operations and collect elevated ones for one batched UAC prompt */
            foreach (var f in plans)
            {
                // Refresh ops are held back and run after the admin batches, so a refresh sees
                // every change.
                foreach (var op in f.FixOps.Where(o => !o.RequiresAdmin && o.Type != "refresh"))
                    RunLocal(f.Id, op, applied, errors);
            }

            // Each admin op is paired with its finding Id so that positional results can be routed
            // back to that finding.
            var elevated = plans.SelectMany(f => f.FixOps.Where(o => o.RequiresAdmin).Select(o => (f.Id, o))).ToList();
            foreach (var chunk in elevated.Chunk(MaxOpsPerElevation))
            {
                try
                {
                    var results = await Elevation.RunAsync(chunk.Select(c => c.o).ToList());
                    for (var i = 0; i < chunk.Length; i++)
                    {
                        // Results are matched by index, so if the helper returns fewer results
                        // than ops, each missing one counts as a failure.
                        var r = i < results.Count ? results[i] : new OpResult { Ok = false, Error = "No result" };
                        if (r.Ok)
                            applied[chunk[i].Id].Add(new AppliedOp { Op = chunk[i].o, Undo = r.Undo });
                        else
                            errors[chunk[i].Id].Add(r.Error ?? "Failed");
                    }
                }
                catch (Exception ex)
                {
                    // A declined prompt or broken helper fails every op in this chunk, and later
                    // chunks still ask again.
                    foreach (var c in chunk)
                        errors[c.Id].Add(ex.Message);
                }
            }

            /* then refreshes */
            foreach (var f in plans)
                foreach (var op in f.FixOps.Where(o => o.Type == "refresh"))
                    RunLocal(f.Id, op, applied, errors);


            var journal = Journal();
            foreach (var f in plans)
            {
                var outcome = new FixOutcome { FindingId = f.Id, NeedsRestart = f.NeedsRestart };
                // A partly successful fix is still journaled, so whatever did apply can be undone.
                if (applied[f.Id].Count > 0)
                {
                    var entry = new JournalEntry { FindingId = f.Id, Title = f.FixLabel ?? f.Title, Ops = applied[f.Id] };
                    journal.Add(entry);
                    outcome.JournalId = entry.Id;
                }
                // Three applied and one failed gives Ok false with the first error, yet JournalId
                // is still set.
                outcome.Ok = errors[f.Id].Count == 0 && applied[f.Id].Count > 0;
                outcome.Error = errors[f.Id].Count > 0 ? errors[f.Id][0] : null;
                outcomes.Add(outcome);
                Log.Info($"Fix {f.Id}: {(outcome.Ok ? "ok" : $"failed: {outcome.Error}")}");
            }
            SaveJournal(journal);
            return outcomes;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Records the inverse on success. On failure it logs and stores the message so the remaining
    /// ops still run.
    /// </summary>
    static void RunLocal(string id, FixOp op, Dictionary<string, List<AppliedOp>> applied, Dictionary<string, List<string>> errors)
    {
        try
        {
            applied[id].Add(new AppliedOp { Op = op, Undo = FixExecutor.Execute(op) });
        }
        catch (Exception ex)
        {
            Log.Error($"Fix op {op.Type} failed", ex);
            errors[id].Add(ex.Message);
        }
    }

    /// <summary>Reverses a journal entry's operations in reverse order.</summary>
    public static async Task<string?> UndoAsync(string journalId)
    {
        await Gate.WaitAsync();
        try
        {
            var journal = Journal();
            var entry = journal.FirstOrDefault(e => e.Id == journalId);
            if (entry == null) return "That change isn't in your history any more.";
            if (!entry.CanUndo) return "That change was already undone.";

            // Ops with no inverse are skipped, and the order is reversed so the last applied
            // change is reverted first.
            var undo = entry.Ops.Select(o => o.Undo).Where(u => u != null).Cast<FixOp>().Reverse().ToList();
            var ordinary = undo.Where(u => u.Type != "refresh").ToList();
            var refresh = undo.Where(u => u.Type == "refresh").ToList();
            var failures = new List<string>();

            foreach (var op in ordinary.Where(o => !o.RequiresAdmin))
            {
                try { FixExecutor.Execute(op); }
                catch (Exception ex) { failures.Add(ex.Message); }
            }

            var elevated = ordinary.Where(o => o.RequiresAdmin).ToList();
            if (elevated.Count > 0)
            {
                try
                {
                    var results = await Elevation.RunAsync(elevated);
                    failures.AddRange(results.Where(r => !r.Ok).Select(r => r.Error ?? "Failed"));
                }
                catch (Exception ex)
                {
                    // Returns before UndoneAt is set, so the entry stays undoable even though
                    // local inverses may already have run.
                    return ex.Message; // person declined / helper broke
                }
            }
            // Only failures from non-refresh inverses count towards the all-failed test below.
            var ordinaryFailures = failures.Count;
            foreach (var op in refresh)
            {
                try { FixExecutor.Execute(op); }
                catch (Exception ex) { failures.Add(ex.Message); }
            }

            // Undo counts as failed only when every non-refresh inverse failed; refresh failures
            // don't count towards that, and with no ordinary ops they alone still mark the entry
            // undone.
            if (ordinaryFailures > 0 && ordinaryFailures == ordinary.Count)
                return failures[0];

            // With three ordinary inverses of which two failed, the entry is still marked undone
            // and the partial-failure message is returned.
            entry.UndoneAt = DateTime.UtcNow;
            SaveJournal(journal);
            Log.Info($"Undid {entry.FindingId} ({entry.Id}){(failures.Count > 0 ? " with some errors" : "")}");
            return failures.Count > 0 ? $"Most of the change was undone, but part of it couldn't be: {failures[0]}" : null;
        }
        finally
        {
            Gate.Release();
        }
    }
}
