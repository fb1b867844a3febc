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
        Assert.NotNull(host.Get<TradingUseCases>());
        await host.Composition.StopAsync();
    }

    [Fact]
    public void Endpoint_setting_overrides_an_entry_and_refuses_unknown_or_malformed_ones()
    {
        Assert.Equal("http://127.0.0.1:1/x", ExchangeEndpoints.Parse("aster.spot.rest=http://127.0.0.1:1/x")["aster.spot.rest"]);
        Assert.Throws<ArgumentException>(() => ExchangeEndpoints.Parse("no.such.endpoint=http://127.0.0.1:1"));
        Assert.Throws<FormatException>(() => ExchangeEndpoints.Parse("no-equals-sign"));
    }
}
