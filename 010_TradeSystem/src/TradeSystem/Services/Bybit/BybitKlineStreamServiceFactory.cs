/*
 * Picks one of two injected kline stream services once the exchange id matches "Bybit" with case
 * ignored. Spot gives the spot stream, Futures gives the linear stream, and any other input gives
 * null. The factory keeps no state beyond the two references set in its constructor.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit;

public sealed class BybitKlineStreamServiceFactory : IKlineStreamServiceFactory
{
    public const string ExchangeId = "Bybit";

    private readonly IKlineStreamService _spotService;
    private readonly IKlineStreamService _linearService;

    public BybitKlineStreamServiceFactory(
        IKlineStreamService spotService,
        IKlineStreamService linearService)
    {
        _spotService = spotService;
        _linearService = linearService;
    }

    public IKlineStreamService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _linearService,
            _ => null
        };
    }
}
