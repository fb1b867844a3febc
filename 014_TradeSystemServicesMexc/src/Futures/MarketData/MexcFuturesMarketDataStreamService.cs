/*
 * Supplies the futures-specific hooks of the shared MEXC market-data stream service: channel names
 * for trades, depth and klines, parsers for trade and kline payloads, and the order-book
 * synchronizer. The base class decides when these hooks run; this class only names channels and
 * turns JSON into Trade and Candle values. Both parsers catch malformed input and log a warning.
 * The trade parser returns whatever it built before the failure, and the kline parser returns
 * null.
 */
using System.Reactive.Subjects;
using System.Text.Json;
using App.Market.Models;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Chart;
using TradeSystem.Services.Mexc.Common;

namespace TradeSystem.Services.Mexc.Futures.MarketData;

/// <summary>
/// MEXC Futures (Contract) market-data stream.
/// </summary>
public sealed class MexcFuturesMarketDataStreamService(
    IExchangeStreamCoordinator coordinator,
    IOrderBookSnapshotProvider snapshotProvider,
    ILogger<MexcFuturesMarketDataStreamService> logger
) : BaseMexcMarketDataStreamService(coordinator, snapshotProvider, logger)
{
    protected override string MarketTypeLabel => "Futures";

    /// <summary>
    /// Trade and depth channels are a fixed prefix plus the raw symbol value, unlike klines, which
    /// use the configured prefix and suffix.
    /// </summary>
    protected override string GetTradeStreamName(Symbol symbol) => $"deal:{symbol.Value}";

    protected override string GetDepthStreamName(Symbol symbol) => $"depth:{symbol.Value}";

    protected override string GetKlineStreamName(Symbol symbol, ChartTimeFrame timeFrame)
    {
        var interval = timeFrame.ToMexcFuturesInterval();
        // Uses the same prefix and suffix as the kline stream service, but takes its interval from
        // the ChartTimeFrame conversion rather than ToIntervalName.
        return $"{MexcConfig.Streams.KlineStreamPrefix}{symbol.Value}{MexcConfig.Streams.KlineStreamSuffix}{interval}";
    }

    protected override IEnumerable<Trade> DeserializeTrades(Symbol symbol, string json)
    {
        var trades = new List<Trade>();
        var symbolValue = symbol.Value;

        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            // The payload may be a single trade object or an array of trades; any other JSON kind
            // yields an empty list.
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in root.EnumerateArray())
                {
                    var trade = ParseTrade(symbolValue, element);
                    if (trade is not null) trades.Add(trade);
                }
            }
            else if (root.ValueKind == JsonValueKind.Object)
            {
                var trade = ParseTrade(symbolValue, root);
                if (trade is not null) trades.Add(trade);
            }
        }
        catch (Exception ex)
        {
            // If parsing fails partway through an array, the trades already parsed are still
            // returned.
            Logger.LogWarning(ex, "[MEXC Futures] Failed to parse trade payload");
        }

        return trades;
    }

    private static Trade? ParseTrade(string symbolValue, JsonElement element)
    {
        // Missing fields default to zero, while a present field of the wrong type makes the Get
        // call throw, which the caller's catch handles.
        var price = element.TryGetProperty("p", out var p) ? p.GetDecimal() : 0m;
        var qty = element.TryGetProperty("v", out var v) ? v.GetDecimal() : 0m;
        var side = element.TryGetProperty("T", out var t) ? t.GetInt32() : 0;
        var time = element.TryGetProperty("t", out var ts) ? ts.GetInt64() : 0L;

        // A zero price or zero quantity drops the trade, but side and time may still be zero.
        if (price == 0m || qty == 0m) return null;
        return TradeFactory.Create(symbolValue, price, qty, side, time);
    }

    protected override Candle? DeserializeKline(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            // Missing fields become 0 instead of failing, so a payload without t still yields a
            // candle, with time 0.
            var time = root.TryGetProperty("t", out var t) ? t.GetInt64() : 0L;
            var open = root.TryGetProperty("o", out var o) ? o.GetDecimal() : 0m;
            var close = root.TryGetProperty("c", out var c) ? c.GetDecimal() : 0m;
            var high = root.TryGetProperty("h", out var h) ? h.GetDecimal() : 0m;
            var low = root.TryGetProperty("l", out var l) ? l.GetDecimal() : 0m;
            var amount = root.TryGetProperty("a", out var a) ? a.GetDecimal() : 0m;

            // The last argument is false here, while candles from the REST service pass true.
            return new Candle(time, open, high, low, close, amount, false);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[MEXC Futures] Failed to parse kline payload");
            return null;
        }
    }

    /// <summary>
    /// Each call builds a new synchronizer bound to the given symbol's subject and the shared
    /// snapshot provider.
    /// </summary>
    protected override BaseMexcOrderBookSynchronizer CreateOrderBookSynchronizer(
        Symbol symbol,
        Subject<OrderBookUpdate> subject)
        => new MexcFuturesOrderBookSynchronizer(symbol, subject, SnapshotProvider, Logger);
}
