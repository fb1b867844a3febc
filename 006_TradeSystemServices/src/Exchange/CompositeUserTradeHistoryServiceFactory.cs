/*
 * Combines trade-history factories: a lookup by market type returns the first non-null service in
 * factory order, while GetAvailableServices concatenates all factories' services.
 */
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Exchange;

public sealed class CompositeUserTradeHistoryServiceFactory : IUserTradeHistoryServiceFactory
{
    private readonly IReadOnlyList<IUserTradeHistoryServiceFactory> _factories;

    public CompositeUserTradeHistoryServiceFactory(IEnumerable<IUserTradeHistoryServiceFactory> factories)
    {
        _factories = factories.ToList();
    }

    public IUserTradeHistoryService? GetService(MarketType marketType)
    {
        foreach (var factory in _factories)
        {
            var service = factory.GetService(marketType);
            if (service != null)
            {
                return service;
            }
        }

        return null;
    }

    public IReadOnlyList<IUserTradeHistoryService> GetAvailableServices()
    {
        var services = new List<IUserTradeHistoryService>();
        foreach (var factory in _factories)
        {
            // The results are concatenated in factory order with no deduplication, so a service
            // offered by two factories appears twice.
            services.AddRange(factory.GetAvailableServices());
        }

        return services;
    }
}
