using System.Text.Json.Nodes;

namespace SollaLin.Account;

/// <summary>An error answer from the account server: its code, its message, and the whole body (device_limit lists the devices in it).</summary>
public sealed class ApiException(string code, string message, JsonNode? body) : Exception(message)
{
    public string Code { get; } = code;
    public JsonNode? Body { get; } = body;
}
