/*
 * Streams 24-hour ticker updates for one market type from a shared exchange coordinator and
 * republishes them as TickerData on an Rx subject. A SymbolSubscriberTracker calls
 * OnSymbolsChanged with the full set of required symbols. That method then creates, updates or
 * drops one bulk subscription whose entries all route raw JSON to OnMessage. OnMessage maps the
 * first payload element, counts it for periodic rate logging and pushes it to observers. _lock
 * guards the bulk subscription and the symbol set, which Dispose tears down before completing the
 * stream.
 */
using System.Globalization;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Bitget.Common.MarketData;

/// <summary>
/// Bitget 24h 티커 실시간 스트림 서비스.
/// </summary>
public sealed class BitgetTickerStreamService : ITickerStreamService, IDisposable
{
    private const string Channel = "ticker";

    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly string _instType;
    private readonly ILogger<BitgetTickerStreamService> _logger;
    private readonly SymbolSubscriberTracker _tracker;
    /// <summary>
    /// Created once in the constructor so that every subscription entry and every Update share the
    /// same delegate instance.
    /// </summary>
    private readonly Action<string> _onMessage;
    private readonly Subject<IReadOnlyList<TickerData>> _subject = new();
    private readonly object _lock = new();

    /// <summary>
    /// Replaced as a whole on each symbol change, never edited in place. Read and written under
    /// _lock.
    /// </summary>
    private HashSet<string> _currentSymbols = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null whenever no symbols are required. The first non-empty set creates it, and later sets
    /// update it.
    /// </summary>
    private IBulkSubscription? _bulkSub;
    private long _msgCount = 0;
    private long _lastReportedMsgCount = 0;
    private DateTime _lastReportedTime = DateTime.UtcNow;

    /// <inheritdoc />
    public string ExchangeId => StringCache.GetText2();

    /// <inheritdoc />
    public MarketType MarketType { get; }

    /// <inheritdoc />
    public IObservable<IReadOnlyList<TickerData>> Stream => _subject;

    public BitgetTickerStreamService(
        IExchangeStreamCoordinator coordinator,
        MarketType marketType,
        string instType,
        ILogger<BitgetTickerStreamService> logger)
    {
        _coordinator = coordinator;
        MarketType = marketType;
        _instType = instType;
        _logger = logger;
        _onMessage = OnMessage;
        _tracker = new SymbolSubscriberTracker(OnSymbolsChanged);
    }

    /// <inheritdoc />
    public ITickerSymbolSubscription RegisterSubscriber() => _tracker.Register();

    private void OnSymbolsChanged(IReadOnlyCollection<string> required)
    {
        // The case-insensitive set collapses symbols that differ only in case, so "btcusdt" and
        // "BTCUSDT" produce one subscription key.
        var requiredSet = new HashSet<string>(required, StringComparer.OrdinalIgnoreCase);

        lock (_lock)
        {
            // These counts are only logged. The subscription below always receives the full
            // required set, not a diff.
            var toAdd = requiredSet.Count(s => !_currentSymbols.Contains(s));
            var toRemove = _currentSymbols.Count(s => !requiredSet.Contains(s));
            _logger.LogInformation(
                "{MarketType} 티커 구독: subscribers={Subscribers}, current={Current}, required={Required}, add={Add}, remove={Remove}",
                MarketType, _tracker.SubscriberCount, _currentSymbols.Count, requiredSet.Count, toAdd, toRemove);

            if (requiredSet.Count == 0)
            {
                _bulkSub?.Dispose();
                _bulkSub = null;
            }
            else
            {
                var entries = new Dictionary<string, Action<string>>(requiredSet.Count);
                foreach (var symbol in requiredSet)
                {
                    // Each key joins instType, channel and symbol with the same cached separator,
                    // and every key maps to the one shared handler.
                    entries[$"{_instType}{StringCache.GetText73()}{Channel}{StringCache.GetText73()}{symbol}"] = _onMessage;
                }

                if (_bulkSub == null)
                {
                    _bulkSub = _coordinator.SubscribeMany(entries);
                }
                else
                {
                    // Update is handed the complete current set, never only the additions.
                    _bulkSub.Update(entries);
                }
            }

            _currentSymbols = requiredSet;
        }
    }

