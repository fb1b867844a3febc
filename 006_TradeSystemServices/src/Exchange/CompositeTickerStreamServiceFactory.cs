/*
 * Chooses a ticker stream service by asking each factory in registration order and returning the
 * first non-null result, or null when none matches.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Exchange;

public sealed class CompositeTickerStreamServiceFactory : ITickerStreamServiceFactory
{
    private readonly IReadOnlyList<ITickerStreamServiceFactory> _factories;

    public CompositeTickerStreamServiceFactory(
        IEnumerable<ITickerStreamServiceFactory> factories)
    {
        // The factories are captured once as a list, so every GetService call checks the same
        // order.
        _factories = factories.ToList();
    }

    public ITickerStreamService? GetService(string exchangeId, MarketType marketType)
    {
        foreach (var factory in _factories)
        {
            var service = factory.GetService(exchangeId, marketType);
            if (service != null)
            {
                return service;
            }
        }

        return null;
    }
}
