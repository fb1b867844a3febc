using System.Collections.Generic;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Mexc;

/// <summary>
/// Maps a ("mexc", <see cref="MarketType"/>) pair to the matching ticker stream service instance.
/// A market whose service is not built is passed as null and resolves to null.
/// </summary>
public sealed class MexcTickerStreamServiceFactory : ITickerStreamServiceFactory
{
    private readonly ITickerStreamService? _spotService;
    private readonly ITickerStreamService? _futuresService;

    public MexcTickerStreamServiceFactory(
        ITickerStreamService? spotService,
        ITickerStreamService? futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    public ITickerStreamService? GetService(string exchangeId, MarketType marketType)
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
