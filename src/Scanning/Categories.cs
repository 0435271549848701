/*
 * Defines the fixed category ids that findings are grouped under, and Labels maps each id to its
 * display heading. The dictionary keys are the constants themselves, so adding a category means
 * adding both a constant and a label.
 */
namespace SollaLin.Scanning;

public static class Categories
{
    public const string System = "system";
    public const string Protection = "protection";
    public const string Network = "network";
    public const string Accounts = "accounts";
    public const string Privacy = "privacy";
    public const string Apps = "apps";
    public const string Browsers = "browsers";

    public static readonly Dictionary<string, string> Labels = new()
    {
        [System] = "Windows & updates",
        [Protection] = "Virus & threat protection",
        [Network] = "Network & remote access",
        [Accounts] = "Accounts & sign-in",
        [Privacy] = "Privacy",
        [Apps] = "Apps & startup",
        [Browsers] = "Browsers",
    };
}
