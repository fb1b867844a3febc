/*
 * Streams live OKX candle updates over WebSocket for one market type and republishes them as
 * KlineUpdate values on an Rx subject. Whenever the set of wanted symbol/timeframe keys changes,
 * the subscriber tracker calls SyncGroups. SyncGroups maps each key to a candle channel stream key
 * and a callback, then creates, updates or disposes a single bulk subscription through the
 * coordinator. Incoming raw messages reach OnRawData, which parses every candle row, counts ticks
 * for a throughput log written every ten seconds or more, and pushes the result to Stream.
 * _groupLock guards the bulk subscription and the active key set.
 */
using System.Globalization;
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using TradeSystem.Services.Chart;
using TradeSystem.Services.Okx.Streams;

namespace TradeSystem.Services.Okx.Common.MarketData;

public sealed class OkxKlineStreamService : IKlineStreamService, IDisposable
{
    private readonly IExchangeStreamCoordinator _coordinator;
    /// <summary>
    /// All parsed updates from every subscribed channel go through this one subject, and Dispose
    /// completes it.
    /// </summary>
    private readonly Subject<KlineUpdate> _subject = new();
    private readonly KlineSubscriberTracker _subscriberTracker;
    private readonly object _groupLock = new();
    private IBulkSubscription? _bulkSubscription;
    /// <summary>
    /// Holds stream keys rather than bare instrument ids. SyncGroups replaces it with a new set
    /// instead of changing it in place.
    /// </summary>
    private HashSet<string> _activeInstIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly MarketType _marketType;
    private readonly string _marketTypeLabel;
    private readonly Microsoft.Extensions.Logging.ILogger<OkxKlineStreamService> _logger;
    /// <summary>
    /// Updated with Interlocked because raw-data callbacks can run concurrently. _prevTickLogTime
    /// and _prevTickCount hold the point of the last throughput log.
    /// </summary>
    private long _tickCount;
    private DateTime _prevTickLogTime = DateTime.UtcNow;
    private long _prevTickCount;
    public string ExchangeId => OkxExchangeProtocol.Instance.ExchangeId;
    public MarketType MarketType => _marketType;
    public IObservable<KlineUpdate> Stream => _subject;

    public OkxKlineStreamService(IExchangeStreamCoordinator coordinator, MarketType marketType, Microsoft.Extensions.Logging.ILogger<OkxKlineStreamService> logger)
    {
        _coordinator = coordinator;
        _marketType = marketType;
        _marketTypeLabel = marketType == MarketType.Spot ? "OKX   spot" : "OKX   futures";
        _logger = logger;
        // The tracker receives SyncGroups as its callback, so changes to the subscriber set drive
        // the stream subscriptions.
        _subscriberTracker = new KlineSubscriberTracker(SyncGroups);
    }

    public IKlineSubscription RegisterSubscriber() =>
        _subscriberTracker.Register();
    /// <summary>ScreenerTimeFrame → OKX bar 映射。</summary>
    internal static string GetTimeFrameCode(ScreenerTimeFrame tf) => tf switch
    {
        ScreenerTimeFrame.M1 => "1m",
        ScreenerTimeFrame.M5 => "5m",
        ScreenerTimeFrame.M15 => "15m",
        ScreenerTimeFrame.H1 => "1H",
        ScreenerTimeFrame.H4 => "4H",
        _ => throw new ArgumentOutOfRangeException(nameof(tf), tf, "Unsupported OKX timeframe")
    };

    /// <summary>
    /// Rebuilds the full desired set every time rather than applying a delta. Each callback
    /// captures its own instId and timeFrame copies, so every stream routes its data to the correct
    /// symbol and timeframe.
    /// </summary>
    private void SyncGroups(IReadOnlyCollection<KlineKey> keys)
    {
        var newInstIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var actions = new Dictionary<string, Action<string>>();
        foreach (var key in keys)
        {
            // Keys with the default timeframe are ignored and never reach GetTimeFrameCode, which
            // throws for any unmapped value.
            if (key.TimeFrame == default)
                continue;
            var bar = GetTimeFrameCode(key.TimeFrame);
            var instId = key.Symbol;
            // OKX candle channels are named "candle" + bar (candle1m, candle1H…).
            var streamKey = OkxExchangeProtocol.BuildStreamKey("candle" + bar, instId);

            newInstIds.Add(streamKey);
            var timeFrame = key.TimeFrame;
            // When two keys produce the same stream key, the later key's callback replaces the
            // earlier one.
            actions[streamKey] = data => OnRawData(instId, timeFrame, data);
        }

        // The added and removed counts are only for the log; the coordinator gets the whole action
        // map either way.
        lock (_groupLock)
        {
            var added = newInstIds.Count(k => !_activeInstIds.Contains(k));
            var removed = _activeInstIds.Count(k => !newInstIds.Contains(k));

            _logger.LogInformation(
                "[kDebug] {Label} SyncGroups: {SubCount} subscribers, {PrevSymbols} symbols before, {TotalSymbols} symbols total, {Added} added, {Removed} removed",
                _marketTypeLabel, _subscriberTracker.SubscriberCount, _activeInstIds.Count, newInstIds.Count, added, removed);

            // An empty key set tears the subscription down completely. The first non-empty set
            // creates the subscription, and every later set replaces its actions through Update.
            if (newInstIds.Count == 0)
            {
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
            }
            else if (_bulkSubscription == null)
            {
                _bulkSubscription = _coordinator.SubscribeMany(actions);
            }
            else
            {
                _bulkSubscription.Update(actions);
            }

            // The swap happens inside the lock so that LogTicksPeriodically and the next
            // SyncGroups see a consistent set.
            _activeInstIds = newInstIds;
        }
    }

