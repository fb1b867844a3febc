using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TradeSystem;

public static class Program
{
    /// <summary>
    /// Builds the composition, starts the parts that run by themselves and runs until Ctrl+C or the end of standard
    /// input, then stops them.
    /// </summary>
    public static async Task<int> Main()
    {
        await using var composition = new Composition(ExchangeEndpoints.FromEnvironment());
        var logger = composition.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(Program).FullName!);

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        _ = Task.Run(() =>
        {
            while (Console.In.ReadLine() is not null) { }
            stop.TrySetResult();
        });

        await composition.StartAsync();
        logger.LogInformation("TradeSystem is running; Ctrl+C or the end of input stops it");
        await stop.Task;
        logger.LogInformation("Stopping");
        await composition.StopAsync();
        logger.LogInformation("Stopped");
        return 0;
    }
}
