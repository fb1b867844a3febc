/*
 * Starts and stops the program's composition under test and checks two things. The first is that
 * starting brings up the external-screener listener and the auto execution that answers trading
 * intents, and stopping halts both. The second is that every use case the composition registers
 * can be built from its service container.
 */
using Microsoft.Extensions.DependencyInjection;
using TradeSystem.Abstractions.ExternalScreener;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.ExternalScreener;
using TradeSystem.UseCases.Trading;
using static TradeSystem.Tests.ServiceTestSupport;

namespace TradeSystem.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Composition_starts_its_running_parts_and_stops_them()
    {
        await using var host = TestHost.Create();
        var listener = host.Get<ExternalScreenerListener>();
        var intents = host.Get<ITradingIntentService>();
        var results = new List<OrderExecutionResultWithIntent>();
        using var subscription = intents.SubscribeToResults(r => { lock (results) results.Add(r); });
        // The exchange name matches no connector, yet auto execution still sends one result back
        // for the intent; the test counts answers, not whether the order succeeded.
        var intent = new OrderIntent(new Instrument("NoSuchExchange", "BTCUSDT", MarketType.Spot, 2, 4, "BTC", "USDT"),
            new Price(100m), new Quantity(1m), OrderSide.Buy, OrderType.Limit, TimeInForce.GTC, OrderIntentSource.OrderBook);

        await host.Composition.StartAsync();
        // StartAsync returning does not mean the listener is up, so its status is polled.
        await Eventually(() => listener.Status == ExternalScreenerListenerStatus.Listening, "the external-screener listener to listen");
        intents.PublishIntent(intent);
        await Eventually(() => { lock (results) return results.Count == 1; }, "auto execution to answer the intent");

        await host.Composition.StopAsync();
        Assert.Equal(ExternalScreenerListenerStatus.Stopped, listener.Status);
        // A second publish after stop must bring no second result.
        intents.PublishIntent(intent);
        // An absence can only be checked after some wait; 500 ms gives a late result time to
        // arrive before the count is checked.
        await Task.Delay(500);
        lock (results) Assert.Single(results);
    }

    [Fact]
    public async Task Composition_resolves_every_use_case_it_registers()
    {
        await using var host = TestHost.Create();
        var registered = host.Get<IServiceProviderIsService>();
        // Scans the exported types of the assembly holding TradingUseCases for concrete classes
        // whose names end in UseCase or UseCases, keeping those the container reports as
        // registered.
        var useCases = typeof(TradingUseCases).Assembly.GetExportedTypes()
            .Where(t => t.IsClass && !t.IsAbstract && (t.Name.EndsWith("UseCase") || t.Name.EndsWith("UseCases")))
            .Where(registered.IsService)
            .ToList();

        // The floor stops the test passing vacuously: if the scan or the registration check found
        // almost nothing, Assert.All over an empty list would succeed.
        Assert.True(useCases.Count > 40, $"only {useCases.Count} use cases registered");
        Assert.All(useCases, t => Assert.NotNull(host.Composition.Services.GetRequiredService(t)));
    }
}
