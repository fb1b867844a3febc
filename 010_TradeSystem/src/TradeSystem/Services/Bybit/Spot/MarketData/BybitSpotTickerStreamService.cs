/*
 * Keeps one bulk WebSocket subscription in step with the symbol set that SymbolSubscriberTracker
 * reports, and republishes Bybit spot tickers on an Rx subject. For each symbol the tracker
 * callback maps a ticker topic and a 50-level orderbook topic, both routed to OnMessage, and
 * opens, updates or disposes the coordinator subscription under _sync. Orderbook messages only
 * refresh the shared _topOfBook cache of best bid and ask. Ticker messages become TickerData
 * stamped with that cached quote, so bid and ask read 0 until an orderbook update for the symbol
 * has arrived. Dispose tears down the subscription and completes the stream.
 */
namespace TradeSystem.Services.Bybit.Spot.MarketData;

using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using App.Text;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

/// <summary>
/// Bybit spot market ticker stream — delivers TickerData (price, 24h%, turnover, high/low, bid/ask) for the subscribed Spot symbols.
/// </summary>
public sealed class BybitSpotTickerStreamService : ITickerStreamService, IDisposable
{
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly ILogger<BybitSpotTickerStreamService> _logger;
    public string ExchangeId { get; } = "Bybit";
    public MarketType MarketType { get; } = MarketType.Spot;
    public IObservable<IReadOnlyList<TickerData>> Stream => _stream;
    /// <summary>
    /// OnNext runs on whatever thread invokes the message handler, and each emission is a
    /// one-element list.
    /// </summary>
    private readonly Subject<IReadOnlyList<TickerData>> _stream = new();
    /// <summary>
    /// Guards _subscription and _symbols, which OnSymbolsChanged, LogStatsIfDue and Dispose all
    /// touch.
    /// </summary>
    private readonly object _sync = new();
    private readonly SymbolSubscriberTracker _tracker;
    /// <summary>
    /// This delegate is built once in the constructor, so every topic entry in the subscription map
    /// shares the same instance.
    /// </summary>
    private readonly Action<string> _messageHandler;
    private IBulkSubscription? _subscription;
    /// <summary>
    /// Case-insensitive, and replaced wholesale rather than mutated when the symbol set changes.
    /// </summary>
    private HashSet<string> _symbols = new(StringComparer.OrdinalIgnoreCase);
    private long _tickerMessages;
    private long _orderbookMessages;
    /// <summary>
    /// These are snapshots of the counters at the last stats log; the logged rates are computed
    /// from the deltas against them.
    /// </summary>
    private long _lastTickerMessages;
    private long _lastOrderbookMessages;
    /// <summary>
    /// This uses the default case-sensitive comparer, unlike _symbols, so ticker lookups only hit
    /// when both message kinds spell the symbol identically.
    /// </summary>
    private readonly ConcurrentDictionary<string, (decimal Bid, decimal Ask)> _topOfBook = new();
    private DateTime _lastStatsTime = DateTime.UtcNow;
    public BybitSpotTickerStreamService(IExchangeStreamCoordinator coordinator, ILogger<BybitSpotTickerStreamService> logger)
    {
        _coordinator = coordinator;
        _logger = logger;
        _messageHandler = OnMessage;
        _tracker = new(OnSymbolsChanged);
    }
    public ITickerSymbolSubscription RegisterSubscriber() => _tracker.Register();
    private void OnSymbolsChanged(IReadOnlyCollection<string> symbols)
    {
        HashSet<string> next = new(symbols, StringComparer.OrdinalIgnoreCase);
        lock (_sync)
        {
            // These added and removed counts feed only the log line.
            int added = next.Count(symbol => !_symbols.Contains(symbol));
            int removed = _symbols.Count(symbol => !next.Contains(symbol));
            _logger.LogInformation("[Bybit.Spot] Subscribers: {Subs}, Total: {Total}, Prev: {Prev}, New: {Added}, Removed: {Removed}", _tracker.SubscriberCount, _symbols.Count, next.Count, added, removed);
            // An empty set drops the whole subscription, and the next non-empty set creates a
            // fresh one through SubscribeMany.
            if (next.Count == 0)
            {
                _subscription?.Dispose();
                _subscription = null;
            }
            else
            {
                // There are two topics per symbol. For example, {BTCUSDT, ETHUSDT} yields
                // tickers.BTCUSDT, orderbook.50.BTCUSDT, tickers.ETHUSDT and orderbook.50.ETHUSDT.
                Dictionary<string, Action<string>> topics = new(next.Count * 2);
                foreach (string symbol in next)
                {
                    topics[$"tickers.{symbol}"] = _messageHandler;
                    topics[$"orderbook.50.{symbol}"] = _messageHandler;
                }

                if (_subscription == null)
                {
                    _subscription = _coordinator.SubscribeMany(topics);
                }
                else
                {
                    // The full topic map is passed on every change, not a diff.
                    _subscription.Update(topics);
                }
            }

            _symbols = next;
        }
    }
    /// <summary>
    /// Dispatches by topic prefix. A message without the topic property, with a null topic or with
    /// an unknown prefix is dropped silently. Exceptions are logged and swallowed, so a bad message
    /// never escapes into the caller of the handler.
    /// </summary>
    private void OnMessage(string message)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(message);
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty(StringTable.GetString18(), out var topicElement))
            {
                return;
            }

            string? topic = topicElement.GetString();
            if (topic == null)
            {
                return;
            }

            // The prefix match is ordinal and therefore case-sensitive.
            if (topic.StartsWith("tickers.", StringComparison.Ordinal))
            {
                HandleTicker(root);
            }
            else
            {
                if (!topic.StartsWith("orderbook.50.", StringComparison.Ordinal))
                {
                    return;
                }

                HandleOrderbook(root);
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[Bybit.Spot] WS parse error");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Bybit.Spot] WS error");
        }
    }
    private void HandleTicker(JsonElement root)
    {
        if (!root.TryGetProperty(StringTable.GetString68(), out var data))
        {
            return;
        }

        TickerPayload? payload = JsonSerializer.Deserialize<TickerPayload>(data);
        TickerData? ticker = MapTicker(payload);
        if (ticker == null)
        {
            return;
        }

        // Only tickers that mapped successfully are counted. Stats are checked only on this path,
        // so no stats are logged while tickers are not arriving.
        Interlocked.Increment(ref _tickerMessages);
        LogStatsIfDue();
        _stream.OnNext(new TickerData[1] { ticker });
    }
    private void HandleOrderbook(JsonElement root)
    {
        if (!root.TryGetProperty(StringTable.GetString68(), out var data))
        {
            return;
        }

        // A missing, non-string or empty symbol discards the update.
        if (!data.TryGetProperty(StringTable.GetString69(), out var symbolElement) || symbolElement.GetString() is not { Length: > 0 } symbol)
        {
            return;
        }

        decimal bid = 0m;
        decimal ask = 0m;
        // Only the first level of each side is read, taking the first element of that level as the
        // price string. A failed parse sets the side to 0.
        if (data.TryGetProperty(StringTable.GetString70(), out var bids) && bids.GetArrayLength() > 0)
        {
            JsonElement bestBid = bids[0];
            if (bestBid.GetArrayLength() > 0)
            {
                decimal.TryParse(bestBid[0].GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out bid);
            }
        }

        if (data.TryGetProperty(StringTable.GetString71(), out var asks) && asks.GetArrayLength() > 0)
        {
            JsonElement bestAsk = asks[0];
            if (bestAsk.GetArrayLength() > 0)
            {
                decimal.TryParse(bestAsk[0].GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out ask);
            }
        }

        // An update is stored when at least one side parsed to a nonzero value. A side that is 0
        // keeps its cached value: cached (100, 101) plus an update with no bids and ask 101.5
        // gives (100, 101.5). A new symbol with only bid 100 is stored as (100, 0).
        if (!(bid == 0m) || !(ask == 0m))
        {
            _topOfBook.AddOrUpdate(symbol, _ => (bid, ask), (_, existing) => ((bid > 0m) ? bid : existing.Bid, (ask > 0m) ? ask : existing.Ask));
            // Counts only the orderbook updates that actually changed the cache.
            Interlocked.Increment(ref _orderbookMessages);
        }
    }
    private void LogStatsIfDue()
    {
        DateTime utcNow = DateTime.UtcNow;
        double totalSeconds = (utcNow - _lastStatsTime).TotalSeconds;
        // Logs at most once per 10-second window, measured from the previous log.
        if (!(totalSeconds < 10.0))
        {
            long tickerTotal = Interlocked.Read(ref _tickerMessages);
            long orderbookTotal = Interlocked.Read(ref _orderbookMessages);
            // The rate is the delta divided by the elapsed seconds, truncated by the cast: 523 new
            // tickers over 10.4 s gives 50.
            int tickerRate = (int)((tickerTotal - _lastTickerMessages) / totalSeconds);
            int orderbookRate = (int)((orderbookTotal - _lastOrderbookMessages) / totalSeconds);
            _lastTickerMessages = tickerTotal;
            _lastOrderbookMessages = orderbookTotal;
            _lastStatsTime = utcNow;
            int subscriberCount = _tracker.SubscriberCount;
            int symbolCount;
            lock (_sync)
            {
                symbolCount = _symbols.Count;
            }

            _logger.LogInformation("[Bybit.Spot] Sec/s: ticker={TickerRate} ob={ObRate} msgs/s ({TotalTicker} tickers, {TotalOb} ob total) | subs: {Subs}, symbols: {Symbols}, depth: {Depth}", tickerRate, orderbookRate, tickerTotal, orderbookTotal, symbolCount, _topOfBook.Count, subscriberCount);
        }
    }
    /// <summary>
    /// Returns null without a symbol, and in that case HandleTicker publishes nothing. Each
    /// unparseable field becomes 0.
    /// </summary>
    private TickerData? MapTicker(TickerPayload? payload)
    {
        if (payload == null || string.IsNullOrEmpty(payload.Symbol))
        {
            return null;
        }

        decimal.TryParse(payload.LastPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal lastPrice);
        decimal.TryParse(payload.Price24hPcnt, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal changeFraction);
        decimal.TryParse(payload.Turnover24h, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal turnover);
        decimal.TryParse(payload.HighPrice24h, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal highPrice);
        decimal.TryParse(payload.LowPrice24h, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal lowPrice);
        // Bybit sends the 24h change as a fraction, so "0.0235" becomes 2.35.
        decimal priceChangePercent = changeFraction * 100m;
        decimal bestBid = 0m;
        decimal bestAsk = 0m;
        if (_topOfBook.TryGetValue(payload.Symbol, out var value))
        {
            bestBid = value.Bid;
            bestAsk = value.Ask;
        }

        return new TickerData(payload.Symbol, lastPrice, priceChangePercent, 0L, turnover, highPrice, lowPrice, bestBid, bestAsk, StringTable.GetString13());
    }
    /// <summary>
    /// The subscription is disposed under _sync so it cannot race OnSymbolsChanged. The subject is
    /// completed before it is disposed so observers receive OnCompleted.
    /// </summary>
    public void Dispose()
    {
        _logger.LogInformation("[Bybit.Spot] Disposing");
        lock (_sync)
        {
            _subscription?.Dispose();
            _subscription = null;
            _symbols.Clear();
        }

        _topOfBook.Clear();
        _stream.OnCompleted();
        _stream.Dispose();
    }

    /// <summary>
    /// All fields arrive as strings and are parsed with the invariant culture in MapTicker.
    /// </summary>
    private sealed class TickerPayload
    {
        [JsonPropertyName("symbol")]
        public string? Symbol { get; set; }

        [JsonPropertyName("lastPrice")]
        public string? LastPrice { get; set; }

        [JsonPropertyName("price24hPcnt")]
        public string? Price24hPcnt { get; set; }

        [JsonPropertyName("turnover24h")]
        public string? Turnover24h { get; set; }

        [JsonPropertyName("highPrice24h")]
        public string? HighPrice24h { get; set; }

        [JsonPropertyName("lowPrice24h")]
        public string? LowPrice24h { get; set; }
    }
}
