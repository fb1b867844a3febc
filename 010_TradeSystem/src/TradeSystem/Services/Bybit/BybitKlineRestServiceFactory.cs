/*
 * Selects a REST kline service from two injected instances by exchange id and market type. Spot
 * maps to the spot service and Futures to the linear one. Anything else, including an id other
 * than "Bybit" compared without case, returns null.
 */
using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit;

public sealed class BybitKlineRestServiceFactory : IKlineRestServiceFactory
{
    public const string ExchangeId = "Bybit";

    private readonly IKlineRestService _spotService;
    private readonly IKlineRestService _linearService;

    public BybitKlineRestServiceFactory(
        IKlineRestService spotService,
        IKlineRestService linearService)
    {
        _spotService = spotService;
        _linearService = linearService;
    }

    public IKlineRestService? GetService(string exchangeId, MarketType marketType)
    {
        // The exchange check runs first, so a wrong id returns null whatever the market type.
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
