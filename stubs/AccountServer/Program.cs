// Stand-in for SollaLin's account server and the Pwned Passwords range API: runs AccountServer on
// 127.0.0.1 until Enter or Ctrl+C.
namespace SollaLin.Stubs;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: AccountServer.exe PORT [DATA.json]");
            return 2;
        }
        var data = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
        using var server = new AccountServer(data);
        server.Start(port);
        Console.WriteLine($"Account server on {server.BaseUrl}");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
