using System.Collections.Generic;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Mexc;

/// <summary>
/// Maps a ("mexc", <see cref="MarketType"/>) pair to the matching kline REST service instance.
/// A market whose service is not built is passed as null and resolves to null.
/// </summary>
public sealed class MexcKlineRestServiceFactory : IKlineRestServiceFactory
{
    private readonly IKlineRestService? _spotService;
    private readonly IKlineRestService? _futuresService;

    public MexcKlineRestServiceFactory(
        IKlineRestService? spotService,
        IKlineRestService? futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    public IKlineRestService? GetService(string exchangeId, MarketType marketType)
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
