using System.Collections.Generic;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.KuCoin;

/// <summary>
/// Maps a <see cref="MarketType"/> to the matching user trade history service instance.
/// </summary>
public sealed class KuCoinUserTradeHistoryServiceFactory : IUserTradeHistoryServiceFactory
{
    private readonly IUserTradeHistoryService _spotService;
    private readonly IUserTradeHistoryService _futuresService;
    private readonly IReadOnlyList<IUserTradeHistoryService> _available;

    /// <summary>
    /// Creates the factory with the per-market-type services it dispatches and the
    /// list returned by <see cref="GetAvailableServices"/>.
    /// </summary>
    public KuCoinUserTradeHistoryServiceFactory(
        IUserTradeHistoryService spotService,
        IUserTradeHistoryService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
        // Built once here so GetAvailableServices returns the same list instance on every call,
        // spot first.
        _available = [spotService, futuresService];
    }

    /// <inheritdoc />
    public IUserTradeHistoryService? GetService(MarketType marketType)
        => marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };

    /// <inheritdoc />
    public IReadOnlyList<IUserTradeHistoryService> GetAvailableServices()
        => _available;
}
