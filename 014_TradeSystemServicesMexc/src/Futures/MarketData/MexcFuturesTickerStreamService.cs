/*
 * Streams live futures tickers over WebSocket, keeping one ticker channel per symbol that any
 * registered subscriber wants. Subscribers register through a tracker, which reports the merged
 * symbol set to OnAggregatedSymbolsChanged; that method rebuilds the full topic map and either
 * opens one bulk subscription through the coordinator or updates the existing one. Each message on
 * any topic goes to OnRawMessage, which parses and converts it and pushes a one-item list to
 * Stream.
 */
using System.Net.WebSockets;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using System.Reactive.Subjects;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Mexc.Futures.MarketData;

/// <summary>
/// Стрим tickers для фьючерсов MEXC — по одному каналу tickers на каждый символ
/// из агрегированного списка подписчиков, все каналы идут через <see cref="IExchangeStreamCoordinator"/>.
/// </summary>
public sealed class MexcFuturesTickerStreamService : ITickerStreamService, IDisposable
{
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly ILogger<MexcFuturesTickerStreamService> _logger;
    private readonly Subject<IReadOnlyList<TickerData>> _recordSubject = new();
    /// <summary>
    /// Guards _subscription and _subscribedSymbols across rebuilds, stats reads and Dispose.
    /// </summary>
    private readonly object _gate = new();
    private readonly SymbolSubscriberTracker _tracker;
    /// <summary>
    /// Created once so the same delegate instance is attached to every topic on every rebuild.
    /// </summary>
    private readonly Action<string> _onMessageCallback;

    private IBulkSubscription? _subscription;
    /// <summary>
    /// Case-insensitive, so symbols differing only in letter case count as one; the whole set is
    /// replaced, not edited, on each change.
    /// </summary>
    private HashSet<string> _subscribedSymbols = new(StringComparer.OrdinalIgnoreCase);

    // Счётчики для агрегированного лога — каждое сообщение не логируется
    private long _messageCount;
    /// <summary>
    /// Starts at construction, so the first summary appears only once StatsInterval has passed
    /// since then and a message has arrived.
    /// </summary>
    private DateTime _lastStatsUtc = DateTime.UtcNow;
    private long _lastStatsCount;

    /// <inheritdoc />
    public string ExchangeId => ExchangeIds.Mexc;

    /// <inheritdoc />
    public MarketType MarketType => MarketType.Futures;

    /// <inheritdoc />
    public IObservable<IReadOnlyList<TickerData>> Stream => _recordSubject;

    public MexcFuturesTickerStreamService(IExchangeStreamCoordinator coordinator, ILogger<MexcFuturesTickerStreamService> logger)
    {
        _coordinator = coordinator;
        _logger = logger;
        _onMessageCallback = OnRawMessage;
        // The tracker receives the rebuild callback here; registrations and their disposal drive
        // the subscription changes.
        _tracker = new SymbolSubscriberTracker(OnAggregatedSymbolsChanged);
    }

    /// <inheritdoc />
    public ITickerSymbolSubscription RegisterSubscriber() => _tracker.Register();

    /// <summary>
    /// Пересобирает групповую подписку под агрегированный список: для каждого символа
    /// создаётся свой канал, все идут в одну bulk-команду. Пустой список снимает подписку.
    /// </summary>
    private void OnAggregatedSymbolsChanged(IReadOnlyCollection<string> aggregated)
    {
        // Built outside the lock with the same comparer, so "abc" and "ABC" in the aggregate
        // collapse into one topic.
        HashSet<string> next = new(aggregated, StringComparer.OrdinalIgnoreCase);

        lock (_gate)
        {
            // added and removed feed only the log line; the topic map below is rebuilt in full
            // regardless.
            int added = next.Count(symbol => !_subscribedSymbols.Contains(symbol));
            int removed = _subscribedSymbols.Count(symbol => !next.Contains(symbol));
            // The aggregate figure is the previous symbol count, logged before the set is swapped.
            _logger.LogInformation(
                "[MEXC Futures][BULK] Агрегированный список изменился: подписчиков={Subscribers}, агрегат={Aggregated}, символов={Symbols}, добавлено={Added}, удалено={Removed}",
                _tracker.SubscriberCount, _subscribedSymbols.Count, next.Count, added, removed);

            // With no symbols wanted, the bulk subscription is disposed and cleared, so the next
            // non-empty set creates a new one.
            if (next.Count == 0)
            {
                _subscription?.Dispose();
                _subscription = null;
            }
            else
            {
                Dictionary<string, Action<string>> topics = new(next.Count);
                foreach (string symbol in next)
                {
                    // The key is the channel prefix followed by the symbol; all topics share one
                    // callback, so the symbol is read back from the payload.
                    topics[MexcFuturesConstants.Channels.Ticker + symbol] = _onMessageCallback;
                }

                if (_subscription == null)
                {
                    _subscription = _coordinator.SubscribeMany(topics);
                }
                else
                {
                    // An existing subscription receives the complete new map, not a diff.
                    _subscription.Update(topics);
                }
            }

            // Swapped last, inside the lock, so stats readers see the set that matches the current
            // topics.
            _subscribedSymbols = next;
        }
    }

