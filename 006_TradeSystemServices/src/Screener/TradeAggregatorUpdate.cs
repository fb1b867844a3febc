/*
 * Immutable message pairing exchange id, market type, symbol and timeframe with an OpenWindow
 * snapshot. The aggregator sends one with an empty window per timeframe on subscribe, then one
 * after each trade that changes a window.
 */
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Screener;

/// <summary>
/// Сообщение, которое TradeAggregator передаёт в
/// `TradeAggregator.Subscribe(...)` onUpdate callback.
/// </summary>
public readonly struct TradeAggregatorUpdate {
    public TradeAggregatorUpdate(
        string exchangeId,
        MarketType marketType,
        string symbol,
        ScreenerTimeFrame timeFrame,
        OpenWindow window) {
        ExchangeId = exchangeId;
        MarketType = marketType;
        Symbol = symbol;
        TimeFrame = timeFrame;
        Window = window;
    }

    public string ExchangeId { get; }
    public MarketType MarketType { get; }
    public string Symbol { get; }
    public ScreenerTimeFrame TimeFrame { get; }
    public OpenWindow Window { get; }
}
