using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Composition_builds_starts_and_stops()
    {
        await using var composition = new Composition(new ExchangeEndpoints());
        Assert.NotNull(composition.Services.GetRequiredService<ILoggerFactory>());
        await composition.StartAsync();
        await composition.StopAsync();
    }

    [Fact]
    public void Endpoint_setting_rejects_a_malformed_entry()
    {
        Assert.Throws<FormatException>(() => ExchangeEndpoints.Parse("no-equals-sign"));
    }
}
