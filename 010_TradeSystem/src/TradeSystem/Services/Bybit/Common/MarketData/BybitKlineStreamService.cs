/*
 * Streams live kline updates from Bybit websocket topics and republishes them as KlineUpdate
 * values on an Rx subject. Subscribers register through a tracker, which calls
 * RebuildSubscriptions with the full set of symbol and timeframe keys whenever that set changes.
 * That method turns the keys into topic names, swaps in a fresh topic-to-timeframe map, and opens,
 * updates or disposes one bulk subscription on the coordinator. Every topic routes to OnRawPush,
 * which filters messages by that map, parses each kline and pushes it to the subject. Dispose
 * releases the subscription and completes the stream.
 */
using System.Collections.Immutable;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Screener;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit.Common.MarketData;

public sealed class BybitKlineStreamService : IKlineStreamService, IDisposable
{
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly string _label;
    private readonly ILogger<BybitKlineStreamService> _logger;
    /// <summary>
    /// Hot subject: an observer of Stream sees only updates pushed after it subscribes, delivered
    /// on whatever thread runs OnRawPush.
    /// </summary>
    private readonly Subject<KlineUpdate> _subject = new();
    private readonly object _syncRoot = new();
    /// <summary>
    /// Holds the topic strings from the last rebuild, which are used to count added and removed
    /// topics and for rate logs.
    /// </summary>
    private HashSet<string> _desiredSubscriberSymbols = new(StringComparer.OrdinalIgnoreCase);
    private IBulkSubscription? _bulkSubscription;
    /// <summary>
    /// Replaced by reference on each rebuild, so OnRawPush reads it without the lock and always
    /// sees one complete snapshot.
    /// </summary>
    private ImmutableDictionary<string, ScreenerTimeFrame> _subscribedTopics
        = ImmutableDictionary<string, ScreenerTimeFrame>.Empty.WithComparers(StringComparer.OrdinalIgnoreCase);
    private readonly KlineSubscriberTracker _subscriberTracker;
    private readonly Action<string> _rawPushCallback;
    /// <summary>
    /// Running count of published updates, incremented atomically; _totalMessages and _lastStatTime
    /// hold the values at the last rate log.
    /// </summary>
    private long _messageCount;
    private long _totalMessages;
    private DateTime _lastStatTime = DateTime.UtcNow;

    public BybitKlineStreamService(
        IExchangeStreamCoordinator coordinator,
        MarketType marketType,
        ILogger<BybitKlineStreamService> logger)
    {
        _coordinator = coordinator;
        MarketType = marketType;
        _label = marketType == MarketType.Futures ? "kline-futures" : "kline-spot";
        _logger = logger;
        _rawPushCallback = OnRawPush;
        // Within this class, RebuildSubscriptions is reached only through the tracker's callback.
        _subscriberTracker = new KlineSubscriberTracker(RebuildSubscriptions);
    }

    public string ExchangeId => "bybit";

    public MarketType MarketType { get; }

    public IObservable<KlineUpdate> Stream => _subject;

    public IKlineSubscription RegisterSubscriber()
        => _subscriberTracker.Register();


    /// <summary>
    /// Topic rule: kline.{tf-string}.{symbol}
    /// </summary>
    private static string TimeFrameToTopicKey(ScreenerTimeFrame timeFrame)
    {
        // Only S1, M1, M5 and M15 map to topic keys and any other timeframe throws;
        // RebuildSubscriptions skips H24 before reaching here.
        return timeFrame switch
        {
            ScreenerTimeFrame.S1 => "1s",
            ScreenerTimeFrame.M1 => "1",
            ScreenerTimeFrame.M5 => "5",
            ScreenerTimeFrame.M15 => "15",
            _ => throw new ArgumentOutOfRangeException(nameof(timeFrame), timeFrame, "Unsupported timeframe for kline subscription")
        };
    }

    /// <summary>
    /// Example: M5 and "btcusdt" give "kline.5.BTCUSDT".
    /// </summary>
    private static string GetKlineTopic(string symbol, ScreenerTimeFrame timeFrame)
        => $"kline.{TimeFrameToTopicKey(timeFrame)}.{symbol.ToUpperInvariant()}";

    private void RebuildSubscriptions(IReadOnlyCollection<KlineKey> subscribers)
    {
        // Built from scratch on each call, so keys that left the tracker drop out, and keys
        // differing only in symbol case collapse into one topic.
        var desiredSymbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var topicToTimeFrame = ImmutableDictionary.CreateBuilder<string, ScreenerTimeFrame>(StringComparer.OrdinalIgnoreCase);

        foreach (var subscriber in subscribers)
        {
            if (subscriber.TimeFrame == ScreenerTimeFrame.H24)
                continue;

            var topic = GetKlineTopic(subscriber.Symbol, subscriber.TimeFrame);
            desiredSymbols.Add(topic);
            topicToTimeFrame[topic] = subscriber.TimeFrame;
        }

        lock (_syncRoot)
        {
            // These counts feed only the log; the coordinator receives the whole new map, not a
            // diff.
            var addedCount = desiredSymbols.Count(s => !_desiredSubscriberSymbols.Contains(s));
            var removedCount = _desiredSubscriberSymbols.Count(s => !desiredSymbols.Contains(s));

            _logger.LogInformation(
                "BybitKline[{Label}] RebuildSubscriptions: subscribers={Subscribers}, oldTopics={OldTopics}, newTopics={NewTopics}, added={Added}, removed={Removed}",
                _label, _subscriberTracker.SubscriberCount, _desiredSubscriberSymbols.Count, desiredSymbols.Count, addedCount, removedCount);

            // Swapped before the coordinator call, so pushes for newly added topics are accepted
            // as soon as they arrive and pushes for removed topics are ignored at once.
            _subscribedTopics = topicToTimeFrame.ToImmutable();

            // With no topics left, the bulk subscription is released, and null makes the next
            // non-empty rebuild create a fresh one through SubscribeMany instead of calling
            // Update.
            if (desiredSymbols.Count == 0)
            {
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
            }
            else
            {
                // Batch all per-symbol pushCallbacks into one subscribe/update call
                var pushMap = new Dictionary<string, Action<string>>(desiredSymbols.Count);
                foreach (var s in desiredSymbols)
                    pushMap[s] = _rawPushCallback;

                if (_bulkSubscription == null)
                {
                    _bulkSubscription = _coordinator.SubscribeMany(pushMap);
                }
                else
                {
                    _bulkSubscription.Update(pushMap);
                }
            }

            _desiredSubscriberSymbols = desiredSymbols;
        }
    }

