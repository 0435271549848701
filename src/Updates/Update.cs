using SollaLin.Core;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SollaLin.Updates;

/// <summary>A parsed update offer, decoupled from the JSON it came from so the contract
/// can be tested and so a schema change has exactly one place to land.</summary>
public sealed class ReleaseInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string? Notes { get; set; }
}

public static class AppUpdater
{
    /// <summary>
    /// Reads the update JSON. Returns the offer, or null when there isn't a usable one —
    /// no JSON at all, or a file missing its version or url.
    /// </summary>
    public static ReleaseInfo? Parse(JsonObject? latest)
    {
        if (latest is null) return null;

        var r = new ReleaseInfo
        {
            Version = latest["version"]?.GetValue<string>() ?? "",
            Url     = latest["url"]?.GetValue<string>() ?? "",
            Sha256  = latest["sha256"]?.GetValue<string>() ?? "",
            Notes   = latest["notes"]?.GetValue<string>(),
        };
        // Sha256 may come back empty here; InstallAsync refuses that case.
        return r.Version.Length > 0 && r.Url.Length > 0 ? r : null;
    }

    /// <summary>Whether the offer is genuinely newer than what's running — parsed as
    /// System.Version, not string-compared, so "0.10.0" correctly beats "0.9.0".</summary>
    public static bool IsNewer(ReleaseInfo? r) =>
        r is not null
        && Version.TryParse(r.Version, out var available)
        && Version.TryParse(AppInfo.Version, out var current)
        && available > current;

    /// <summary>
    /// Downloads the installer and runs it. Verifies the SHA-256 before anything
    /// executes.
    /// </summary>
    public static async Task<string?> InstallAsync(ReleaseInfo r, Action<int>? progress)
    {
        // Rejects plain-HTTP offers before any network access.
        if (!r.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "The update address isn't secure, so it wasn't downloaded.";

        // Only ever run an installer hosted on our own site.
        if (!Uri.TryCreate(r.Url, UriKind.Absolute, out var dl)
            || !Uri.TryCreate(AppInfo.ApiBase, UriKind.Absolute, out var host)
            || !dl.Host.Equals(host.Host, StringComparison.OrdinalIgnoreCase))
            return "The update isn't hosted on the SollaLin website, so it wasn't downloaded.";

        // 64 is the length of a hex SHA-256, so an empty or truncated checksum stops the install
        // before any download.
        if (r.Sha256.Length != 64)
            return "The update is missing its checksum, so it wasn't installed.";

        var dir = Path.Combine(Path.GetTempPath(), "SollaLinUpdate");
        Directory.CreateDirectory(dir);
        // Named by offered version; a leftover file of the same name is overwritten by
        // File.Create.
        var file = Path.Combine(dir, $"SollaLinSetup-{r.Version}.exe");

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("SollaLin", AppInfo.Version));

            using var resp = await http.GetAsync(dl, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // Zero when the server sends no length, in which case no progress is reported.
            var total = resp.Content.Headers.ContentLength ?? 0;

            using (var src = await resp.Content.ReadAsStreamAsync())
            using (var dst = File.Create(file))
            {
                var buffer = new byte[81920];
                long read = 0;
                int n;
                while ((n = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n));
                    read += n;
                    // Percent of bytes so far, e.g. 40,960 of 81,920 bytes gives 50.
                    if (total > 0) progress?.Invoke((int)(read * 100 / total));
                }
            }

            // The hash is taken from the file as written, after the write stream is closed, and the
            // read stream is closed in turn before a mismatched file is deleted.
            byte[] hash;
            using (var check = File.OpenRead(file))
                hash = await SHA256.HashDataAsync(check);
            // Convert.ToHexString gives uppercase, hence the case-insensitive comparison.
            var actual = Convert.ToHexString(hash);
            if (!actual.Equals(r.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
                return "The downloaded update didn't match its checksum, so it was deleted and not installed.";
            }

            // Only worth doing if our exe is itself signed — demanding a signature that
            // can't exist would break updating entirely, not just add a check.
            var ourSigner = FileTrust.VerifyEmbeddedSignature(AppInfo.ExePath) ? FileTrust.SignerName(AppInfo.ExePath) : null;
            if (ourSigner is not null
                && (!FileTrust.VerifyEmbeddedSignature(file) || FileTrust.SignerName(file) != ourSigner))
            {
                File.Delete(file);
                return "The update isn't signed by SollaLin, so it wasn't installed.";
            }

            Log.Info($"Installing update {r.Version}");
            // Once started, the method returns null whatever the installer's outcome; only launch
            // failures reach the catch.
            Process.Start(new ProcessStartInfo(file)
            {
                UseShellExecute = true,
                ArgumentList = { "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/RESTARTAPPLICATIONS" },
            });
            return null;   // the installer takes over from here
        }
        catch (Exception ex)
        {
            Log.Error("Update failed", ex);
            return "The update couldn't be downloaded. Please try again later.";
        }
    }
}
