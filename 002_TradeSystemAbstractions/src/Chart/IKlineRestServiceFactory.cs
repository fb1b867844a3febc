/*
 * Returns the kline REST service for an exchange and market type.
 */
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Chart;

public interface IKlineRestServiceFactory
{
    IKlineRestService GetService(string exchangeId, MarketType marketType);
}
