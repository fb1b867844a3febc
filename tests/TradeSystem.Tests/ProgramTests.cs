using Microsoft.Extensions.DependencyInjection;
using TradeSystem.UseCases.Trading;

namespace TradeSystem.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Composition_starts_its_running_parts_and_stops_them()
    {
        await using var host = TestHost.Create();
        await host.Composition.StartAsync();
        await host.Composition.StopAsync();
    }

    [Fact]
    public async Task Composition_resolves_every_use_case_it_registers()
    {
        await using var host = TestHost.Create();
        var registered = host.Get<IServiceProviderIsService>();
        var useCases = typeof(TradingUseCases).Assembly.GetExportedTypes()
            .Where(t => t.IsClass && !t.IsAbstract && (t.Name.EndsWith("UseCase") || t.Name.EndsWith("UseCases")))
            .Where(registered.IsService)
            .ToList();

        Assert.True(useCases.Count > 40, $"only {useCases.Count} use cases registered");
        Assert.All(useCases, t => Assert.NotNull(host.Composition.Services.GetRequiredService(t)));
    }

    [Fact]
    public void Endpoint_setting_overrides_an_entry_and_refuses_unknown_or_malformed_ones()
    {
        Assert.Equal("http://127.0.0.1:1/x", ExchangeEndpoints.Parse("aster.spot.rest=http://127.0.0.1:1/x")["aster.spot.rest"]);
        Assert.Throws<ArgumentException>(() => ExchangeEndpoints.Parse("no.such.endpoint=http://127.0.0.1:1"));
        Assert.Throws<FormatException>(() => ExchangeEndpoints.Parse("no-equals-sign"));
    }
}
