// Stand-in for SollaLin's account server (the account API of shared/HOST.md) and the Pwned Passwords
// range API, on HttpListener bound to 127.0.0.1. Accounts, breaches, the offered release and the
// breached passwords come from a data file; devices, tokens, scans and prefs live in memory.
// Every account's plan is "free": only SetPlan, called by code hosting the server, changes that.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SollaLin.Stubs;

public sealed class AccountServer : IDisposable
{
    private sealed class Device
    {
        public int Id;
        public string Email = "", Name = "", Token = "";
        public DateTime LastSeen;
    }

    private readonly JsonObject _data;
    private readonly HttpListener _listener = new();
    private readonly List<Device> _devices = [];
    private readonly Dictionary<string, string> _plans = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private int _nextDevice = 1;

    /// <summary>What signed-in clients sent, by account email: the last scans and prefs.</summary>
    public Dictionary<string, List<JsonObject>> Scans { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, JsonObject> Prefs { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string BaseUrl { get; private set; } = "";

    public AccountServer(string dataFile) => _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();

    public void Start(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Not reachable over HTTP: a test hosting the server grants Pro here.</summary>
    public void SetPlan(string email, string plan)
    {
        lock (_gate) _plans[email] = plan;
    }

    private string PlanOf(string email)
    {
        lock (_gate) return _plans.TryGetValue(email, out var plan) ? plan : "free";
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath.TrimEnd('/');
        int status;
        object body;
        try
        {
            string text;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) text = await reader.ReadToEndAsync();
            var input = text.Length > 0 ? JsonNode.Parse(text) as JsonObject ?? [] : [];
            (status, body) = Route(req.HttpMethod, path, input, req.Headers["Authorization"]);
        }
        catch (Exception ex) { (status, body) = Error(400, "bad_request", ex.Message); }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {path} -> {status}");
        try
        {
            var bytes = Encoding.UTF8.GetBytes(body as string ?? JsonSerializer.Serialize(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = body is string ? path.StartsWith("/range/") ? "text/plain" : "text/html; charset=utf-8" : "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch { /* the client went away */ }
    }

    private static (int, object) Error(int status, string code, string message, JsonObject? extra = null)
    {
        var body = extra ?? [];
        body["error"] = new JsonObject { ["code"] = code, ["message"] = message };
        return (status, body);
    }

    private (int, object) Route(string method, string path, JsonObject input, string? auth)
    {
        if (method == "GET" && path.StartsWith("/range/")) return (200, Range(path.Substring("/range/".Length)));
        if (method == "POST" && path == "/api/v1/auth/login") return Login(input);
        if (!path.StartsWith("/api/")) return (200, $"<!doctype html><title>SollaLin</title><h1>SollaLin</h1><p>{WebUtility.HtmlEncode(path)}</p>");

        Device? device;
        lock (_gate) device = _devices.FirstOrDefault(d => auth == "Bearer " + d.Token);
        if (device is null) return Error(401, "unauthorized", "Please sign in again.");
        device.LastSeen = DateTime.UtcNow;
        var email = device.Email;

        switch (method, path)
        {
            case ("POST", "/api/v1/auth/logout"):
                lock (_gate) _devices.Remove(device);
                return (200, new JsonObject());
            case ("POST", "/api/v1/auth/handoff"):
                var target = input["target"]?.GetValue<string>() ?? "";
                return (200, new JsonObject { ["url"] = $"{BaseUrl}/account/{Uri.EscapeDataString(target)}?handoff={NewToken()}" });
            case ("GET", "/api/v1/account"):
                var account = AccountOf(email)!;
                var answer = Claims(account);
                answer["latest_release"] = _data["latest_release"]?.DeepClone();
                return (200, answer);
            case ("POST", "/api/v1/scans"):
                lock (_gate) (Scans.TryGetValue(email, out var list) ? list : Scans[email] = []).Add(input);
                return (200, new JsonObject());
            case ("PUT", "/api/v1/prefs"):
                lock (_gate) Prefs[email] = input;
                return (200, new JsonObject());
            case ("GET", "/api/v1/breaches"):
                return (200, Breaches(email));
            case ("POST", "/api/v1/breaches/check"):
                return PlanOf(email) == "pro" ? (200, Breaches(email)) : Error(403, "pro_required", "Breach monitoring is part of SollaLin Pro.");
            case ("GET", "/api/v1/devices"):
                lock (_gate)
                    return (200, new JsonObject { ["devices"] = new JsonArray(_devices.Where(d => d.Email == email).Select(d => (JsonNode)DeviceJson(d, device)).ToArray()) });
        }
        if (method == "DELETE" && path.StartsWith("/api/v1/devices/") && int.TryParse(path.Substring("/api/v1/devices/".Length), out var id))
        {
            lock (_gate)
                if (_devices.RemoveAll(d => d.Id == id && d.Email == email) == 0) return Error(404, "not_found", "That device isn't on your account.");
            return (200, new JsonObject());
        }
        return Error(404, "not_found", "No such API.");
    }

    private (int, object) Login(JsonObject input)
    {
        var email = input["email"]?.GetValue<string>() ?? "";
        var account = AccountOf(email);
        if (account is null || account["password"]?.GetValue<string>() != (input["password"]?.GetValue<string>() ?? ""))
            return Error(401, "bad_credentials", "That email and password don't match an account.");
        var code = input["code"]?.GetValue<string>();
        if (account["code"]?.GetValue<string>() is { } expected && code != expected)
            return Error(401, "code_required", string.IsNullOrEmpty(code) ? "Enter the sign-in code we sent to your email." : "That sign-in code isn't right.");
        email = account["email"]!.GetValue<string>();

        lock (_gate)
        {
            if (input["replace_device_id"]?.GetValue<int>() is { } replace)
                _devices.RemoveAll(d => d.Id == replace && d.Email == email);
            var mine = _devices.Where(d => d.Email == email).ToList();
            var limit = _data["device_limit"]?.GetValue<int>() ?? 3;
            if (mine.Count >= limit)
                return Error(403, "device_limit", $"Your account is signed in on {limit} devices already. Sign out of one to use SollaLin here.",
                    new JsonObject { ["devices"] = new JsonArray(mine.Select(d => (JsonNode)DeviceJson(d, null)).ToArray()) });
            var device = new Device
            {
                Id = _nextDevice++, Email = email, Name = input["device_name"]?.GetValue<string>() ?? "PC", Token = NewToken(), LastSeen = DateTime.UtcNow,
            };
            _devices.Add(device);
            var answer = Claims(account);
            answer["token"] = device.Token;
            answer["device_id"] = device.Id;
            return (200, answer);
        }
    }

    /// <summary>user, plan and expires: the claims a client keeps, valid for 30 days until its next refresh.</summary>
    private JsonObject Claims(JsonObject account)
    {
        var email = account["email"]!.GetValue<string>();
        return new JsonObject
        {
            ["user"] = new JsonObject { ["email"] = email, ["name"] = account["name"]?.GetValue<string>() ?? "" },
            ["plan"] = PlanOf(email),
            ["expires"] = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
        };
    }

    private JsonObject? AccountOf(string email) =>
        (_data["accounts"] as JsonArray ?? []).OfType<JsonObject>()
            .FirstOrDefault(a => string.Equals(a["email"]?.GetValue<string>(), email, StringComparison.OrdinalIgnoreCase));

    private JsonObject Breaches(string email)
    {
        var list = _data["breaches"]?[email] as JsonArray ?? [];
        return new JsonObject
        {
            ["emails"] = new JsonArray(new JsonObject { ["email"] = email, ["breach_count"] = list.Count, ["breaches"] = list.DeepClone() }),
        };
    }

    private static JsonObject DeviceJson(Device d, Device? current) => new()
    {
        ["id"] = d.Id, ["name"] = d.Name, ["last_seen"] = d.LastSeen, ["current"] = d == current,
    };

    /// <summary>SUFFIX:COUNT for every listed password whose SHA-1 starts with the five hex characters asked for.</summary>
    private string Range(string prefix)
    {
        var lines = new StringBuilder();
        foreach (var entry in (_data["pwned_passwords"] as JsonArray ?? []).OfType<JsonObject>())
        {
            using var sha = SHA1.Create();
            var hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(entry["password"]!.GetValue<string>()))).Replace("-", "");
            if (hex.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                lines.Append(hex.Substring(5)).Append(':').Append(entry["count"]!.GetValue<int>()).Append("\r\n");
        }
        return lines.ToString();
    }

    private static string NewToken()
    {
        var bytes = new byte[24];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    public void Dispose()
    {
        try { _listener.Close(); } catch { /* already closed */ }
    }
}
