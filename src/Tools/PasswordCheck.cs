/*
 * Offers two password tools. TimesSeenAsync hashes the password with SHA-1, sends only the first
 * five hex characters to a range endpoint and looks for the rest of the hash in the returned list.
 * Strength estimates 0–4 locally from character classes, repetition and a short list of common
 * words. Neither method stores the password.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using SollaLin.Core;

namespace SollaLin.Tools;

/// <summary>
/// Password checks using k-anonymity: only the first 5 characters of the SHA-1 hash are
/// sent to the Pwned Passwords range API, so the password itself never leaves the PC.
/// </summary>
public static class PasswordCheck
{
    /// <summary>
    /// One shared client for the process, created once by CreateClient with a 20-second timeout and
    /// fixed headers.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("SollaLin", AppInfo.Version));
        client.DefaultRequestHeaders.Add("Add-Padding", "true"); // pads responses, defeating traffic-analysis length leaks
        return client;
    }

    /// <summary>Times the password appears in known data breaches (0 = not found).</summary>
    public static async Task<int> TimesSeenAsync(string password)
    {
        // Null or empty input returns 0 without any network call.
        if (string.IsNullOrEmpty(password))
        {
            return 0;
        }

        // ToHexString yields 40 uppercase hex characters. The first 5 go in the URL and the
        // remaining 35 are compared locally.
        var hex = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password)));
        var prefix = hex[..5];
        var suffix = hex[5..];

        // The base URL comes from the SOLLALIN_PWNED_API environment variable when it is set,
        // otherwise from the public service. A network failure or timeout propagates to the caller
        // as an exception.
        var body = await Http.GetStringAsync((Environment.GetEnvironmentVariable("SOLLALIN_PWNED_API") ?? "https://api.pwnedpasswords.com") + "/range/" + prefix);
        foreach (var line in body.Split('\n'))
        {
            var parts = line.Trim().Split(':');
            if (parts.Length == 2 && parts[0].Equals(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // Each response line is "SUFFIX:COUNT" and is compared case-insensitively. A
                // matching line whose count does not parse still reports 1, so a hit is never
                // reported as 0.
                return int.TryParse(parts[1], out var count) ? count : 1;
            }
        }

        return 0;
    }

    /// <summary>A simple 0–4 strength estimate with a plain-English label and tip.</summary>
    public static (int level, string label, string tip) Strength(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return (0, "", "");
        }

        // Pool sizes are 26 lower, 26 upper, 10 digits and 33 for anything else, added once per
        // class present.
        var pool = 0;
        if (password.Any(char.IsLower)) pool += 26;
        if (password.Any(char.IsUpper)) pool += 26;
        if (password.Any(char.IsDigit)) pool += 10;
        if (password.Any(c => !char.IsLetterOrDigit(c))) pool += 33;

        var unique = password.Distinct().Count();
        // Length is capped at twice the distinct character count, so repeats add little. Example:
        // "correcthorse" has pool 26 (log2 ≈ 4.70), length 12 and 7 distinct characters (cap 14),
        // so 4.70 × 12 ≈ 56.4, which falls in the "Fair" band.
        var entropy = Math.Log(Math.Max(pool, 1), 2) * Math.Min(password.Length, unique * 2);

        var lower = password.ToLowerInvariant();
        // Each common word found anywhere in the lowercased text subtracts 25, so entropy can go
        // negative, which still maps to level 1.
        foreach (var common in new[] { "password", "qwerty", "123456", "letmein", "welcome", "iloveyou", "admin", "dragon", "monkey", "football" })
        {
            if (lower.Contains(common))
            {
                entropy -= 25;
            }
        }

        // This test comes after scoring, so any password shorter than 8 characters is level 0
        // whatever its entropy.
        if (password.Length < 8)
        {
            return (0, "Very weak", "Use at least 12 characters. A few unrelated words is easiest to remember.");
        }

        return entropy switch
        {
            < 40 => (1, "Weak", "Make it longer, around 14 or more characters. Length helps more than symbols."),
            < 60 => (2, "Fair", "Adding another word or a few more characters would make it much harder to crack."),
            < 80 => (3, "Strong", "Good. Just make sure you don't use it anywhere else."),
            _ => (4, "Very strong", "Excellent. Use it for one account only."),
        };
    }
}
