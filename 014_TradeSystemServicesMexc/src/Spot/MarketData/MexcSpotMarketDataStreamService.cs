/*
 * Implements the spot-market version of the MEXC market-data stream service by filling in the
 * overrides its base class declares. It builds the trade, depth and kline stream names for a
 * symbol. It parses raw JSON messages into Trade lists and single Candle values. It also creates a
 * spot order-book synchronizer that shares the injected snapshot provider and logger. Parsing
 * failures are logged as warnings and give back a list or null instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Subjects;
using System.Text.Json;
using App.Market.Models;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Chart;
using TradeSystem.Services.Mexc.Common;

namespace TradeSystem.Services.Mexc.Spot.MarketData
{
    public sealed class MexcSpotMarketDataStreamService : BaseMexcMarketDataStreamService
    {
        protected override string MarketTypeLabel => StringTable.GetString404();
        public MexcSpotMarketDataStreamService(IExchangeStreamCoordinator coordinator, IOrderBookSnapshotProvider snapshotProvider, ILogger<MexcSpotMarketDataStreamService> logger) : base(coordinator, snapshotProvider, logger) { }

        /// <summary>
        /// Trade and depth stream names are a prefix from the string table plus the upper-cased
        /// symbol, so a lower-case symbol such as "btcusdt" maps to the same stream as "BTCUSDT".
        /// </summary>
        protected override string GetTradeStreamName(Symbol symbol) => StringTable.GetString460() + symbol.Value.ToUpperInvariant();
        protected override string GetDepthStreamName(Symbol symbol) => StringTable.GetString461() + symbol.Value.ToUpperInvariant();
        /// <summary>
        /// The kline name is prefix + upper-cased symbol + separator + interval, where the interval
        /// comes from the futures-interval mapping of the time frame.
        /// </summary>
        protected override string GetKlineStreamName(Symbol symbol, ChartTimeFrame timeFrame) { var interval = timeFrame.ToMexcFuturesInterval(); return StringTable.GetString233() + symbol.Value.ToUpperInvariant() + StringTable.GetString234() + interval; }

        /// <summary>
        /// Reads the "data" array of the message and builds one Trade per element, returning an
        /// empty list when that property is missing. The list is returned after the catch, so
        /// trades added before a parse error are still handed back.
        /// </summary>
        protected override IEnumerable<Trade> DeserializeTrades(Symbol symbol, string json)
        {
            var trades = new List<Trade>();
            try { using var doc = JsonDocument.Parse(json); var root = doc.RootElement; if (!root.TryGetProperty(StringTable.GetString462(), out var dataElement)) return trades; var symbolValue = symbol.Value;
                // EnumerateArray throws if "data" is not an array, which lands in the catch below.
                // The buyer-maker flag may arrive as a number or a string, and a missing or
                // unparsable value leaves it at 0.
                foreach (var tradeElement in dataElement.EnumerateArray())
                { var price = tradeElement.TryGetProperty(StringTable.GetString463(), out var p) ? p.GetString() : null; var quantity = tradeElement.TryGetProperty(StringTable.GetString464(), out var q) ? q.GetString() : null; int isBuyerMaker = 0; if (tradeElement.TryGetProperty(StringTable.GetString465(), out var b)) { if (b.ValueKind == JsonValueKind.Number) isBuyerMaker = b.GetInt32(); else if (b.ValueKind == JsonValueKind.String) int.TryParse(b.GetString(), out isBuyerMaker); }
                    // Trade time follows the same number-or-string rule, defaulting to 0
                    // milliseconds.
                    long tradeTimeMs = 0; if (tradeElement.TryGetProperty(StringTable.GetString466(), out var t)) { if (t.ValueKind == JsonValueKind.Number) tradeTimeMs = t.GetInt64(); else if (t.ValueKind == JsonValueKind.String) long.TryParse(t.GetString(), out tradeTimeMs); }
                    // TradeFactory.Create may return null, for example when the price or quantity
                    // is missing, and such trades are dropped rather than added.
                    var tradeData = TradeFactory.Create(symbolValue, price, quantity, isBuyerMaker, tradeTimeMs); if (tradeData != null) trades.Add(tradeData); }
            } catch (Exception ex) { Logger.LogWarning(ex, StringTable.GetString467()); } return trades;
        }

        /// <summary>
        /// Returns null if any of open, high, low, close or volume fails invariant decimal parsing.
        /// A missing or null price field falls back to a string-table default before parsing.
        /// </summary>
        protected override Candle? DeserializeKline(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // ReadInt64 gives 0 for an unparsable value, and a missing field also gives 0, so
                // the candle time becomes 0.
                var closeTimeMs = root.TryGetProperty(StringTable.GetString468(), out var ct) ? ReadInt64(ct) : 0L;
                var openRaw = root.TryGetProperty(StringTable.GetString236(), out var o) ? (o.GetString() ?? StringTable.GetString137()) : StringTable.GetString137();
                var highRaw = root.TryGetProperty(StringTable.GetString238(), out var h) ? (h.GetString() ?? StringTable.GetString137()) : StringTable.GetString137();
                var lowRaw = root.TryGetProperty(StringTable.GetString239(), out var l) ? (l.GetString() ?? StringTable.GetString137()) : StringTable.GetString137();
                var closeRaw = root.TryGetProperty(StringTable.GetString237(), out var c) ? (c.GetString() ?? StringTable.GetString137()) : StringTable.GetString137();
                var volumeRaw = root.TryGetProperty(StringTable.GetString240(), out var v) ? (v.GetString() ?? StringTable.GetString137()) : StringTable.GetString137();
                // Values below 1e12 are taken as seconds already and larger ones as milliseconds.
                // For example, 1_700_000_000_000 becomes 1_700_000_000, while 1_700_000_000 stays
                // as is.
                var openTimeSec = closeTimeMs < 1_000_000_000_000L ? closeTimeMs : closeTimeMs / 1000L;
                if (!decimal.TryParse(openRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var open)) return null;
                if (!decimal.TryParse(highRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var high)) return null;
                if (!decimal.TryParse(lowRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var low)) return null;
                if (!decimal.TryParse(closeRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var close)) return null;
                if (!decimal.TryParse(volumeRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var volume)) return null;
                // Candles built here are always marked as not closed.
                return new Candle(openTimeSec, open, high, low, close, volume, isClosed: false);
            }
            catch (Exception ex) { Logger.LogWarning(ex, StringTable.GetString469()); return null; }
        }

        /// <summary>
        /// The synchronizer publishes into the subject passed in and uses the same snapshot
        /// provider given to this service.
        /// </summary>
        protected override BaseMexcOrderBookSynchronizer CreateOrderBookSynchronizer(Symbol symbol, Subject<OrderBookUpdate> subject) => new SpotOrderBookSynchronizer(symbol, subject, SnapshotProvider, Logger);

        /// <summary>
        /// GetInt64 throws for non-integral or out-of-range numbers, and DeserializeKline's catch
        /// turns that into null. Strings are parsed with NumberStyles.Any, and any other kind
        /// yields 0.
        /// </summary>
        private static long ReadInt64(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number) return element.GetInt64();
            if (element.ValueKind == JsonValueKind.String && long.TryParse(element.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)) return value;
            return 0L;
        }
    }
}
