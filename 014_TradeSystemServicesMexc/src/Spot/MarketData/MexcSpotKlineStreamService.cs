/*
 * Streams live MEXC spot candle updates through a shared WebSocket coordinator and republishes
 * them on an Rx Subject. Consumers register through KlineSubscriberTracker, which hands
 * OnTrackerKeysChanged its current key set. That callback rebuilds the full channel-to-handler map
 * and then opens, updates or disposes a single bulk subscription under _gate. Each message is
 * parsed into a KlineUpdate, counted for periodic rate logging and pushed to Stream. Dispose drops
 * the subscription and completes the Subject.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reactive.Subjects;
using System.Text;
using System.Text.Json;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Mexc.Spot.MarketData;

/// <summary>
/// Стрим свечей (klines) для MEXC Spot.
/// 
/// MEXC WebSocket для свечей:
/// - Канал: spot@public.kline.v3.api.pb@{SYMBOL}@{INTERVAL}
/// </summary>
public sealed class MexcSpotKlineStreamService : IKlineStreamService, IDisposable
{
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly ILogger<MexcSpotKlineStreamService> _logger;
    /// <summary>
    /// Owns subscriber registrations and reports key changes through the callback given in the
    /// constructor.
    /// </summary>
    private readonly KlineSubscriberTracker _tracker;

    public string ExchangeId => MexcSpotConstants.ExchangeId;
    public TradeSystem.Core.Common.MarketType MarketType => TradeSystem.Core.Common.MarketType.Spot;
    public IObservable<KlineUpdate> Stream => _stream;

    /// <summary>
    /// One Subject for all consumers. OnNext runs on whatever thread delivers the message.
    /// </summary>
    private readonly Subject<KlineUpdate> _stream = new();
    private readonly object _gate = new();
    /// <summary>
    /// Single subscription covering every channel. It is null while no channel is wanted and is
    /// only changed under _gate.
    /// </summary>
    private IBulkSubscription? _subscription;
    /// <summary>
    /// Channel names from the last key set. The set is replaced wholesale in OnTrackerKeysChanged
    /// and only cleared in Dispose.
    /// </summary>
    private HashSet<string> _activeKeys = new(StringComparer.OrdinalIgnoreCase);

    public MexcSpotKlineStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<MexcSpotKlineStreamService> logger)
    {
        _coordinator = coordinator;
        _logger = logger;
        _tracker = new KlineSubscriberTracker(OnTrackerKeysChanged);
    }

    /// <summary>
    /// Registration goes straight to the tracker, so channel changes follow from its callback, not
    /// from this call.
    /// </summary>
    public IKlineSubscription RegisterSubscriber() => _tracker.Register();

    /// <summary>
    /// S1 maps to Min1, so one-second subscribers receive one-minute candles. Any other
    /// unlisted frame throws.
    /// </summary>
    internal static string TimeFrameToInterval(ScreenerTimeFrame timeFrame) =>
        timeFrame switch
        {
            ScreenerTimeFrame.S1 => "Min1",
            ScreenerTimeFrame.M1 => "Min1",
            ScreenerTimeFrame.M5 => "Min5",
            ScreenerTimeFrame.M15 => "Min15",
            ScreenerTimeFrame.H1 => "Min60",
            _ => throw new ArgumentOutOfRangeException(nameof(timeFrame), timeFrame, "Unsupported chart time frame for MEXC")
        };

    private static string BuildChannel(string symbol, ScreenerTimeFrame timeFrame) =>
        $"spot@public.kline.v3.api.pb@{symbol.ToUpperInvariant()}@{TimeFrameToInterval(timeFrame)}";

    private void OnTrackerKeysChanged(IReadOnlyCollection<KlineKey> keys)
    {
        // Both collections ignore case, so symbols differing only by case collapse into one
        // channel.
        var streams = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);
        var currentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var key in keys)
        {
            // Keys with timeframe H24 never produce a channel.
            if (key.TimeFrame == ScreenerTimeFrame.H24) continue;

            var channel = BuildChannel(key.Symbol, key.TimeFrame);
            var capturedTimeFrame = key.TimeFrame;
            var capturedSymbol = key.Symbol;
            // If two keys build the same channel, such as S1 and M1 of one symbol (both Min1), the
            // later key's handler replaces the earlier one. Updates for that channel are then
            // tagged with that key's time frame only.
            streams[channel] = json => OnKlineMessage(capturedSymbol, capturedTimeFrame, json);
            currentKeys.Add(channel);
        }

        // The map is built outside the lock. The lock orders subscription changes against Dispose
        // and the rate log.
        lock (_gate)
        {
            // Added and removed are only for the log. The mexc figure logged is the previous
            // active count.
            var added = currentKeys.Count(x => !_activeKeys.Contains(x));
            var removed = _activeKeys.Count(x => !currentKeys.Contains(x));
            _logger.LogInformation(
                "MEXC kline stream: subscribers={SubCount}, mexc={MexcCount}, channels={Total}, new={Added}, removed={Removed}",
                _tracker.SubscriberCount, _activeKeys.Count, currentKeys.Count, added, removed);
            // No channels disposes the subscription. The first non-empty set creates one with
            // SubscribeMany, and later sets pass the whole map to Update.
            if (currentKeys.Count == 0)
            {
                _subscription?.Dispose();
                _subscription = null;
            }
            else if (_subscription == null)
            {
                _subscription = _coordinator.SubscribeMany(streams);
            }
            else
            {
                _subscription.Update(streams);
            }
            _activeKeys = currentKeys;
        }
    }

    private void OnKlineMessage(string symbol, ScreenerTimeFrame timeFrame, string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // The fields are read as JSON strings. A missing, empty or unparsable field becomes 0.
            var open = ReadDecimalProperty(root, "o");
            var close = ReadDecimalProperty(root, "c");
            var high = ReadDecimalProperty(root, "h");
            var low = ReadDecimalProperty(root, "l");
            // Volume is the "v" value times the close price. For example, v "2" and close "100"
            // give 200.
            var volume = ReadDecimalProperty(root, "v") * close;

            var candle = new KlineUpdate(
                ExchangeId,
                MarketType,
                symbol,
                timeFrame,
                open,
                close,
                high,
                low,
                volume,
                tradeCount: null);

            // Increments atomically because messages may arrive concurrently. The total is shared
            // with the rate log.
            var count = Interlocked.Increment(ref _totalMessages);
            LogRateIfNeeded(count);

            // Inside the try, so an exception thrown by a Stream observer is caught and logged by
            // the generic handler below.
            _stream.OnNext(candle);
        }
        catch (JsonException parseEx)
        {
            _logger.LogWarning(parseEx, "Failed to parse MEXC JSON for {Symbol} {TimeFrame}", symbol, timeFrame);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing MEXC kline for {Symbol} {TimeFrame}", symbol, timeFrame);
        }
    }

    private static decimal ReadDecimalProperty(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var prop))
            return 0;

        var value = prop.GetString();
        if (string.IsNullOrEmpty(value))
            return 0;

        // The TryParse result is ignored, so on failure the output value stays 0. NumberStyles.Any
        // also accepts thousands separators, currency symbols and exponents.
        decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result);
        return result;
    }

    private DateTime _lastRateLog = DateTime.UtcNow;
    private long _lastMessageCount;
    private long _totalMessages;

    /// <summary>
    /// Logs at most once per 10 seconds. Rate is the number of messages since the last log divided
    /// by the elapsed seconds; for example, 5000 messages in 12.5 s gives 400.
    /// </summary>
    private void LogRateIfNeeded(long totalCount)
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastRateLog).TotalSeconds;
        if (elapsed < 10)
            return;

        var rate = (int)((totalCount - _lastMessageCount) / elapsed);
        _lastRateLog = now;
        _lastMessageCount = totalCount;

        int mexcCount, subCount;
        // Read under _gate because OnTrackerKeysChanged replaces _activeKeys under the same lock.
        lock (_gate) { mexcCount = _activeKeys.Count; }
        subCount = _tracker.SubscriberCount;

        _logger.LogInformation("MEXC kline stream: messages/sec={Rate}, total={Total}, mexc={MexcCount}, subscribers={SubCount}",
            rate, totalCount, mexcCount, subCount);
    }

    public void Dispose()
    {
        _logger.LogInformation("Disposing MEXC Spot kline stream");
        // The subscription is dropped under the lock so a concurrent key change cannot reopen it
        // mid-teardown.
        lock (_gate)
        {
            _subscription?.Dispose();
            _subscription = null;
            _activeKeys.Clear();
        }
        // Observers receive OnCompleted. After Dispose, a late OnNext throws
        // ObjectDisposedException, which OnKlineMessage catches and logs.
        _stream.OnCompleted();
        _stream.Dispose();
    }
}
