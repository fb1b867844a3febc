/*
 * Keeps one WebSocket bulk subscription to the Aster kline streams that registered subscribers
 * need and republishes each incoming message as a KlineUpdate on a Reactive subject.
 * KlineSubscriberTracker calls ApplySubscriptions with the union of requested symbol and timeframe
 * keys. ApplySubscriptions builds stream names, swaps in a new map from stream name to timeframe,
 * and creates, updates or disposes the coordinator subscription under a lock. OnMessage rebuilds
 * the stream name from each payload, drops messages with no entry in the current map, and emits
 * the rest. Dispose tears the subscription down and completes the subject.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.Aster.Common.Dto;
using Subject = System.Reactive.Subjects.Subject<TradeSystem.Abstractions.MarketData.KlineUpdate>;

namespace TradeSystem.Services.Aster.Common.MarketData;

/// <summary>
/// Realtime-стрим kline через WebSocket (event <c>@kline_{interval}</c>).
/// Подписывает WebSocket только на набор таймфреймов, реально запрошенных компонентами
/// экрана (скринер, таблица цен, график). Каждый таймфрейм — отдельный стрим Aster;
/// обновления текущей свечи публикуются как есть.
/// </summary>
public sealed class AsterKlineStreamService : IKlineStreamService, IDisposable
{
    public string ExchangeId => "Aster";

    public MarketType MarketType { get; }

    public IObservable<KlineUpdate> Stream => _subject;

    /// <summary>
    /// Every update from OnMessage is pushed through this subject; it is completed and disposed in
    /// Dispose.
    /// </summary>
    private readonly Subject _subject = new();

    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly string _marketLabel;
    private readonly ILogger _logger;
    private readonly KlineSubscriberTracker _tracker;
    /// <summary>
    /// Created once in the constructor, and the same instance is given to the coordinator for every
    /// stream in a batch.
    /// </summary>
    private readonly Action<string> _onMessageDelegate;

    private readonly object _sync = new();
    private IBulkSubscription? _bulkSubscription = null;
    private HashSet<string> _appliedStreams = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced as a whole instead of mutated, so OnMessage can read it without taking _sync.
    /// </summary>
    private ImmutableDictionary<string, ScreenerTimeFrame> _streamToTimeFrame =
        ImmutableDictionary<string, ScreenerTimeFrame>.Empty
            .WithComparers(StringComparer.OrdinalIgnoreCase);
    private DateTime _lastStatsLog = DateTime.UtcNow;
    /// <summary>
    /// Total messages counted so far, and the total at the last stats log, used to compute the
    /// rate.
    /// </summary>
    private long _messagesReceived;
    private long _lastLoggedCount;

    public AsterKlineStreamService(IExchangeStreamCoordinator coordinator,
        MarketType marketType,
        ILogger logger)
    {
        _coordinator = coordinator;
        MarketType = marketType;
        _marketLabel = AsterPaths.Label(marketType);
        _logger = logger;
        _onMessageDelegate = OnMessage;
        // The tracker calls ApplySubscriptions back whenever the union of registered keys must be
        // applied.
        _tracker = new KlineSubscriberTracker(ApplySubscriptions);
    }

    public IKlineSubscription RegisterSubscriber() => _tracker.Register();

    /// <summary>
    /// Суффикс интервала Aster endpoint <c>@kline_{interval}</c> для таймфрейма скринера.
    /// </summary>
    private static string? IntervalSuffix(ScreenerTimeFrame tf) => tf switch
    {
        ScreenerTimeFrame.M1 => "1m",
        ScreenerTimeFrame.M5 => "5m",
        ScreenerTimeFrame.M15 => "15m",
        ScreenerTimeFrame.H1 => "1h",
        ScreenerTimeFrame.H4 => "4h",
        _ => null
    };

    /// <summary>
    /// Receives the full union each time, not a difference; the set of streams is rebuilt from
    /// scratch.
    /// </summary>
    private void ApplySubscriptions(IReadOnlyCollection<KlineKey> union)
    {
        var streams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mapping = ImmutableDictionary.CreateBuilder<string, ScreenerTimeFrame>(StringComparer.OrdinalIgnoreCase);

        // Keys whose timeframe has no interval suffix are skipped and never subscribed.
        foreach (var key in union)
        {
            var suffix = IntervalSuffix(key.TimeFrame);
            if (suffix == null) continue;
            // Example: symbol BTCUSDT with H1 gives btcusdt@kline_1h; symbols are lowercased.
            var streamKey = key.Symbol.ToLowerInvariant() + "@kline_" + suffix;
            streams.Add(streamKey);
            // Repeated keys collapse into one stream in the set and one entry in the map.
            mapping[streamKey] = key.TimeFrame;
        }

        lock (_sync)
        {
            _logger.LogInformation(
                "[Service] [Screener] [Aster] [{MarketType}] [Kline] ApplySubscriptions (union {Subs} subscribers): было={Old}, стало={New}",
                _marketLabel, _tracker.SubscriberCount, _appliedStreams.Count, streams.Count);

            // The map is swapped before the subscription changes, so messages still arriving for
            // removed streams find no entry and are dropped.
            _streamToTimeFrame = mapping.ToImmutable();

            // An empty union releases the whole subscription instead of updating it to an empty
            // batch.
            if (streams.Count == 0)
            {
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
            }
            else
            {
                var batch = new Dictionary<string, Action<string>>(streams.Count);
                foreach (var s in streams)
                    batch[s] = _onMessageDelegate;

                // The first non-empty union creates the subscription; later ones pass the complete
                // new set to Update.
                if (_bulkSubscription is null)
                    _bulkSubscription = _coordinator.SubscribeMany(batch);
                else
                    _bulkSubscription.Update(batch);
            }

            // Recorded only for logging: the before and after counts and the stream count in the
            // stats.
            _appliedStreams = streams;
        }
    }

    private void OnMessage(string json)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<AsterKlineStreamDto>(json);
            // Messages without a kline block or a symbol are ignored silently.
            if (dto?.Kline == null || string.IsNullOrEmpty(dto.Symbol)) return;

            // Uses the same name format as ApplySubscriptions; the payload interval must match a
            // suffix such as 1h for the lookup to succeed.
            var streamKey = dto.Symbol.ToLowerInvariant() + "@kline_" + dto.Kline.Interval;
            if (!_streamToTimeFrame.TryGetValue(streamKey, out var timeFrame)) return;

            var update = new KlineUpdate(
                exchangeId: ExchangeId,
                marketType: MarketType,
                symbol: dto.Symbol,
                timeFrame: timeFrame,
                openPrice: AsterJson.ParseDecimal(dto.Kline.Open),
                closePrice: AsterJson.ParseDecimal(dto.Kline.Close),
                highPrice: AsterJson.ParseDecimal(dto.Kline.High),
                lowPrice: AsterJson.ParseDecimal(dto.Kline.Low),
                quoteVolume: AsterJson.ParseDecimal(dto.Kline.QuoteVolume),
                tradeCount: dto.Kline.TradeCount
            );

            // The increment is atomic, and its result is the total passed to the stats check.
            var count = Interlocked.Increment(ref _messagesReceived);
            LogStatsIfDue(count);

            _subject.OnNext(update);
        }
        catch (JsonException ex)
        {
            // Malformed JSON is logged as a warning, and any other failure as an error; neither
            // exception leaves OnMessage.
            _logger.LogWarning(ex,
                "[Service] [Screener] [Aster] [{MarketType}] [Kline] Ошибка десериализации @kline",
                _marketLabel);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Service] [Screener] [Aster] [{MarketType}] [Kline] Ошибка обработки @kline",
                _marketLabel);
        }
    }

    private void LogStatsIfDue(long count)
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastStatsLog).TotalSeconds;
        // Stats are written at most once every 10 seconds.
        if (elapsed < 10) return;

        // Example: 5000 new messages over 10.0 seconds gives a rate of 500.
        var ratePerSec = (int)((count - _lastLoggedCount) / elapsed);
        _lastStatsLog = now;
        _lastLoggedCount = count;

        // _appliedStreams can be replaced by ApplySubscriptions at any time, so its count is read
        // under _sync.
        int streams;
        lock (_sync)
        {
            streams = _appliedStreams.Count;
        }
        _logger.LogInformation(
            "[Stats] [Aster] [{MarketType}] [Kline] msg/sec={Rate}, total={Total}, streams={Streams}, subscribers={Subs}",
            _marketLabel, ratePerSec, count, streams, _tracker.SubscriberCount);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
            _appliedStreams.Clear();
            _streamToTimeFrame = ImmutableDictionary<string, ScreenerTimeFrame>.Empty
                .WithComparers(StringComparer.OrdinalIgnoreCase);
        }

        // The subject is completed only after the subscription is released, and consumers then get
        // OnCompleted.
        _subject.OnCompleted();
        _subject.Dispose();
    }
}
