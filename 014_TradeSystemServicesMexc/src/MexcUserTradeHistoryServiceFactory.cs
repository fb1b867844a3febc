/*
 * Picks MEXC's spot or futures trade history service by market type alone and keeps a fixed list
 * of the services that were supplied.
 */
using System.Collections.Generic;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Mexc;

/// <summary>
/// Maps a <see cref="MarketType"/> to MEXC's trade history service for it.
/// </summary>
public sealed class MexcUserTradeHistoryServiceFactory : IUserTradeHistoryServiceFactory
{
    private readonly IUserTradeHistoryService? _spotService;
    private readonly IUserTradeHistoryService? _futuresService;
    private readonly IReadOnlyList<IUserTradeHistoryService> _available;

    public MexcUserTradeHistoryServiceFactory(
        IUserTradeHistoryService? spotService,
        IUserTradeHistoryService? futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
        // OfType drops the null services and keeps spot before futures, so with only a futures
        // service the list holds one entry.
        _available = new[] { spotService, futuresService }.OfType<IUserTradeHistoryService>().ToList();
    }

    /// <summary>
    /// No exchange id is checked; other market types give null.
    /// </summary>
    public IUserTradeHistoryService? GetService(MarketType marketType)
        => marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };

    public IReadOnlyList<IUserTradeHistoryService> GetAvailableServices()
        => _available;
}
