using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bitget.Common;

namespace TradeSystem.Services.Bitget;

/// <summary>
/// Bitget ticker streams for spot and USDT futures.
/// </summary>
public sealed class BitgetTickerStreamServiceFactory : ITickerStreamServiceFactory
{
    private readonly ITickerStreamService _spotService;
    private readonly ITickerStreamService _futuresService;

    public BitgetTickerStreamServiceFactory(ITickerStreamService spotService, ITickerStreamService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <summary>
    /// Returns null for any other exchange or for a market without a service.
    /// </summary>
    public ITickerStreamService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, BitgetConstants.ExchangeId, StringComparison.OrdinalIgnoreCase))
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
