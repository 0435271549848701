using System.Text.Json;
using SollaLin.Core;
using SollaLin.Scanning.Scanners;

namespace SollaLin.Scanning;

/// <summary>
/// Runs every check, scores the results, and keeps the last result plus a score history.
/// </summary>
public static class ScanEngine
{
    /// <summary>
    /// Keeps the newest 365 points after sorting by time, so one point per scan means older scans
    /// drop off once the file holds that many.
    /// </summary>
    private const int MaxHistory = 365; // about a year of daily scans

    /// <summary>
    /// Builds fresh instances on every call, so no scanner state carries over between runs.
    /// </summary>
    public static IScanner[] Scanners() =>
    [
        new WindowsScanner(), new ProtectionScanner(), new NetworkScanner(),
        new AccountsScanner(), new PrivacyScanner(), new StartupScanner(),
        new BrowserScanner(), new SoftwareScanner(),
    ];

    private static string LastPath => AppInfo.DataFile("last-scan.json");
    private static string HistoryPath => AppInfo.DataFile("history.json");

    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// The gate holds a single slot, so a count of zero means a RunAsync call is between WaitAsync
    /// and Release.
    /// </summary>
    public static bool IsRunning => Gate.CurrentCount == 0;

    public static ScanResult? LastResult()
    {
        // Reapplies the current ignore list on load, so the score reflects settings changed since
        // the file was written.
        var last = Json.ReadFile<ScanResult?>(LastPath);
        if (last != null) ApplyIgnored(last);
        return last;
    }

    public static List<HistoryPoint> History() =>
        Json.ReadFile<List<HistoryPoint>?>(HistoryPath) ?? [];

    /// <summary>
    /// Runs all scanners in parallel, each on its own STA thread, then scores
    /// the findings and saves the result and the history.
    /// </summary>
    public static async Task<ScanResult> RunAsync(string trigger, bool quick = false, Action<string, int, int>? progress = null, CancellationToken ct = default)
    {
        // A zero timeout makes a second caller fail at once instead of queueing behind the running
        // scan.
        if (!await Gate.WaitAsync(0, ct))
            throw new InvalidOperationException("A scan is already running.");

        try
        {
            var started = DateTime.UtcNow;
            ScanContext ctx = new() { Cancel = ct, Quick = quick };
            var scanners = Scanners();
            var done = 0;

            // Each scanner writes only its own slot, so a crash in one scanner
            // can't strand another's results.
            var bag = new List<Finding>[scanners.Length];

            // Each scanner gets its own STA thread, and the index passed to the lambda is the slot
            // it may write.
            await Task.WhenAll(scanners.Select((s, i) => RunOnSta(() =>
            {
                // A cancel raised here escapes the catch below only because it is thrown before
                // the try, which lets RunOnSta mark the task cancelled.
                ct.ThrowIfCancellationRequested();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    bag[i] = s.Run(ctx).ToList();
                }
                catch (Exception ex)
                {
                    Log.Error($"Scanner {s.Name} crashed", ex);
                    // A crashed scanner still fills its slot with one error finding, so the
                    // SelectMany below never meets a null slot.
                    bag[i] = [Check.Error(s.Name.ToLowerInvariant(), Categories.System, s.Name, ex)];
                }
                Log.Info($"Scanner {s.Name}: {bag[i].Count} checks in {sw.ElapsedMilliseconds} ms");
                // Interlocked keeps the count correct when scanners finish at the same time;
                // progress reports may arrive out of order from several threads.
                progress?.Invoke(s.Name, Interlocked.Increment(ref done), scanners.Length);
            })));

            // Checked again after all scanners finish so a late cancel saves neither the result
            // nor a history point.
            ct.ThrowIfCancellationRequested();

            ScanResult result = new()
            {
                StartedAt = started,
                FinishedAt = DateTime.UtcNow,
                Findings = bag.SelectMany(b => b).ToList(),
                RanAsAdmin = AppInfo.IsAdmin,
                AppVersion = AppInfo.Version,
                Trigger = trigger,
            };
            // Keep only the first finding for each check ID, so the score and
            // the counts never count the same check twice.
            result.Findings = result.Findings
                .GroupBy(f => f.Id)
                .Select(g => g.First())
                .ToList();
            foreach (var f in result.Findings) ManualGuides.Apply(f);
            // Has to run after the guides and the de-duplication so the score is computed on the
            // final finding list.
            ApplyIgnored(result); // also recomputes Score from scratch

            Json.WriteFile(LastPath, result);

            var hist = History();
            hist.Add(new HistoryPoint { At = result.FinishedAt, Score = result.Score, Counts = result.Counts(), Trigger = trigger });
            // Sorting before TakeLast keeps the newest points even when the stored list was out of
            // order.
            Json.WriteFile(HistoryPath, hist.OrderBy(h => h.At).TakeLast(MaxHistory).ToList());

            Log.Info($"Scan finished: score {result.Score}, {result.Findings.Count} checks, {result.Findings.Count(f => f.IsProblem)} problems ({(result.FinishedAt - started).TotalSeconds:0.0}s)");
            return result;
        }
        finally
        {
            // Released in finally so a crashed or cancelled scan never leaves IsRunning stuck at
            // true.
            Gate.Release();
        }
    }

    /// <summary>
    /// Recomputes each finding's Ignored flag from settings, then the score.
    /// Does not touch what was saved to disk -- SaveResult does that.
    /// </summary>
    public static void ApplyIgnored(ScanResult result)
    {
        // Ignore IDs match case-insensitively, so "Accounts.Guest" in settings hides
        // "accounts.guest".
        var set = new HashSet<string>(Settings.Current.Ignored, StringComparer.OrdinalIgnoreCase);
        foreach (var f in result.Findings) f.Ignored = set.Contains(f.Id);
        Scoring.Apply(result);
    }

    public static void SaveResult(ScanResult result)
    {
        ApplyIgnored(result);
        Json.WriteFile(LastPath, result);
    }

    /// <summary>
    /// Runs an action on a dedicated STA thread, completing when it finishes.
    /// </summary>
    private static Task RunOnSta(Action action)
    {
        // Asynchronous continuations keep the awaiting code from running on this short-lived STA
        // thread after SetResult.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { action(); tcs.SetResult(); }
            catch (OperationCanceledException) { tcs.SetCanceled(); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        {
            // A background thread won't keep the process alive if the app closes mid-scan.
            IsBackground = true,
            Name = "sollalin-scan",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }
}
