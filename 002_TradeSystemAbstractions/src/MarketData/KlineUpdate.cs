/*
 * Immutable kline update for one exchange, market type, symbol and timeframe, carrying open,
 * close, high and low prices, quote volume and an optional trade count. The constructor stores
 * each argument as given without validation, so the code that builds an update decides whether the
 * prices are consistent with each other.
 */
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Апдейт kline-стрима по паре exchange+market+symbol+timeframe. Поля вычисляются
/// per-биржу при маппинге обертки. <c>QuoteVolume</c> — USDT-объём за период;
/// <c>TradeCount</c> — число сделок (если биржа отдаёт).
/// </summary>
public sealed class KlineUpdate
{
    public string ExchangeId { get; }
    public MarketType MarketType { get; }
    public string Symbol { get; }
    public ScreenerTimeFrame TimeFrame { get; }
    public decimal OpenPrice { get; }
    public decimal ClosePrice { get; }
    public decimal HighPrice { get; }
    public decimal LowPrice { get; }
    public decimal QuoteVolume { get; }
    public long? TradeCount { get; }

    /// <summary>
    /// Close comes second, before high and low, so positional callers must pass open, close, high,
    /// low in that order.
    /// </summary>
    public KlineUpdate(
        string exchangeId,
        MarketType marketType,
        string symbol,
        ScreenerTimeFrame timeFrame,
        decimal openPrice,
        decimal closePrice,
        decimal highPrice,
        decimal lowPrice,
        decimal quoteVolume,
        long? tradeCount)
    {
        ExchangeId = exchangeId;
        MarketType = marketType;
        Symbol = symbol;
        TimeFrame = timeFrame;
        OpenPrice = openPrice;
        ClosePrice = closePrice;
        HighPrice = highPrice;
        LowPrice = lowPrice;
        QuoteVolume = quoteVolume;
        TradeCount = tradeCount;
    }
}