    private void OnRawData(string symbol, ScreenerTimeFrame tf, string rawData)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawData);
            var root = doc.RootElement;

            JsonElement dataArray;
            // Accepts either a bare array of rows or an object wrapping them in "data". Any other
            // shape is dropped silently.
            if (root.ValueKind == JsonValueKind.Array)
            {
                dataArray = root;
            }
            else if (root.TryGetProperty("data", out var dataProp))
            {
                dataArray = dataProp;
            }
            else
            {
                return;
            }

            if (dataArray.ValueKind != JsonValueKind.Array || dataArray.GetArrayLength() == 0)
                return;

            foreach (var candle in dataArray.EnumerateArray())
            {
                // Rows with fewer than 8 elements are skipped, a stricter minimum than the REST
                // parser's 6.
                if (candle.ValueKind != JsonValueKind.Array || candle.GetArrayLength() < 8)
                    continue;

                var open = ParseDecimal(candle, 1);
                var high = ParseDecimal(candle, 2);
                var low = ParseDecimal(candle, 3);
                var close = ParseDecimal(candle, 4);
                // Volume comes from element 7 here, whereas the REST path reads element 5. Element
                // 0 is not read, so the update carries no candle time.
                var volume = ParseDecimal(candle, 7);

                // Each row in a message becomes its own update, so one message can emit several.
                var update = new KlineUpdate(
                    ExchangeId, _marketType,
                    symbol, tf,
                    open, close, high, low, volume, null);

                // The sequence number comes from the shared counter, so the throughput figure
                // counts candles across all channels.
                var seq = Interlocked.Increment(ref _tickCount);
                LogTicksPeriodically(seq);

                _subject.OnNext(update);
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[kDebug] {Label} WS JSON parse error", _marketTypeLabel);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[kDebug] {Label} WS message handling error", _marketTypeLabel);
        }
    }

    /// <summary>
    /// Returns 0 for a missing index, a null or empty string, or text that does not parse, so a bad
    /// field becomes zero instead of causing the row to be skipped.
    /// </summary>
    private static decimal ParseDecimal(JsonElement candle, int index)
    {
        if (index >= candle.GetArrayLength()) return 0m;
        var s = candle[index].GetString();
        if (string.IsNullOrEmpty(s)) return 0m;
        // The result of TryParse is ignored on purpose: on failure `result` stays 0.
        decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var result);
        return result;
    }

    /// <summary>
    /// Logs at most once per window of at least 10 seconds. For example, a count rising from 1000
    /// to 6000 over 10.0 s logs 500/sec, with the fraction truncated by the int cast.
    /// </summary>
    private void LogTicksPeriodically(long totalCount)
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _prevTickLogTime).TotalSeconds;
        if (elapsed < 10) return;

        var ticksPerSec = (int)((totalCount - _prevTickCount) / elapsed);
        _prevTickLogTime = now;
        _prevTickCount = totalCount;
        var subs = _subscriberTracker.SubscriberCount;
        int syms;
        lock (_groupLock) syms = _activeInstIds.Count;
        _logger.LogInformation(
            "[kDebug] {Label} WS ticks: {TicksPerSec}/sec, total={Total}, {Symbols} symbols subscribed, {SubCount} subscribers",
            _marketTypeLabel, ticksPerSec, totalCount, syms, subs);
    }

    /// <summary>
    /// Releases the bulk subscription and clears the key set under the lock, then completes the
    /// subject so that observers of Stream receive OnCompleted before the subject is disposed.
    /// </summary>
    public void Dispose()
    {
        _logger.LogInformation("[kDebug] {Label} stream service disposing", _marketTypeLabel);
        lock (_groupLock)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
            _activeInstIds.Clear();
        }
        _subject.OnCompleted();
        _subject.Dispose();
    }
}
