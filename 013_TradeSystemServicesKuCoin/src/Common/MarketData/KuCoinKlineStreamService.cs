/*
 * Streams live KuCoin candles for screener subscribers of one market type. Subscribers register
 * through a tracker, which calls ApplySubscriptions with the union of every wanted symbol and
 * timeframe. ApplySubscriptions turns that union into stream names with handlers and keeps a
 * single bulk subscription on the coordinator in step with it. Each incoming message is mapped in
 * HandleCandle and published on the Stream subject.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.KuCoin.Common.Mapping;
using TradeSystem.Services.KuCoin.Streams;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.KuCoin.Common.MarketData;

public sealed class KuCoinKlineStreamService : IKlineStreamService, IDisposable
{
    private readonly System.Reactive.Subjects.Subject<KlineUpdate> _subject = new();
    private readonly object _sync = new();
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly string _logTag;
    private readonly ILogger<KuCoinKlineStreamService> _logger;
    /// <summary>
    /// The tracker owns the subscriber set and calls ApplySubscriptions whenever the union of
    /// requested keys needs applying.
    /// </summary>
    private readonly KlineSubscriberTracker _tracker;
    /// <summary>
    /// Replaced as a whole under _sync, never edited in place, except for the Clear in Dispose.
    /// </summary>
    private HashSet<string> _appliedStreams = new(StringComparer.OrdinalIgnoreCase);
    private IBulkSubscription? _bulkSubscription;

    public string ExchangeId => "KuCoin";
    public MarketType MarketType { get; }
    public IObservable<KlineUpdate> Stream => _subject;

    public KuCoinKlineStreamService(
        IExchangeStreamCoordinator coordinator,
        MarketType marketType,
        ILogger<KuCoinKlineStreamService> logger)
    {
        _coordinator = coordinator;
        MarketType = marketType;
        _logTag = marketType == MarketType.Spot ? "Spot" : "Futures";
        _logger = logger;
        _tracker = new KlineSubscriberTracker(ApplySubscriptions);
    }

    public IKlineSubscription RegisterSubscriber() => _tracker.Register();

    /// <summary>
    /// Timeframes without a KuCoin interval map to null and are left out of the subscription.
    /// </summary>
    private static string? Interval(ScreenerTimeFrame tf) => tf switch
    {
        ScreenerTimeFrame.M1 => "1min",
        ScreenerTimeFrame.M5 => "5min",
        ScreenerTimeFrame.M15 => "15min",
        ScreenerTimeFrame.H1 => "1hour",
        ScreenerTimeFrame.H4 => "4hour",
        _ => null,
    };

    /// <summary>
    /// Rebuilds the complete handler set from the union and then swaps it into the bulk
    /// subscription under the lock, so each call describes the full desired state.
    /// </summary>
    private void ApplySubscriptions(IReadOnlyCollection<KlineKey> union)
    {
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var handlers = new Dictionary<string, Action<string>>();
        foreach (var key in union)
        {
            var interval = Interval(key.TimeFrame);
            if (interval is null)
            {
                continue;
            }

            var Stream = KuCoinStreamKeys.Kline(interval, key.Symbol);
            wanted.Add(Stream);
            // Copied into locals so each handler closure holds its own symbol and timeframe.
            var symbol = key.Symbol;
            var tf = key.TimeFrame;
            handlers[Stream] = json => HandleCandle(symbol, tf, json);
        }

        lock (_sync)
        {
            _logger.LogInformation(
                "[Service] [Screener] [KuCoin] [{Tag}] [Kline] ApplySubscriptions: было={Old}, стало={New}",
                _logTag, _appliedStreams.Count, wanted.Count);

            // An empty set drops the bulk subscription. The first non-empty set creates one. Later
            // sets replace its handlers through Update.
            if (wanted.Count == 0)
            {
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
            }
            else if (_bulkSubscription is null)
            {
                _bulkSubscription = _coordinator.SubscribeMany(handlers);
            }
            else
            {
                _bulkSubscription.Update(handlers);
            }

            _appliedStreams = wanted;
        }
    }

    /// <summary>
    /// Runs once per incoming message. A message that does not map to a candle is ignored.
    /// Exceptions from mapping or from subscribers are logged and swallowed.
    /// </summary>
    private void HandleCandle(string symbol, ScreenerTimeFrame tf, string json)
    {
        try
        {
            // The volume comes from the mapper's out parameter rather than from the candle.
            var candle = KuCoinKlineMapper.MapWs(json, out var volume);
            if (candle is null)
            {
                return;
            }

            _subject.OnNext(new KlineUpdate(
                ExchangeId,
                MarketType,
                symbol,
                tf,
                candle.Open,
                candle.Close,
                candle.High,
                candle.Low,
                volume,
                null));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [Screener] [KuCoin] [{Tag}] [Kline] Ошибка обработки", _logTag);
        }
    }

    /// <summary>
    /// Releases the coordinator subscription under the lock before completing the subject, so
    /// subscribers see completion after the feed is detached.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
            _appliedStreams.Clear();
        }

        _subject.OnCompleted();
        _subject.Dispose();
    }
}
