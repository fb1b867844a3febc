// Stand-in for the exchanges' REST/WebSocket servers and the personal-account (Strapi) server, used by tests and manual runs.
// Usage: dotnet run --project stubs/StandInServer -- scenario.json [port]
namespace StandInServer;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length is < 1 or > 2 || (args.Length == 2 && !int.TryParse(args[1], out _)))
        {
            Console.Error.WriteLine("usage: StandInServer scenario.json [port]");
            return 2;
        }
        var scenario = Scenario.Load(args[0]);
        var port = args.Length == 2 ? int.Parse(args[1]) : 0;

        await using var server = new LoopbackServer(scenario, port) { Log = line => Console.WriteLine(line) };
        server.Start();
        Console.WriteLine($"Stand-in listening on {server.BaseUrl} (WebSocket {server.WsBaseUrl}); Ctrl+C or end of input stops it.");

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        _ = Task.Run(() =>
        {
            while (Console.In.ReadLine() is not null) { }
            stop.TrySetResult();
        });
        await stop.Task;
        return 0;
    }
}
