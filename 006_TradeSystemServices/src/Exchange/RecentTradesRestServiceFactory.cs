/*
 * Picks the recent-trades REST service for an exchange and market type from the injected set,
 * scanning in registration order so the first match wins.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Exchange;

public sealed class RecentTradesRestServiceFactory : IRecentTradesRestServiceFactory
{
    private readonly IReadOnlyList<IRecentTradesRestService> _services;

    public RecentTradesRestServiceFactory(IEnumerable<IRecentTradesRestService> services)
    {
        // Materialized once so each lookup indexes a fixed list rather than re-enumerating the
        // injected sequence.
        _services = services.ToList();
    }

    public IRecentTradesRestService? GetService(string exchangeId, MarketType marketType)
    {
        for (var i = 0; i < _services.Count; i++)
        {
            var service = _services[i];
            // The exchange id matches regardless of case, so "Binance" finds a service reporting
            // "binance"; no match yields null.
            if (service.MarketType == marketType
                && string.Equals(service.ExchangeId, exchangeId, StringComparison.OrdinalIgnoreCase))
            {
                return service;
            }
        }

        return null;
    }
}