    private void OnRawPush(string rawMessage)
    {
        // The whole body sits in try, so a bad message is logged and dropped instead of throwing
        // back into the coordinator's delivery.
        try
        {
            using var earlyDoc = JsonDocument.Parse(rawMessage);
            var rootElement = earlyDoc.RootElement;

            if (!rootElement.TryGetProperty("topic", out var topicElement))
            {
                return; // No topic field - ignore
            }

            var topicValue = topicElement.GetString();
            if (string.IsNullOrEmpty(topicValue))
            {
                return; // Empty topic
            }

            // Quick filter: check if topic is in our subscribed set
            if (!_subscribedTopics.TryGetValue(topicValue, out var subscribedTimeFrame))
            {
                return; // Not subscribed - skip
            }

            // Take the last segment of the topic: "kline.{tf}.{symbol}"
            var lastDot = topicValue.LastIndexOf('.');
            if (lastDot < 0)
            {
                return;
            }

            var tfStr = topicValue[(lastDot + 1)..];

            // Parse the "data" array
            if (!rootElement.TryGetProperty("data", out var dataArray))
            {
                return;
            }

            if (dataArray.ValueKind != JsonValueKind.Array || dataArray.GetArrayLength() == 0)
            {
                return;
            }

            // Each element of data becomes its own update, so one message can emit several updates
            // in order.
            foreach (var kline in dataArray.EnumerateArray())
            {
                // Missing or unparseable fields become 0 rather than skipping the kline.
                var open    = ParseDecimal(kline, "open");
                var close   = ParseDecimal(kline, "close");
                var high    = ParseDecimal(kline, "high");
                var low     = ParseDecimal(kline, "low");
                var quoteVolume = ParseDecimal(kline, "volume");

                var update = new KlineUpdate(
                    ExchangeId,
                    MarketType,
                    tfStr,
                    subscribedTimeFrame,
                    open,
                    close,
                    high,
                    low,
                    quoteVolume,
                    null);

                var count = Interlocked.Increment(ref _messageCount);
                LogRate(count);
                _subject.OnNext(update);
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "BybitKline[{Label}] Failed to parse kline message", _label);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "BybitKline[{Label}] Error processing kline message", _label);
        }
    }

    /// <summary>
    /// Uses NumberStyles.Any and ignores the TryParse result, so both "abc" and an absent property
    /// yield 0. A non-string JSON value makes GetString throw InvalidOperationException, which the
    /// general catch in OnRawPush logs.
    /// </summary>
    private static decimal ParseDecimal(JsonElement element, string property)
    {
        if (element.TryGetProperty(property, out var prop))
        {
            var str = prop.GetString();
            if (str != null)
            {
                decimal.TryParse(str, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var result);
                return result;
            }
        }
        return 0;
    }

    private void LogRate(long totalMessages)
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastStatTime).TotalSeconds;
        // Example: 5000 new updates 12.5 seconds after the last log give (int)(5000 / 12.5) = 400
        // msgs/sec.
        if (elapsed < 10) return; // Log every 10 seconds

        var rate = (int)((totalMessages - _totalMessages) / elapsed);
        _lastStatTime = now;
        _totalMessages = totalMessages;

        int subscriberCount = _subscriberTracker.SubscriberCount;
        int topicCount;
        lock (_syncRoot)
            topicCount = _desiredSubscriberSymbols.Count;

        _logger.LogInformation(
            "BybitKline[{Label}] {Rate} msgs/sec, total={Total}, topics={Topics}, subscribers={Subscribers}",
            _label, rate, totalMessages, topicCount, subscriberCount);
    }

    public void Dispose()
    {
        _logger.LogInformation("BybitKlineStreamService disposing — label={Label}", _label);

        // Under the lock, so teardown does not interleave with a rebuild that is in progress.
        lock (_syncRoot)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
            _desiredSubscriberSymbols.Clear();
            // With the map empty, any push still in flight returns at the topic filter.
            _subscribedTopics = ImmutableDictionary<string, ScreenerTimeFrame>.Empty
                .WithComparers(StringComparer.OrdinalIgnoreCase);
        }

        // Current Rx observers receive completion before the subject is disposed.
        _subject.OnCompleted();
        _subject.Dispose();
    }
}
