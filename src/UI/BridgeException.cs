namespace SollaLin.UI;

/// <summary>Error raised while handling a UI request; carries a code the page can show nicely.</summary>
public sealed class BridgeException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Kept apart from the message so the page can match on it.
    /// </summary>
    public string Code { get; } = code;
}
