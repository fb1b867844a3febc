using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bitget.Common;

namespace TradeSystem.Services.Bitget;

/// <summary>
/// Bitget screener kline stream: USDT futures only, the margin line that BitgetKlineStreamService serves.
/// </summary>
public sealed class BitgetKlineStreamServiceFactory : IKlineStreamServiceFactory
{
    private readonly IKlineStreamService _futuresService;

    public BitgetKlineStreamServiceFactory(IKlineStreamService futuresService)
    {
        _futuresService = futuresService;
    }

    /// <summary>
    /// Returns null for any other exchange or for a market without a service.
    /// </summary>
    public IKlineStreamService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, BitgetConstants.ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return marketType switch
        {
            MarketType.Futures => _futuresService,
            _ => null
        };
    }
}
