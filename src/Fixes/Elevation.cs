using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

using SollaLin.Core;
using SollaLin.Scanning;

namespace SollaLin.Fixes;

/// <summary>
/// One attempted operation plus, once it has run, how to reverse it.
/// </summary>
public sealed class OpResult
{
    public bool Ok { get; set; }
    public FixOp? Undo { get; set; }
    public string? Error { get; set; }
}

/// <summary>What the elevated helper is asked to do - a whole batch, one UAC prompt.</summary>
public sealed class ElevatedRequest
{
    public List<FixOp> Ops { get; set; } = [];
}

public sealed class ElevatedResponse
{
    public List<OpResult> Results { get; set; } = [];
}

/// <summary>
/// Runs the operations that genuinely need administrator rights in an elevated helper process.
/// </summary>
public static class Elevation
{
    public const string HelperFlag = "--elevated-fix";

    /// <summary>
    /// Runs ops in this process when already elevated, otherwise serves them to a single
    /// elevated helper process over a file (one UAC prompt for the whole batch.)
    /// Throws OperationCanceledException if the person declines the prompt
    /// </summary>
    public static async Task<List<OpResult>> RunAsync(List<FixOp> ops)
    {
        /* Reject anything unknown before it gets near the elevated helper.*/
        foreach (var op in ops)
            FixExecutor.Validate(op);

        if (AppInfo.IsAdmin)
            return ExecuteAll(ops);

        // The whole batch travels as Base64 of UTF-8 JSON, so quotes, spaces and newlines inside
        // op fields reach the helper unchanged as a single argument.
        var requestB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(new ElevatedRequest { Ops = ops })));
        // A fresh GUID per call keeps concurrent or leftover result files apart; the "elevated-"
        // prefix and ".json" suffix must match what HelperMain accepts, or it refuses with exit
        // code 3.
        var resultPath = AppInfo.DataFile($"elevated-{Guid.NewGuid():N}.json");

        /* args as argument list (not quoted strings) so nothing needs escaping */
        var psi = new ProcessStartInfo(AppInfo.ExePath)
        {
            UseShellExecute = true,
            Verb            = "runas", /* the UAC prompt */
            WindowStyle     = ProcessWindowStyle.Hidden
        };

        psi.ArgumentList.Add(HelperFlag);
        psi.ArgumentList.Add(requestB64);
        psi.ArgumentList.Add(resultPath);

        try
        {
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("Couldn't start the helper");
            using var cts     = new CancellationTokenSource(TimeSpan.FromMinutes(35)); /* the batch */
            
            // If the wait times out, the token throws OperationCanceledException and the result
            // file is never read or deleted here.
            await process.WaitForExitAsync(cts.Token);
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            // Native error 1223 is raised when the UAC prompt is declined; callers treat this
            // exception as "nothing changed".
            throw new OperationCanceledException("You chose not to give administrator permission, so nothing was changed.");
        }

        try
        {
            // A missing or unreadable file means the helper exited before writing, for example
            // through its early returns 1, 2 or 3.
            var response = Json.ReadFile<ElevatedResponse>(resultPath)
                ?? throw new InvalidOperationException("The helper didn't report back. Nothing may have changed.");

            return response.Results;
        }
        finally
        {
            // Runs even when reading fails, so a result file left by the helper does not pile up
            // in the data folder.
            try { File.Delete(resultPath); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Executes all operations sequentially, capturing each one's inverse. A failing
    /// operation is recorded and doesn't stop the rest.
    /// </summary>
    public static List<OpResult> ExecuteAll(List<FixOp> ops)
    {
        var results = new List<OpResult>();

        foreach (var op in ops)
        {
            try
            {
                // The inverse comes back from Execute only after the op has run, so a failed op
                // never gets an undo entry.
                results.Add(new OpResult { Ok = true, Undo = FixExecutor.Execute(op) });
            }
            catch (Exception ex)
            {
                Log.Error($"Fix op {op.Type} failed", ex);
                // One result per op in the same order, so callers can pair results with ops by
                // index.
                results.Add(new OpResult { Ok = false, Error = ex.Message });
            }
        }
        return results;
    }

    /* run inside an elevated child process; communicates only via files */
    public static int HelperMain(string[] args)
    {
        try
        {
            // Exit code 2 means the helper was started without its arguments or without
            // administrator rights; no result file is written.
            if (args.Length < 3 || !AppInfo.IsAdmin)
                return 2;

            /* --elevated-fix <requestB64> <resultPath>
             * A hand-typed command line could point this at any file on the disk as admin, so
             * the result path is pinned to SollaLin's own folder.
             */

            var resultPath = Path.GetFullPath(args[2]);
            var parent = Path.GetDirectoryName(resultPath) ?? string.Empty;


            // All four checks must pass: parent folder name (or this account's data folder,
            // which is elsewhere under Mono), folder existence, file prefix and extension.
            // GetFullPath runs first so ".." segments cannot slip past the folder check.
            if (!(parent.EndsWith(@"\AppData\Local\SollaLin", StringComparison.OrdinalIgnoreCase)
                  || parent.Equals(Path.GetFullPath(AppInfo.DataDir), StringComparison.OrdinalIgnoreCase))
                || !Directory.Exists(parent)
                || !Path.GetFileName(resultPath).StartsWith("elevated-", StringComparison.Ordinal)
                || !resultPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return 3; // refuse: result path outside SollaLin's OWN folder
            }

            var json = Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
            var request = Json.Deserialize<ElevatedRequest>(json);
            // An empty or "null" payload yields an empty result list rather than a failure.
            if (request == null) request = new ElevatedRequest();

            var results = new List<OpResult>();

            foreach (var op in request.Ops)
            {
                try
                {
                    // Validation is repeated here because the request arrives from the command
                    // line, not from RunAsync's already checked list.
                    FixExecutor.Validate(op);
                    results.Add(new OpResult { Ok = true, Undo = FixExecutor.Execute(op) });
                }
                catch (Exception ex)
                {
                    results.Add(new OpResult { Ok = false, Error = ex.Message });
                }
            }

            Json.WriteFile(resultPath, new ElevatedResponse { Results = results });
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("Elevated helper failed", ex);
            return 1;
        }
    }
}
