/*
 * Streams kline updates for one exchange and market; subscribers register, then choose their
 * symbol-timeframe pairs.
 */
using TradeSystem.Core.Common;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.MarketData;

public interface IKlineStreamService
{
    string ExchangeId { get; }
    MarketType MarketType { get; }

    IObservable<KlineUpdate> Stream { get; }

    IKlineSubscription RegisterSubscriber();
}
