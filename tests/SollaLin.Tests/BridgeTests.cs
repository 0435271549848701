using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using SollaLin.UI;

namespace SollaLin.Tests;

/// <summary>
/// Runs the real MainForm and Bridge on a UI thread of their own, with the WebView2 stand-in's
/// loopback server in between, and posts page messages to it as the page's script does. One window
/// serves the whole run: Mono's WinForms runs one UI thread per process well, not one after another.
/// </summary>
public sealed class BridgeHost
{
    private static readonly Lazy<BridgeHost> Instance = new(() => new BridgeHost());

    public static BridgeHost Shared => Instance.Value;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly Thread _ui;
    private MainForm? _form;
    private int _nextId;

    public string Base { get; }

    private BridgeHost()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Base = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        Environment.SetEnvironmentVariable("WEBVIEW2_PORT", ((IPEndPoint)probe.LocalEndpoint).Port.ToString());
        probe.Stop();
        // "true" stands for the browser: the test itself plays the page.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER", "true");
        var ready = new ManualResetEventSlim();
        _ui = new Thread(() =>
        {
            _form = new MainForm(startHidden: false);
            _form.Shown += (_, _) => ready.Set();
            Application.Run(_form);
        }) { IsBackground = true };
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        Assert.True(ready.Wait(TimeSpan.FromSeconds(30)), "The window didn't open.");
    }

    /// <summary>Runs work on the window's UI thread, as its event handlers run; null when it doesn't come back in 30 seconds.</summary>
    public object? OnUiThread(Func<object> work)
    {
        var call = _form!.BeginInvoke(work);
        return call.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)) ? _form.EndInvoke(call) : null;
    }

    /// <summary>Posts {id, method, params} as the page does and waits for the reply with that id.</summary>
    public async Task<JsonObject> CallAsync(string method, object? parameters = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        var body = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = JsonNode.Parse(Core.Json.Serialize(parameters ?? new { })) };
        var deadline = DateTime.UtcNow.AddSeconds(60);
        long cursor;
        // The loopback server comes up once the form has loaded; until then the page can't reach it.
        while (true)
        {
            try
            {
                cursor = JsonNode.Parse(await Http.GetStringAsync(Base + "/__webview/poll?after=-1"))!["cursor"]!.GetValue<long>();
                break;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline) { await Task.Delay(200); }
        }
        using (var post = new HttpRequestMessage(HttpMethod.Post, Base + "/__webview/post") { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") })
        {
            post.Headers.Add("X-Page", "/index.html");
            (await Http.SendAsync(post)).EnsureSuccessStatusCode();
        }
        while (DateTime.UtcNow < deadline)
        {
            var answer = JsonNode.Parse(await Http.GetStringAsync(Base + "/__webview/poll?after=" + cursor))!;
            cursor = answer["cursor"]!.GetValue<long>();
            if (answer["messages"]!.AsArray().OfType<JsonObject>().FirstOrDefault(m => m["id"]?.GetValue<int>() == id) is { } reply) return reply;
        }
        throw new TimeoutException("No reply to " + method);
    }
}

public class BridgeTests
{
    [Fact]
    public async Task Page_request_reaches_bridge_through_the_window_and_comes_back()
    {
        var host = BridgeHost.Shared;

        var state = await host.CallAsync("app.state");
        Assert.True(state["ok"]!.GetValue<bool>());
        Assert.Equal(Core.AppInfo.Version, state["data"]!["appVersion"]!.GetValue<string>());
        Assert.False(state["data"]!["signedIn"]!.GetValue<bool>());

        var unknown = await host.CallAsync("no.such.method");
        Assert.False(unknown["ok"]!.GetValue<bool>());
        Assert.Equal("unknown_method", unknown["error"]!["code"]!.GetValue<string>());
    }

    [Fact]
    public void Proc_run_returns_on_the_window_thread()
    {
        // Elevated, SollaLin applies fixes that run Windows' tools through Proc.Run on this thread.
        var result = (Core.ProcResult?)BridgeHost.Shared.OnUiThread(() => Core.Proc.Run("/bin/sh", ["-c", "sleep 1; echo ran; exit 3"], TimeSpan.FromSeconds(10)));
        Assert.Equal(("ran", 3), (result?.Output.Trim(), result?.ExitCode));
    }
}
