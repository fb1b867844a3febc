using System.Collections.Generic;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Mexc;

/// <summary>
/// Maps a ("mexc", <see cref="MarketType"/>) pair to the matching kline stream service instance.
/// A market whose service is not built is passed as null and resolves to null.
/// </summary>
public sealed class MexcKlineStreamServiceFactory : IKlineStreamServiceFactory
{
    private readonly IKlineStreamService? _spotService;
    private readonly IKlineStreamService? _futuresService;

    public MexcKlineStreamServiceFactory(
        IKlineStreamService? spotService,
        IKlineStreamService? futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    public IKlineStreamService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, ExchangeIds.Mexc, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }
}