    private void OnMessage(string rawJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;

            if (!root.TryGetProperty(StringCache.GetText169(), out var dataElement))
                return;

            // A missing, non-array or empty data element is ignored. Only element 0 of a non-empty
            // array is read.
            if (dataElement.ValueKind != JsonValueKind.Array || dataElement.GetArrayLength() == 0)
                return;

            var tickerDto = JsonSerializer.Deserialize<TickerPayload>(dataElement[0]);
            var ticker = MapToTickerData(tickerDto);
            if (ticker == null)
                return;

            Interlocked.Increment(ref _msgCount);
            CheckAndReportMetrics();
            // Each push carries a one-element list. Exceptions thrown by observers during OnNext
            // end up in the general catch below.
            _subject.OnNext([ticker]);
        }
        catch (JsonException ex)
        {
            // Malformed JSON is logged as a warning and the message is dropped. Other failures are
            // logged as errors, so no exception reaches the caller.
            _logger.LogWarning(ex, StringCache.GetText213(), MarketType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, StringCache.GetText214(), MarketType);
        }
    }

    private void CheckAndReportMetrics()
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastReportedTime).TotalSeconds;
        // Reports at most once per 10 seconds; earlier calls return without changing any state.
        if (elapsed < 10)
            return;

        var currentCount = Interlocked.Read(ref _msgCount);
        // The rate is the number of messages since the last report divided by elapsed seconds,
        // truncated. For example, 250 messages over 12.5 s gives 20.
        var recentMessagePerSec = (int)((currentCount - _lastReportedMsgCount) / elapsed);

        _lastReportedMsgCount = currentCount;
        _lastReportedTime = now;

        int activeSubscribers;
        int activeSymbols;

        // The symbol count is read under _lock because OnSymbolsChanged replaces the set under the
        // same lock.
        lock (_lock)
        {
            activeSymbols = _currentSymbols.Count;
        }

        activeSubscribers = _tracker.SubscriberCount;

        _logger.LogInformation(StringCache.GetText215(),
            MarketType, recentMessagePerSec, currentCount, activeSymbols, activeSubscribers);
    }

    private static TickerData? MapToTickerData(TickerPayload? t)
    {
        if (t == null || string.IsNullOrEmpty(t.InstId))
            return null;

        // Any missing or unparsable field becomes 0 rather than rejecting the ticker; only a
        // missing instId rejects it.
        TryParseDecimal(t.LastPr, out var lastPr);
        TryParseDecimal(t.Change24h, out var change24h);
        TryParseDecimal(t.QuoteVolume, out var volumeQuote24h);
        TryParseDecimal(t.High24h, out var high24h);
        TryParseDecimal(t.Low24h, out var low24h);
        TryParseDecimal(t.BidPr, out var bestBid);
        TryParseDecimal(t.AskPr, out var bestAsk);
        // The ratio is scaled to percent, so 0.0125 becomes 1.25.
        var changeRatePercent = change24h * 100m;

        return new TickerData(
            symbol: t.InstId,
            lastPrice: lastPr,
            priceChangePercent: changeRatePercent,
            tradeCount: 0,
            quoteVolume: volumeQuote24h,
            highPrice: high24h,
            lowPrice: low24h,
            bidPrice: bestBid,
            askPrice: bestAsk,
            StringCache.GetText168());

    }

    private static void TryParseDecimal(string? value, out decimal result)
    {
        // Returns nothing, unlike the mappers' helpers. result stays 0 on empty input, and
        // TryParse also writes 0 on failure.
        result = 0;
        if (!string.IsNullOrEmpty(value))
            decimal.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>Bitget 티커 메시지 파싱용 DTO.</summary>
    private sealed class TickerPayload
    {
        [JsonPropertyName("instId")]
        public string? InstId { get; set; }

        [JsonPropertyName("lastPr")]
        public string? LastPr { get; set; }

        [JsonPropertyName("change24h")]
        public string? Change24h { get; set; }

        [JsonPropertyName("quoteVolume")]
        public string? QuoteVolume { get; set; }

        [JsonPropertyName("high24h")]
        public string? High24h { get; set; }

        [JsonPropertyName("low24h")]
        public string? Low24h { get; set; }

        [JsonPropertyName("bidPr")]
        public string? BidPr { get; set; }

        [JsonPropertyName("askPr")]
        public string? AskPr { get; set; }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _logger.LogInformation(StringCache.GetText216(), MarketType);
        // The subscription and symbol set are cleared under _lock before the subject completes, so
        // observers get OnCompleted only after teardown.
        lock (_lock)
        {
            _bulkSub?.Dispose();
            _bulkSub = null;
            _currentSymbols.Clear();
        }
        _subject.OnCompleted();
        _subject.Dispose();
    }
}
