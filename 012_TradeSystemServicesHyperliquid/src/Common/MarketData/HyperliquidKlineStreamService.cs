/*
 * Streams live candle updates for one market type to screener subscribers. A subscriber tracker
 * hands the union of requested symbol and timeframe keys to ApplySubscriptions. That method
 * resolves each symbol to a coin through the catalog and creates, updates or disposes one bulk
 * subscription on the stream coordinator. OnMessage maps each incoming candle back to its catalog
 * symbol and timeframe through an immutable lookup and pushes a KlineUpdate through the subject
 * exposed as Stream.
 */
using System.Collections.Immutable;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.Hyperliquid.Streams;

namespace TradeSystem.Services.Hyperliquid.Common.MarketData;

/// <summary>
/// Поток свечей Hyperliquid для скринера. Per-market: spot и perp —
/// независимые экземпляры. Символы резолвятся в монету пер-market через каталог.
/// </summary>
public sealed class HyperliquidKlineStreamService : IKlineStreamService, IDisposable
{
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly HyperliquidCatalog _catalog;
    private readonly string _marketLabel;
    private readonly ILogger _logger;
    private readonly KlineSubscriberTracker _tracker;
    /// <summary>
    /// Created once so every stream in each handler map shares this single delegate instance.
    /// </summary>
    private readonly Action<string> _onMessageDelegate;

    private readonly Subject<KlineUpdate> _subject = new();
    private readonly object _sync = new();

    /// <summary>
    /// Stream keys from the last ApplySubscriptions call, used for the old and new counts in the
    /// log and for the stream count in stats.
    /// </summary>
    private HashSet<string> _appliedStreams = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a stream key to the catalog symbol and timeframe. The whole map is replaced, never
    /// changed in place, so OnMessage reads the current reference without the lock.
    /// </summary>
    private ImmutableDictionary<string, (string Symbol, ScreenerTimeFrame TimeFrame)> _streamToKey =
        ImmutableDictionary<string, (string, ScreenerTimeFrame)>.Empty.WithComparers(StringComparer.Ordinal);
    private IBulkSubscription? _bulkSubscription;

    private long _messagesReceived;
    private long _lastLoggedCount;
    private DateTime _lastStatsLog = DateTime.UtcNow;

    public string ExchangeId => "Hyperliquid";
    public MarketType MarketType { get; }

    public HyperliquidKlineStreamService(
        IExchangeStreamCoordinator coordinator,
        HyperliquidCatalog catalog,
        MarketType marketType,
        ILogger logger)
    {
        _coordinator = coordinator;
        _catalog = catalog;
        MarketType = marketType;
        _marketLabel = HyperliquidCatalog.Label(marketType);
        _logger = logger;
        _onMessageDelegate = OnMessage;
        // _onMessageDelegate is assigned before this line, so it is already set whenever the
        // tracker calls ApplySubscriptions.
        _tracker = new KlineSubscriberTracker(ApplySubscriptions);
    }

    public IObservable<KlineUpdate> Stream => _subject;

    public IKlineSubscription RegisterSubscriber() => _tracker.Register();

    /// <summary>Суффикс интервала Hyperliquid (нативные таймфреймы ScreenerTimeFrame).</summary>
    private static string? IntervalSuffix(ScreenerTimeFrame tf) => tf switch
    {
        ScreenerTimeFrame.M1 => "1m",
        ScreenerTimeFrame.M5 => "5m",
        ScreenerTimeFrame.M15 => "15m",
        ScreenerTimeFrame.H1 => "1h",
        ScreenerTimeFrame.H4 => "4h",
        _ => null,
    };

