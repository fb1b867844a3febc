/*
 * Keeps one live futures kline feed that many subscribers share. KlineSubscriberTracker reports
 * the union of requested symbol and timeframe keys, and that union becomes a set of stream names.
 * HandleInterval then creates, updates or drops a single bulk subscription on the coordinator so
 * it matches that set. Each incoming message goes through Handle, which parses it, maps its
 * interval back to a timeframe and pushes a KlineUpdate into one Subject exposed as Stream. _lock
 * guards the subscription and the current stream set, the event counter uses Interlocked, and
 * throughput is logged at most once per ten seconds, when a message arrives. Dispose tears down
 * the subscription and completes the stream.
 */
using System.Reactive.Subjects;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Mexc.Futures.MarketData;

public sealed class MexcFuturesKlineStreamService : IKlineStreamService, IDisposable
{
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly ILogger<MexcFuturesKlineStreamService> _logger;
    /// <summary>
    /// Single fan-out point: every observer of Stream shares this Subject, which Dispose completes
    /// and disposes.
    /// </summary>
    private readonly Subject<KlineUpdate> _subject = new();
    private readonly object _lock = new();
    private readonly KlineSubscriberTracker _tracker;
    /// <summary>
    /// Holds the Handle delegate once, so every definitions dictionary reuses the same instance
    /// instead of creating a new delegate per stream.
    /// </summary>
    private readonly Action<string> _handleMessage;

    private IBulkSubscription? _sub;
    /// <summary>
    /// HandleInterval replaces this set wholesale instead of mutating it, and readers take _lock.
    /// </summary>
    private HashSet<string> _currentStreams = new(StringComparer.OrdinalIgnoreCase);

    private long _eventCounter;
    /// <summary>
    /// Snapshot of the previous stats log; the rate is the counter difference divided by the time
    /// elapsed since this moment.
    /// </summary>
    private DateTime _lastStatsTime = DateTime.UtcNow;
    private long _lastEventCount;

    public string ExchangeId => MexcConfig.ExchangeId;
    public MarketType MarketType => MarketType.Futures;
    public IObservable<KlineUpdate> Stream => _subject;

