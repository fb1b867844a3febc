/*
 * Keeps one bulk OKX WebSocket subscription to the tickers channel in step with the symbol set
 * that the subscriber tracker resolves, and republishes each parsed ticker push on an observable.
 * The tracker is given ApplySymbols as its callback. ApplySymbols maps every symbol's stream key
 * to the same OnMessage handler, creates the subscription for the first non-empty set, updates it
 * afterwards and disposes it when the set becomes empty. OnMessage parses the first data element
 * into a TickerData and emits it as a one-item list. _activeSymbols and _bulkSubscription are
 * shared between ApplySymbols, LogMessageRate and Dispose under _subscriptionLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.Constants;
using TradeSystem.Services.Okx.Streams;

namespace TradeSystem.Services.Okx.Common.MarketData;

/// <summary>
/// OKX специфичный сервис стриминга тикеров 24ч через WebSocket
/// </summary>
public sealed class OkxTickerStreamService : ITickerStreamService, IDisposable
{
    private const string TickersChannel = "tickers";

    /// <summary>
    /// Backs Stream; it is completed and disposed in Dispose.
    /// </summary>
    private readonly Subject<IReadOnlyList<TickerData>> _subject = new();
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly string _instIdSuffix;
    private readonly ILogger<OkxTickerStreamService> _logger;
    private readonly object _subscriptionLock = new();
    private readonly SymbolSubscriberTracker _tracker;
    /// <summary>
    /// Created once in the constructor, so every stream key built in ApplySymbols points at the
    /// same delegate instance.
    /// </summary>
    private readonly Action<string> _onMessageHandler;
    /// <summary>
    /// ApplySymbols replaces this set rather than changing it in place. Every read and write is
    /// done under _subscriptionLock.
    /// </summary>
    private HashSet<string> _activeSymbols = new(StringComparer.OrdinalIgnoreCase);
    private IBulkSubscription? _bulkSubscription;
    /// <summary>
    /// Incremented with Interlocked for each successfully parsed ticker; LogMessageRate compares it
    /// against _lastReportedMessageCount.
    /// </summary>
    private long _messageCount;
    private DateTime _lastReportTime = DateTime.UtcNow;
    private long _lastReportedMessageCount;

    public string ExchangeId => OkxExchangeProtocol.Instance.ExchangeId;
    public MarketType MarketType { get; }

    public IObservable<IReadOnlyList<TickerData>> Stream => _subject;

    public OkxTickerStreamService(
        IExchangeStreamCoordinator coordinator,
        MarketType marketType,
        string instIdSuffix,
        ILogger<OkxTickerStreamService> logger)
    {
        _coordinator = coordinator;
        MarketType = marketType;
        _instIdSuffix = instIdSuffix ?? string.Empty;
        _logger = logger;
        _onMessageHandler = OnMessage;
        _tracker = new SymbolSubscriberTracker(ApplySymbols);
    }

    public ITickerSymbolSubscription RegisterSubscriber() => _tracker.Register();

    private void ApplySymbols(IReadOnlyCollection<string> resolved)
    {
        lock (_subscriptionLock)
        {
            // Case-insensitive, so "btc-usdt" and "BTC-USDT" count as one symbol and duplicates
            // collapse.
            var newSymbols = new HashSet<string>(resolved, StringComparer.OrdinalIgnoreCase);

            // Used for the log only. Active {A,B} and new {B,C} give +1 and -1.
            var added = newSymbols.Count(s => !_activeSymbols.Contains(s));
            var removed = _activeSymbols.Count(s => !newSymbols.Contains(s));

            _logger.LogInformation(
                "[{MarketType}] Ticker symbols: subscribers={Subscribers}, was={Old}, now={New}, +{Added}, -{Removed}",
                MarketType,
                _tracker.SubscriberCount,
                _activeSymbols.Count,
                newSymbols.Count,
                added,
                removed);

            // An empty set drops the subscription entirely instead of sending an empty update.
            if (newSymbols.Count == 0)
            {
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
            }
            else
            {
                var dict = new Dictionary<string, Action<string>>(newSymbols.Count);
                foreach (var symbol in newSymbols)
                {
                    // The full key map is rebuilt on every call, so Update receives the whole
                    // desired set rather than a diff.
                    dict[OkxExchangeProtocol.BuildStreamKey(TickersChannel, symbol)] =
                        _onMessageHandler;
                }

                if (_bulkSubscription is null)
                {
                    _bulkSubscription = _coordinator.SubscribeMany(dict);
                }
                else
                {
                    _bulkSubscription.Update(dict);
                }
            }

            // Assigned last, so the log above reports the previous count as "was".
            _activeSymbols = newSymbols;
        }
    }

    private void OnMessage(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            JsonElement dataArray;
            // A push may be a bare array or an object carrying a data property; anything else is
            // ignored.
            if (root.ValueKind == JsonValueKind.Array)
            {
                dataArray = root;
            }
            else if (!root.TryGetProperty(ExchangeKeys.Data, out dataArray))
            {
                return;
            }

            if (dataArray.ValueKind != JsonValueKind.Array || dataArray.GetArrayLength() == 0)
            {
                return;
            }

            // Only the first element is read; any further elements in the same push are not
            // emitted.
            var dto = JsonSerializer.Deserialize<TickerPayload>(dataArray[0]);
            if (dto is null)
            {
                return;
            }

            var ticker = ParseTickerDto(dto);
            if (ticker is null)
            {
                return;
            }

            // Counted only after a ticker parses, so ignored or failed messages do not affect the
            // reported rate.
            Interlocked.Increment(ref _messageCount);
            LogMessageRate();

            _subject.OnNext([ticker]);
        }
        catch (JsonException ex)
        {
            // Both handlers log and swallow the exception, so one bad message does not escape the
            // handler.
            _logger.LogWarning(ex, "[{MarketType}] Some parsing error in streams message", MarketType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{MarketType}] Error during message processing", MarketType);
        }
    }

    /// <summary>
    /// Логирование скорости обработки сообщений (каждые 10 секунд)
    /// </summary>
    private void LogMessageRate()
    {
        var now = DateTime.UtcNow;
        var timeSinceLastReport = (now - _lastReportTime).TotalSeconds;

        // Reports at most once per ten seconds. 250 messages over 10.4 s log 24/sec, because the
        // cast truncates 24.04.
        if (timeSinceLastReport < 10.0)
        {
            return;
        }

        var currentCount = Interlocked.Read(ref _messageCount);
        var messagesInPeriod = currentCount - _lastReportedMessageCount;
        var messagesPerSecond = (int)(messagesInPeriod / timeSinceLastReport);

        _lastReportedMessageCount = currentCount;
        _lastReportTime = now;

        int symbolsCount;
        int subscribersCount = _tracker.SubscriberCount;

        // The symbol count is taken under the lock because ApplySymbols swaps _activeSymbols.
        lock (_subscriptionLock)
        {
            symbolsCount = _activeSymbols.Count;
        }

        _logger.LogInformation(
            "[{MarketType}] Messages/sec: {Rate}, total={TotalCount}, symbols: {SymbolsCount}, subscribers: {SubscribersCount}",
            MarketType,
            messagesPerSecond,
            currentCount,
            symbolsCount,
            subscribersCount);
    }

    private static TickerData? ParseTickerDto(TickerPayload dto)
    {
        if (dto is null || string.IsNullOrEmpty(dto.InstId))
        {
            return null;
        }

        // The TryParse results are ignored, so a missing or unparsable field becomes 0.
        // NumberStyles.Any also accepts currency symbols and thousands separators.
        decimal.TryParse(dto.Last, NumberStyles.Any, CultureInfo.InvariantCulture, out var last);
        decimal.TryParse(dto.Open24h, NumberStyles.Any, CultureInfo.InvariantCulture, out var open24h);
        decimal.TryParse(dto.High24h, NumberStyles.Any, CultureInfo.InvariantCulture, out var high24h);
        decimal.TryParse(dto.Low24h, NumberStyles.Any, CultureInfo.InvariantCulture, out var low24h);
        decimal.TryParse(dto.VolCcy24h, NumberStyles.Any, CultureInfo.InvariantCulture, out var turnover24h);
        decimal.TryParse(dto.BidPx, NumberStyles.Any, CultureInfo.InvariantCulture, out var bidPx);
        decimal.TryParse(dto.AskPx, NumberStyles.Any, CultureInfo.InvariantCulture, out var askPx);

        var priceChangePercent = 0m;
        // A zero or negative open leaves the change at 0 and avoids division by zero. With open
        // 100 and last 105 the result is 5.
        if (open24h > 0)
        {
            priceChangePercent = (last - open24h) / open24h * 100;
        }

        return new TickerData(
            dto.InstId,
            last,
            priceChangePercent,
            0,
            turnover24h,
            high24h,
            low24h,
            bidPx,
            askPx,
            OkxExchangeProtocol.Instance.ExchangeId);
    }

    public void Dispose()
    {
        _logger.LogInformation("[{MarketType}] Stopping ticker stream", MarketType);

        // Takes the same lock as ApplySymbols, so a concurrent symbol change cannot recreate the
        // subscription while it is being torn down.
        lock (_subscriptionLock)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
            _activeSymbols.Clear();
        }

        // Observers receive completion before the subject is disposed.
        _subject.OnCompleted();
        _subject.Dispose();
    }

    /// <summary>
    /// OKX тикер 24ч необработанный.
    /// </summary>
    private sealed class TickerPayload
    {
        /// <summary>
        /// Fields stay as raw strings; ParseTickerDto converts them with the invariant culture.
        /// </summary>
        [JsonPropertyName("instId")]
        public string? InstId { get; set; }

        [JsonPropertyName("last")]
        public string? Last { get; set; }

        [JsonPropertyName("open24h")]
        public string? Open24h { get; set; }

        [JsonPropertyName("high24h")]
        public string? High24h { get; set; }

        [JsonPropertyName("low24h")]
        public string? Low24h { get; set; }

        [JsonPropertyName("volCcy24h")]
        public string? VolCcy24h { get; set; }

        [JsonPropertyName("bidPx")]
        public string? BidPx { get; set; }

        [JsonPropertyName("askPx")]
        public string? AskPx { get; set; }
    }
}