    /// <summary>
    /// The wanted set is rebuilt from the full union each time, so the handler map passed on lists
    /// every desired stream, not only the changes.
    /// </summary>
    private void ApplySubscriptions(IReadOnlyCollection<KlineKey> union)
    {
        var wanted = new HashSet<string>(StringComparer.Ordinal);
        var builder = ImmutableDictionary.CreateBuilder<string, (string Symbol, ScreenerTimeFrame TimeFrame)>(StringComparer.Ordinal);
        var unresolved = 0;

        foreach (var key in union)
        {
            var suffix = IntervalSuffix(key.TimeFrame);
            // Timeframes other than the five in IntervalSuffix are skipped here and are not
            // counted as unresolved.
            if (suffix is null)
                continue;
            // Пер-market резолв HL-символ→монета.
            var market = _catalog.TryResolve(new Symbol(key.Symbol), MarketType);
            if (market is null)
            {
                // A symbol missing from the catalog is only counted for the log line and gets no
                // stream.
                unresolved++;
                continue;
            }
            var stream = HyperliquidStreamKeys.Candle(market.Coin, suffix);
            // Two keys that resolve to the same coin and interval share one stream, and the later
            // key's entry wins in the lookup.
            wanted.Add(stream);
            // Входящие сообщения по монете связываются с символом из каталога.
            builder[stream] = (market.Symbol, key.TimeFrame);
        }

        // Catalog resolution above runs outside the lock; only the swap of the lookup and the
        // subscription state happens under it.
        lock (_sync)
        {
            _logger.LogInformation(
                "[Service] [Screener] [Hyperliquid] [{MarketType}] [Kline] ApplySubscriptions (union {Subs} subscribers): было={Old}, стало={New}, без монеты={Unresolved}",
                _marketLabel, _tracker.SubscriberCount, _appliedStreams.Count, wanted.Count, unresolved);

            _streamToKey = builder.ToImmutable();

            // An empty union disposes the bulk subscription, and the next non-empty union creates
            // a new one through SubscribeMany.
            if (wanted.Count == 0)
            {
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
            }
            else
            {
                var handlers = new Dictionary<string, Action<string>>(wanted.Count);
                foreach (var stream in wanted)
                    handlers[stream] = _onMessageDelegate;

                if (_bulkSubscription is null)
                    _bulkSubscription = _coordinator.SubscribeMany(handlers);
                else
                    _bulkSubscription.Update(handlers);
            }

            _appliedStreams = wanted;
        }
    }

    private void OnMessage(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            var symbol = HyperliquidJson.ReadString(root, "s");
            var interval = HyperliquidJson.ReadString(root, "i");
            if (symbol is null || interval is null)
                return;
            // The s field is used as the coin, as ApplySubscriptions did when it built the stream
            // keys, so messages for streams no longer in the lookup are dropped.
            if (!_streamToKey.TryGetValue(HyperliquidStreamKeys.Candle(symbol, interval), out var info))
                return;

            var open = HyperliquidJson.ReadDecimal(root, "o");
            var close = HyperliquidJson.ReadDecimal(root, "c");
            var high = HyperliquidJson.ReadDecimal(root, "h");
            var low = HyperliquidJson.ReadDecimal(root, "l");
            var baseVol = HyperliquidJson.ReadDecimal(root, "v");
            // A message missing any price or volume field is dropped; only the trade count falls
            // back to 0.
            if (open is null || close is null || high is null || low is null || baseVol is null)
                return;

            // Example: v = 2 and c = 100 give a quoteVolume of 200.
            var update = new KlineUpdate(
                exchangeId: ExchangeId,
                marketType: MarketType,
                symbol: info.Symbol,
                timeFrame: info.TimeFrame,
                openPrice: open.Value,
                closePrice: close.Value,
                highPrice: high.Value,
                lowPrice: low.Value,
                quoteVolume: baseVol.Value * close.Value, // HL отдаёт объём в монете → в котируемой валюте
                tradeCount: HyperliquidJson.ReadInt64(root, "n", 0L));

            // Subscriber exceptions thrown from OnNext are caught by the handlers below, so
            // nothing reaches the coordinator's callback.
            var count = Interlocked.Increment(ref _messagesReceived);
            LogStatsIfDue(count);
            _subject.OnNext(update);
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.LogWarning(ex, "[Service] [Screener] [Hyperliquid] [{MarketType}] [Kline] Ошибка десериализации candle", _marketLabel);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Screener] [Hyperliquid] [{MarketType}] [Kline] Ошибка обработки candle", _marketLabel);
        }
    }

    private void LogStatsIfDue(long count)
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastStatsLog).TotalSeconds;
        // Stats are logged at most once every 10 seconds; messages in between only advance the
        // counter.
        if (elapsed < 10)
            return;

        // Example: 5000 messages since the last log over 10 seconds gives 500 msg/sec, truncated
        // to an int.
        var rate = (int)((count - _lastLoggedCount) / elapsed);
        _lastStatsLog = now;
        _lastLoggedCount = count;

        int streams;
        lock (_sync)
            streams = _appliedStreams.Count;

        _logger.LogInformation(
            "[Stats] [Hyperliquid] [{MarketType}] [Kline] msg/sec={Rate}, total={Total}, streams={Streams}, subscribers={Subs}",
            _marketLabel, rate, count, streams, _tracker.SubscriberCount);
    }

    public void Dispose()
    {
        // The subscription and lookups are cleared under the lock; then the subject is completed,
        // so Stream observers get OnCompleted before it is disposed.
        lock (_sync)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
            _appliedStreams.Clear();
            _streamToKey = ImmutableDictionary<string, (string, ScreenerTimeFrame)>.Empty.WithComparers(StringComparer.Ordinal);
        }
        _subject.OnCompleted();
        _subject.Dispose();
    }
}
