/*
 * Sends requests to the account API through one shared HttpClient and returns each answer as a
 * JsonObject. GetAsync and PostAsync pass to SendAsync, which adds the bearer token from
 * Session.Current when there is one, serializes a body with Json's rules and parses the reply.
 * Error statuses become ApiException carrying the server's error code and message.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using SollaLin.Core;

namespace SollaLin.Account;

/// <summary>Calls the SollaLin account API (AppInfo.ApiBase) with the signed-in device's token.</summary>
public static class ApiClient
{
    /// <summary>
    /// One client for the whole process, reused by every call.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // A call running past 30 seconds throws instead of hanging.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("SollaLin", AppInfo.Version));
        return client;
    }

    public static Task<JsonObject> GetAsync(string path) => SendAsync(HttpMethod.Get, path);

    public static Task<JsonObject> PostAsync(string path, object body) => SendAsync(HttpMethod.Post, path, body);

    /// <summary>An error answer throws ApiException with the server's code and message; an empty answer is an empty object.</summary>
    public static async Task<JsonObject> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, AppInfo.ApiBase + path);
        // Read on each request, so signing in or out takes effect on the next call.
        if (Session.Current?.Token is { Length: > 0 } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");

        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        JsonNode? node = null;
        // A body that isn't JSON leaves node null instead of failing.
        try { node = text.Length > 0 ? JsonNode.Parse(text) : null; }
        catch (System.Text.Json.JsonException) { /* not JSON: only the status says anything */ }

        if (!response.IsSuccessStatusCode)
        {
            // Example: a 401 with {"error":{"code":"unauthorized"}} throws Code "unauthorized"; a
            // 502 with an HTML page throws "http_502".
            var error = node?["error"];
            throw new ApiException(
                error?["code"]?.GetValue<string>() ?? "http_" + (int)response.StatusCode,
                error?["message"]?.GetValue<string>() ?? $"The SollaLin server answered {(int)response.StatusCode} {response.ReasonPhrase}.",
                node);
        }
        // A JSON array or plain value in a successful answer also becomes an empty object.
        return node as JsonObject ?? new JsonObject();
    }
}