    private void OnRawMessage(string rawMessage)
    {
        try
        {
            TickerPayload? rawTicker = System.Text.Json.JsonSerializer.Deserialize<TickerPayload>(rawMessage);
            TickerData? entity = ConvertToRecord(rawTicker);
            // Null payloads and payloads without a symbol are dropped silently and not counted.
            if (entity == null)
            {
                return;
            }

            Interlocked.Increment(ref _messageCount);
            LogStatsIfDue();
            _recordSubject.OnNext(new[] { entity });
        }
        catch (System.Text.Json.JsonException exception)
        {
            // A malformed message is logged and skipped; the stream stays open and no error
            // reaches observers.
            _logger.LogWarning(exception, "[MEXC Futures][WS] Не удалось распарсить сообщение tickers");
        }
        catch (Exception exception)
        {
            // Any other failure, including one thrown by a Stream observer inside OnNext, is
            // caught and logged here.
            _logger.LogError(exception, "[MEXC Futures][WS] Ошибка обработки сообщения tickers");
        }
    }

    /// <summary>
    /// Раз в <see cref="StatsInterval"/> пишет сводку: темп полученных обновлений tickers,
    /// их общее число, число подписанных символов и число подписчиков.
    /// </summary>
    private void LogStatsIfDue()
    {
        DateTime now = DateTime.UtcNow;
        double elapsed = (now - _lastStatsUtc).TotalSeconds;
        if (elapsed < StatsInterval.TotalSeconds)
        {
            return;
        }

        long current = Interlocked.Read(ref _messageCount);
        // Rate is messages since the last summary over real elapsed seconds, truncated: 2500
        // messages in 10.2 seconds log as 245/sec.
        int perSecond = (int)((current - _lastStatsCount) / elapsed);
        _lastStatsCount = current;
        _lastStatsUtc = now;

        int subscribedCount;
        int subscriberCount = _tracker.SubscriberCount;
        lock (_gate)
        {
            subscribedCount = _subscribedSymbols.Count;
        }

        _logger.LogInformation(
            "[MEXC Futures][WS] Скорость обновлений tickers: ~{PerSecond}/сек (всего: {Total}, символов: {SymbolCount}, подписчиков: {Subscribers})",
            perSecond, current, subscribedCount, subscriberCount);
    }

    private static TickerData? ConvertToRecord(TickerPayload? raw)
    {
        // Missing JSON fields pass through as zero; only a missing or empty symbol rejects the
        // payload.
        if (raw == null || string.IsNullOrEmpty(raw.Symbol))
        {
            return null;
        }

        // riseFallRate в MEXC — доля изменения (0.0123 = +1.23%), переводим в проценты для единообразия с другими биржами
        decimal priceChangePercent = raw.RiseFallRate * 100;

        // count=0: в WS-тикере Futures MEXC нет поля с количеством сделок за 24ч; amount24 — USDT-эквивалент
        return new TickerData(
            raw.Symbol,
            raw.LastPrice,
            priceChangePercent,
            0,
            raw.Amount24,
            raw.High24Price,
            raw.Lower24Price,
            raw.Bid1,
            raw.Ask1,
            ExchangeIds.Mexc);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _logger.LogInformation("[MEXC Futures][WS] Освобождение ресурсов MexcFuturesTickerStreamService");
        lock (_gate)
        {
            // The subscription is released before the subject completes, and OnCompleted precedes
            // Dispose so observers get a normal end of stream.
            _subscription?.Dispose();
            _subscription = null;
            _subscribedSymbols.Clear();
        }
        _recordSubject.OnCompleted();
        _recordSubject.Dispose();
    }

    /// <summary>Как часто сводить счётчики обновлений и символов в одну лог-запись.</summary>
    private static readonly TimeSpan StatsInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Сырой ticker из MEXC Contract WebSocket — только читаемые поля
    /// </summary>
    private sealed class TickerPayload
    {
        /// <summary>
        /// Names map camelCase JSON fields; absent fields keep defaults, and an absent symbol stays
        /// empty so ConvertToRecord drops the payload.
        /// </summary>
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = string.Empty;

        [JsonPropertyName("lastPrice")]
        public decimal LastPrice { get; set; }

        [JsonPropertyName("riseFallRate")]
        public decimal RiseFallRate { get; set; }

        [JsonPropertyName("volume24")]
        public decimal Volume24 { get; set; }

        [JsonPropertyName("amount24")]
        public decimal Amount24 { get; set; }

        [JsonPropertyName("high24Price")]
        public decimal High24Price { get; set; }

        [JsonPropertyName("lower24Price")]
        public decimal Lower24Price { get; set; }

        [JsonPropertyName("bid1")]
        public decimal Bid1 { get; set; }

        [JsonPropertyName("ask1")]
        public decimal Ask1 { get; set; }
    }
}
