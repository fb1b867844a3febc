/*
 * Hands out the Bybit trade-history service for a market type, holding an optional spot service
 * and an optional linear service supplied at construction. The available list is built once and
 * contains only the non-null services, spot before linear.
 */
using System.Collections.Generic;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit;

public sealed class BybitUserTradeHistoryServiceFactory : IUserTradeHistoryServiceFactory
{
    private readonly IUserTradeHistoryService _spotService;
    private readonly IUserTradeHistoryService _linearService;
    private readonly List<IUserTradeHistoryService> _availableServices;

    public BybitUserTradeHistoryServiceFactory(
        IUserTradeHistoryService spotService = null,
        IUserTradeHistoryService linearService = null)
    {
        _spotService = spotService;
        _linearService = linearService;
        _availableServices = new List<IUserTradeHistoryService>();
        if (_spotService != null)
        {
            _availableServices.Add(_spotService);
        }
        if (_linearService != null)
        {
            _availableServices.Add(_linearService);
        }
    }

    /// <summary>
    /// Futures maps to the linear service; a service that was not supplied, or any other market
    /// type, yields null.
    /// </summary>
    public IUserTradeHistoryService GetService(MarketType marketType)
    {
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _linearService,
            _ => null
        };
    }

    /// <summary>
    /// Returns the same list instance on every call; it is empty when neither service was given.
    /// </summary>
    public IReadOnlyList<IUserTradeHistoryService> GetAvailableServices()
    {
        return _availableServices;
    }
}