    public MexcFuturesKlineStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<MexcFuturesKlineStreamService> logger)
    {
        _coordinator = coordinator;
        _logger = logger;
        _handleMessage = Handle;
        // The callback rebuilds the full stream set from the keys it is given instead of applying
        // a diff; the set is case-insensitive, so keys whose symbols differ only in case merge
        // into one stream.
        _tracker = new KlineSubscriberTracker(
            onUnionChanged: keys =>
            {
                var streams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var key in keys)
                {
                    // H24 timeframes are skipped here because ToIntervalName would throw on
                    // them.
                    if (key.TimeFrame == ScreenerTimeFrame.H24)
                        continue;
                    // Each key becomes one name made of the configured prefix, symbol, suffix and
                    // interval name.
                    streams.Add($"{MexcConfig.Streams.KlineStreamPrefix}{key.Symbol}{MexcConfig.Streams.KlineStreamSuffix}{ToIntervalName(key.TimeFrame)}");
                }
                HandleInterval(streams);
            });
    }

    /// <summary>
    /// Subscribers register through the tracker; this service only reacts to the union the tracker
    /// reports.
    /// </summary>
    public IKlineSubscription RegisterSubscriber() => _tracker.Register();

    /// <summary>
    /// Throws for timeframes outside the four supported ones; FromMexcInterval below is its inverse
    /// and returns null instead of throwing.
    /// </summary>
    internal static string ToIntervalName(ScreenerTimeFrame tf) => tf switch
    {
        ScreenerTimeFrame.M1 => MexcConfig.Intervals.Kline1m,
        ScreenerTimeFrame.M5 => MexcConfig.Intervals.Kline5m,
        ScreenerTimeFrame.M15 => MexcConfig.Intervals.Kline15m,
        ScreenerTimeFrame.H1 => MexcConfig.Intervals.Kline60m,
        _ => throw new ArgumentOutOfRangeException(nameof(tf), tf, "Unsupported time frame")
    };

    /// <summary>
    /// An unknown interval maps to null, which makes Handle drop the message.
    /// </summary>
    private static ScreenerTimeFrame? FromMexcInterval(string interval) => interval switch
    {
        MexcConfig.Intervals.Kline1m => ScreenerTimeFrame.M1,
        MexcConfig.Intervals.Kline5m => ScreenerTimeFrame.M5,
        MexcConfig.Intervals.Kline15m => ScreenerTimeFrame.M15,
        MexcConfig.Intervals.Kline60m => ScreenerTimeFrame.H1,
        _ => null
    };

    private void HandleInterval(HashSet<string> newStreams)
    {
        lock (_lock)
        {
            // The added and removed counts serve only the log line; the coordinator always
            // receives the full set, not a diff.
            var toSubscribe = newStreams.Count(x => !_currentStreams.Contains(x));
            var toUnsubscribe = _currentStreams.Count(x => !newStreams.Contains(x));

            _logger.LogInformation(
                "HandleInterval: {SubCount} subscribers, {OldCount} → {NewCount} streams (added {Added}, removed {Removed})",
                _tracker.SubscriberCount, _currentStreams.Count, newStreams.Count, toSubscribe, toUnsubscribe);

            // An empty union releases the bulk subscription and nulls it, so the next non-empty
            // union creates a fresh one through SubscribeMany.
            if (newStreams.Count == 0)
            {
                _sub?.Dispose();
                _sub = null;
            }
            else
            {
                // Every stream maps to the same handler; Handle tells messages apart by the symbol
                // and interval inside the payload.
                var definitions = new Dictionary<string, Action<string>>(newStreams.Count);
                foreach (var symbol in newStreams)
                    definitions[symbol] = _handleMessage;

                if (_sub is null)
                {
                    _sub = _coordinator.SubscribeMany(definitions);
                }
                else
                {
                    _sub.Update(definitions);
                }
            }

            // This is assigned only after the coordinator call, so if SubscribeMany or Update
            // throws, _currentStreams keeps the old set.
            _currentStreams = newStreams;
        }
    }

    private void Handle(string json)
    {
        try
        {
            var data = JsonSerializer.Deserialize<KlineMessage>(json);
            // Messages that lack a symbol or an interval are ignored without logging.
            if (data == null || string.IsNullOrEmpty(data.Symbol) || string.IsNullOrEmpty(data.Interval))
                return;

            var timeFrame = FromMexcInterval(data.Interval);
            if (timeFrame == null)
                return;

            // The symbol string is taken from the payload as it is, not from the stream name the
            // message arrived on.
            var kline = new KlineUpdate(
                ExchangeId,
                MarketType,
                data.Symbol,
                timeFrame.Value,
                data.Open,
                data.Close,
                data.High,
                data.Low,
                data.Amount,
                null
            );

            // The count is taken before publishing, so a message is counted even when an observer
            // throws inside OnNext.
            var count = Interlocked.Increment(ref _eventCounter);
            LogStatsIfNeeded(count);
            // OnNext runs observers synchronously on the delivering thread; an exception from an
            // observer is caught and logged below instead of reaching the coordinator.
            _subject.OnNext(kline);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to parse kline message");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error in kline handler");
        }
    }

    private void LogStatsIfNeeded(long currentCount)
    {
        var now = DateTime.UtcNow;
        var elapsedSeconds = (now - _lastStatsTime).TotalSeconds;
        // Below ten seconds nothing is logged; e.g. 5000 new events over 12.5 s logs a rate of 400
        // per second, with the fraction truncated by the int cast.
        if (elapsedSeconds < 10)
            return;

        var ratePerSec = (int)((currentCount - _lastEventCount) / elapsedSeconds);
        _lastStatsTime = now;
        _lastEventCount = currentCount;

        int streamCount;
        // Only the stream count needs _lock; the tracker's subscriber count is read outside it.
        lock (_lock)
        {
            streamCount = _currentStreams.Count;
        }

        var subCount = _tracker.SubscriberCount;

        _logger.LogInformation(
            "Futures Kline stats: {RatePerSec} events/sec, total {Total}, active streams: {Streams}, subscribers: {Subs}",
            ratePerSec, currentCount, streamCount, subCount);
    }

    public void Dispose()
    {
        _logger.LogInformation("Disposing MexcFuturesKlineStreamService");

        // Taken so that teardown does not interleave with a HandleInterval call that is swapping
        // the subscription.
        lock (_lock)
        {
            _sub?.Dispose();
            _sub = null;
            _currentStreams.Clear();
        }

        // OnCompleted lets observers of Stream see the end before the Subject is disposed.
        _subject.OnCompleted();
        _subject.Dispose();
    }

    /// <summary>
    /// The properties bind to the payload's short keys; numeric fields absent from the JSON stay 0.
    /// </summary>
    private sealed class KlineMessage
    {
        [JsonPropertyName("symbol")]
        public string? Symbol { get; set; }

        [JsonPropertyName("interval")]
        public string? Interval { get; set; }

        [JsonPropertyName("o")]
        public decimal Open { get; set; }

        [JsonPropertyName("c")]
        public decimal Close { get; set; }

        [JsonPropertyName("h")]
        public decimal High { get; set; }

        [JsonPropertyName("l")]
        public decimal Low { get; set; }

        [JsonPropertyName("a")]
        public decimal Amount { get; set; }

        [JsonPropertyName("q")]
        public decimal Quantity { get; set; }
    }
}
