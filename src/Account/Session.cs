using SollaLin.Core;

namespace SollaLin.Account;

/// <summary>The account as the server last described it.</summary>
public sealed class AccountUser
{
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>Plan and expiry (Unix seconds) exactly as the account server issued them.</summary>
public sealed record Claims(string Plan, long Expires);

/// <summary>The signed-in device's session, kept in DataDir\session.json between runs.</summary>
public sealed class Session
{
    private static readonly object Gate = new();
    private static Session? _current;
    private static bool _loaded;

    private static string FilePath => AppInfo.DataFile("session.json");

    public string Token { get; set; } = "";
    public int DeviceId { get; set; }
    public AccountUser? User { get; set; }
    public string Plan { get; set; } = "free";
    public long Expires { get; set; }
    public DateTime? LastRefreshed { get; set; }

    /// <summary>The saved session, or null when signed out.</summary>
    public static Session? Current
    {
        get
        {
            lock (Gate)
            {
                if (!_loaded) { _current = Json.ReadFile<Session>(FilePath); _loaded = true; }
                return _current;
            }
        }
    }

    public static bool SignedIn => Current is { Token.Length: > 0 };

    /// <summary>Pro is what the server's claims say and nothing else.</summary>
    public static bool IsPro => VerifiedClaims()?.Plan == "pro";

    /// <summary>Null when signed out or when the claims have expired and need a refresh from the server.</summary>
    public static Claims? VerifiedClaims()
    {
        var s = Current;
        if (s is not { Token.Length: > 0 } || s.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        return new Claims(s.Plan, s.Expires);
    }

    /// <summary>Saves a new or refreshed session, or forgets it (null).</summary>
    internal static void Set(Session? session)
    {
        lock (Gate)
        {
            _current = session;
            _loaded = true;
            if (session is null) File.Delete(FilePath);
            else Json.WriteFile(FilePath, session);
        }
    }
}
