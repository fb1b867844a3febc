/*
 * Hands out an optional linear closed-PnL service for Futures and null for every other market
 * type.
 */
using TradeSystem.Abstractions.Position;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit;

public sealed class BybitClosedPnlServiceFactory : IClosedPnlServiceFactory
{
    private readonly IClosedPnlService? _linearService;
    private readonly List<IClosedPnlService> _availableServices;

    public BybitClosedPnlServiceFactory(IClosedPnlService? linearService = null)
    {
        _linearService = linearService;
        _availableServices = [];
        // Skipping null keeps the available list free of null entries, so with no argument
        // GetAvailableServices returns an empty list and Futures also resolves to null.
        if (_linearService is not null) _availableServices.Add(_linearService);
    }

    public IClosedPnlService? GetService(MarketType marketType)
    {
        return marketType switch
        {
            MarketType.Futures => _linearService,
            _ => null
        };
    }

    public IReadOnlyList<IClosedPnlService> GetAvailableServices() => _availableServices;
}
