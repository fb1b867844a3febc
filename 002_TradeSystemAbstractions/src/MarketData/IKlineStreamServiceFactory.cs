/*
 * Returns the kline stream service for an exchange and market type.
 */
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.MarketData;

public interface IKlineStreamServiceFactory
{
    IKlineStreamService GetService(string exchangeId, MarketType marketType);
}
