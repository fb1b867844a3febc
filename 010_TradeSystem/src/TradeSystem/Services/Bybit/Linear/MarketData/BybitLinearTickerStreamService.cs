/*
 * Maintains a live ticker stream for futures symbols. Callers register through the tracker, and
 * whenever the combined symbol set changes, OnSymbolsChanged rebuilds a topic-to-handler map and
 * creates, updates or disposes one bulk subscription on the coordinator. Each incoming message is
 * read with JsonDocument: a snapshot replaces the cached TickerState for its symbol, while a delta
 * patches the cached state and is dropped when none exists. The result is converted to TickerData
 * and pushed as a one-element list on the Subject. _lock guards the subscription and the symbol
 * set, while the cache is a ConcurrentDictionary that is touched both inside and outside that
 * lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Bybit.Linear.MarketData;

/// <summary>
/// Реализация ITickerStreamService для Bybit Linear через приватный IExchangeStreamCoordinator.
///
/// Архитектура:
///   - Один IBulkSubscription на весь сервис
///   - Динамическое обновление подписок через SymbolSubscriberTracker
///   - Кэширование данных тикеров для частичных обновлений
///   - Парсинг JSON без промежуточных объектов
/// </summary>
public sealed class BybitLinearTickerStreamService : ITickerStreamService, IDisposable
{
    /// <summary>
    /// Source of all ticker messages; SubscribeMany hands back the single bulk subscription this
    /// service keeps.
    /// </summary>
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly ILogger<BybitLinearTickerStreamService> _logger;
    /// <summary>
    /// OnNext is called synchronously from OnTickerMessage, so observers run on whatever thread
    /// delivered the message.
    /// </summary>
    private readonly Subject<IReadOnlyList<TickerData>> _stream = new();
    /// <summary>
    /// Guards _subscription and _subscribedSymbols; it is also taken briefly when the symbol count
    /// is read for status logs.
    /// </summary>
    private readonly object _lock = new();

    // Subscription
    private IBulkSubscription? _subscription;
    /// <summary>
    /// The set is case-insensitive and is replaced as a whole in OnSymbolsChanged instead of being
    /// edited; it is only cleared in Dispose.
    /// </summary>
    private HashSet<string> _subscribedSymbols = new(StringComparer.OrdinalIgnoreCase);

    // Ticker state cache (для частичных обновлений)
    private readonly ConcurrentDictionary<string, TickerState> _tickerCache = new();

    // Per-symbol ticker subscriber tracking
    private readonly SymbolSubscriberTracker _tickerTracker;
    /// <summary>
    /// Cached once, so every topic in every rebuilt map shares one delegate instance and no new
    /// delegate is allocated per rebuild.
    /// </summary>
    private readonly Action<string> _onTickerMessageAction;

    // Status logging counters
    private long _totalSnapshots;
    private long _totalUpdates;
    private long _lastTotalSnapshots;
    private long _lastTotalUpdates;
    private DateTime _lastStatusLog = DateTime.UtcNow;

    public string ExchangeId => BybitConstants.ExchangeId;
    public MarketType MarketType => MarketType.Futures;
    public IObservable<IReadOnlyList<TickerData>> Stream => _stream;

    public BybitLinearTickerStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<BybitLinearTickerStreamService> logger)
    {
        _coordinator = coordinator;
        _logger = logger;
        _onTickerMessageAction = OnTickerMessage;
        // _onTickerMessageAction is assigned before the tracker exists, so any callback from the
        // tracker already finds it set.
        _tickerTracker = new SymbolSubscriberTracker(OnSymbolsChanged);
    }

    /// <summary>
    /// The service never picks symbols itself; it only reacts to the tracker's combined set in
    /// OnSymbolsChanged.
    /// </summary>
    public ITickerSymbolSubscription RegisterSubscriber()
    {
        return _tickerTracker.Register();
    }

    private void OnSymbolsChanged(IReadOnlyCollection<string> symbols)
    {
        // Copied with a case-insensitive comparer, so "BTCUSDT" and "btcusdt" collapse into one
        // topic.
        HashSet<string> newSymbols = new(symbols, StringComparer.OrdinalIgnoreCase);

        lock (_lock)
        {
            // Log symbol changes
            int newSymbolCount = newSymbols.Count(s => !_subscribedSymbols.Contains(s));
            int orphanedCount = _subscribedSymbols.Count(s => !newSymbols.Contains(s));
            _logger.LogInformation("OnSymbolsChanged: active_subscribers={SubscriberCount}, " +
                                  "current_symbols={CurrentCount}, new_symbols={NewCount}, " +
                                  "added={Added}, orphaned={Orphaned}",
                _tickerTracker.SubscriberCount,
                _subscribedSymbols.Count,
                newSymbols.Count,
                newSymbolCount,
                orphanedCount);

            // Clean up cache for symbols that are no longer subscribed
            if (orphanedCount > 0)
            {
                // Dropping cached state means a symbol that is subscribed again must receive a
                // fresh snapshot before its deltas are applied.
                foreach (string oldSymbol in _subscribedSymbols)
                {
                    if (!newSymbols.Contains(oldSymbol))
                    {
                        _tickerCache.TryRemove(oldSymbol, out _);
                    }
                }
            }

            // Disposing and nulling the subscription here means the next non-empty set goes
            // through SubscribeMany again instead of Update.
            if (newSymbols.Count == 0)
            {
                _subscription?.Dispose();
                _subscription = null;
            }
            else
            {
                // The full map for every current symbol is rebuilt and handed over each time, not
                // just the added or removed topics.
                Dictionary<string, Action<string>> topicHandlers = new(newSymbols.Count);
                foreach (string symbol in newSymbols)
                {
                    topicHandlers[BybitConstants.FormatTickersTopic(symbol)] = _onTickerMessageAction;
                }

                if (_subscription == null)
                {
                    _subscription = _coordinator.SubscribeMany(topicHandlers);
                }
                else
                {
                    _subscription.Update(topicHandlers);
                }
            }

            // Assigned last inside the lock, so readers see either the old set or the new one,
            // never a half-built state.
            _subscribedSymbols = newSymbols;
        }
    }

    /// <summary>
    /// Shared handler for every ticker topic; a message missing its type, data or symbol is ignored
    /// without any log entry.
    /// </summary>
    private void OnTickerMessage(string message)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(message);
            JsonElement root = document.RootElement;

            // Проверяем тип сообщения (snapshot/delta)
            if (!root.TryGetProperty(BybitConstants.Json.Type, out JsonElement typeElement))
            {
                return;
            }

            string? messageType = typeElement.GetString();
            if (messageType == null)
            {
                return;
            }

            // Получаем данные тикера
            if (!root.TryGetProperty(BybitConstants.Json.Data, out JsonElement data))
            {
                return;
            }

            if (!data.TryGetProperty(BybitConstants.Json.Symbol, out JsonElement symbolElement))
            {
                return;
            }

            string? symbol = symbolElement.GetString();
            if (string.IsNullOrEmpty(symbol))
            {
                return;
            }

            TickerState tickerState;

            // A snapshot builds a fresh state and overwrites any cached one for that symbol.
            if (messageType == BybitConstants.Json.Snapshot)
            {
                // Snapshot - полное состояние, создаем новое состояние
                tickerState = ParseTickerFields(symbol, data);
                _tickerCache[symbol] = tickerState;
                Interlocked.Increment(ref _totalSnapshots);
            }
            else if (messageType == BybitConstants.Json.DeltaUpdate)
            {
                // Delta - инкрементальное обновление, обновляем существующее состояние
                if (!_tickerCache.TryGetValue(symbol, out TickerState? state))
                {
                    return;
                }

                // Mutates the cached instance in place rather than replacing it in the dictionary.
                ApplyUpdate(state, data);
                tickerState = state;
                Interlocked.Increment(ref _totalUpdates);
            }
            else
            {
                // Any other message type is ignored and is not counted.
                return;
            }

            // Runs only after a counted message, so no status line is written while no traffic
            // arrives.
            LogStatusIfNeeded();

            // Конвертируем в TickerData и отправляем в стрим
            TickerData ticker = ConvertToTicker(tickerState);
            // ConvertToTicker copies the values into a new TickerData, so observers never hold the
            // mutable cached state.
            _stream.OnNext([ticker]);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "{DebugProcessMessageAsyncMessage08C4}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{DebugProcessMessageAsyncMessageDC13}");
        }
    }

    /// <summary>Парсит полное состояние тикера из snapshot.</summary>
    private static TickerState ParseTickerFields(string symbol, JsonElement data)
    {
        TickerState state = new() { Symbol = symbol };
        ApplyUpdate(state, data);
        return state;
    }

    /// <summary>Обновляет только изменившиеся поля тикера (для delta).</summary>
    private static void ApplyUpdate(TickerState state, JsonElement data)
    {
        if (data.TryGetProperty(BybitConstants.Json.LastPrice, out JsonElement lp))
        {
            string? val = lp.GetString();
            if (val != null)
            {
                decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out state.LastPrice);
            }
        }

        if (data.TryGetProperty(BybitConstants.Json.Price24hPcnt, out JsonElement p24h))
        {
            string? val = p24h.GetString();
            if (val != null)
            {
                decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out state.Price24hPcnt);
            }
        }

        if (data.TryGetProperty(BybitConstants.Json.Turnover24h, out JsonElement to))
        {
            string? val = to.GetString();
            if (val != null)
            {
                decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out state.Turnover24h);
            }
        }

        if (data.TryGetProperty(BybitConstants.Json.HighPrice24h, out JsonElement hp))
        {
            string? val = hp.GetString();
            if (val != null)
            {
                decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out state.HighPrice24h);
            }
        }

        if (data.TryGetProperty(BybitConstants.Json.LowPrice24h, out JsonElement lowPrice24h))
        {
            string? val = lowPrice24h.GetString();
            if (val != null)
            {
                decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out state.LowPrice24h);
            }
        }

        if (data.TryGetProperty(BybitConstants.Json.Bid1Price, out JsonElement bid1Price))
        {
            string? val = bid1Price.GetString();
            if (val != null)
            {
                decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out state.Bid1Price);
            }
        }

        if (data.TryGetProperty(BybitConstants.Json.Ask1Price, out JsonElement ask1Price))
        {
            string? val = ask1Price.GetString();
            if (val != null)
            {
                decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out state.Ask1Price);
            }
        }
    }

    /// <summary>
    /// Price24hPcnt is a fraction, so 0.0215 becomes 2.15; the volume argument is passed as 0
    /// because the cached state keeps no trade count.
    /// </summary>
    private static TickerData ConvertToTicker(TickerState state)
    {
        decimal priceChange24h = state.Price24hPcnt * 100;
        long volume24h = 0;

        return new TickerData(
            state.Symbol,
            state.LastPrice,
            priceChange24h,
            volume24h,
            state.Turnover24h,
            state.HighPrice24h,
            state.LowPrice24h,
            state.Bid1Price,
            state.Ask1Price,
            BybitConstants.ExchangeId);
    }

    /// <summary>
    /// Emits at most one status line per 10 seconds of message traffic, with rates measured over
    /// the actual elapsed interval.
    /// </summary>
    private void LogStatusIfNeeded()
    {
        DateTime now = DateTime.UtcNow;
        double elapsedSec = (now - _lastStatusLog).TotalSeconds;

        if (elapsedSec < 10)
        {
            return; // Логируем раз в 10 секунд
        }

        long currentSnapshots = Interlocked.Read(ref _totalSnapshots);
        long currentUpdates = Interlocked.Read(ref _totalUpdates);
        // Integer casts truncate: 250 updates over 12.5 s gives 20/s, and 7 snapshots over 10.3 s
        // gives 0/s.
        int snapshotsPerSec = (int)((currentSnapshots - _lastTotalSnapshots) / elapsedSec);
        int updatesPerSec = (int)((currentUpdates - _lastTotalUpdates) / elapsedSec);

        _lastTotalSnapshots = currentSnapshots;
        _lastTotalUpdates = currentUpdates;
        _lastStatusLog = now;

        int trackedSymbols;
        // The subscriber count is read outside the lock, while the symbol count is read under it
        // because the set is swapped under the lock.
        int subscriberCount = _tickerTracker.SubscriberCount;
        lock (_lock)
        {
            trackedSymbols = _subscribedSymbols.Count;
        }

        _logger.LogInformation("Bybit ticker stream status: {Snapshots}/s snapshots, {Updates}/s updates, " +
                              "total: {TotalSnapshots} snapshots, {TotalUpdates} updates, " +
                              "{SubscribedSymbols} subscribed symbols, cache size: {CacheSize}, " +
                              "subscribers: {SubscriberCount}",
            snapshotsPerSec, updatesPerSec, currentSnapshots, currentUpdates,
            trackedSymbols, _tickerCache.Count, subscriberCount);
    }

    /// <summary>
    /// The bulk subscription is disposed under the lock before the cache is cleared; observers then
    /// receive OnCompleted before the Subject is disposed.
    /// </summary>
    public void Dispose()
    {
        _logger.LogInformation("{DebugProcessMessageAsyncMessageCA71}");
        lock (_lock)
        {
            _subscription?.Dispose();
            _subscription = null;
            _subscribedSymbols.Clear();
        }

        _tickerCache.Clear();
        _stream.OnCompleted();
        _stream.Dispose();
    }

    /// <summary>Состояние тикера для накопления данных.</summary>
    private sealed class TickerState
    {
        public string Symbol = string.Empty;
        public decimal LastPrice;
        public decimal Price24hPcnt;
        public decimal Turnover24h;
        public decimal HighPrice24h;
        public decimal LowPrice24h;
        public decimal Bid1Price;
        public decimal Ask1Price;
    }
}
