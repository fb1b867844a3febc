/*
 * Turns a set of requested (symbol, timeframe) pairs into Bitget kline stream subscriptions and
 * republishes each incoming candle row as a KlineUpdate on one observable. The subscriber tracker,
 * built with ReplaceSubscriptions as its callback, hands over the key set. ReplaceSubscriptions
 * maps each key to an argument key and a handler, then under _lock creates, updates or drops the
 * single bulk subscription held from the coordinator. Each handler parses its JSON payload in
 * HandleMessage, pushes rows to Stream and counts them for a throughput log written at most every
 * ten seconds. Dispose releases the bulk subscription and completes the stream.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Bitget.Common.MarketData;

public sealed class BitgetKlineStreamService : IKlineStreamService
{
    private readonly IExchangeStreamCoordinator _coordinator;
    /// <summary>
    /// Used only as a log label: the USDT contract type for Futures, the USDC one for any other
    /// market type.
    /// </summary>
    private readonly string _category;
    private readonly string _instType;
    private readonly ILogger<BitgetKlineStreamService> _logger;
    private readonly KlineSubscriberTracker _subscriberTracker;
    /// <summary>
    /// Null whenever no argument keys are wanted; read and written only under _lock.
    /// </summary>
    private IBulkSubscription _bulk;
    /// <summary>
    /// Last applied set of "instType:interval:symbol" keys, compared case-insensitively and swapped
    /// wholesale under _lock rather than edited in place.
    /// </summary>
    private HashSet<string> _desiredArgKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>
    /// Running total of pushed candles, bumped with Interlocked so concurrent handler calls don't
    /// lose counts; the two fields below hold the state of the last throughput report.
    /// </summary>
    private long _messageCount;
    private long _lastReportedCount;
    private DateTime _lastReportTime = DateTime.UtcNow;

    public BitgetKlineStreamService(
        IExchangeStreamCoordinator coordinator,
        MarketType marketType,
        string instType,
        ILogger<BitgetKlineStreamService> logger)
    {
        _coordinator = coordinator;
        MarketType = marketType;
        _instType = instType;
        _category = marketType == MarketType.Futures ? BitgetConstants.MarketTypes.USDT_CONTRACT : BitgetConstants.MarketTypes.USDC_CONTRACT;
        _logger = logger;
        _subscriberTracker = new KlineSubscriberTracker(ReplaceSubscriptions);
    }

    public string ExchangeId => BitgetConstants.Exchange.ExchangeId;
    public MarketType MarketType { get; }

    private readonly Subject<KlineUpdate> _subject = new();
    public IObservable<KlineUpdate> Stream => _subject;

    public IKlineSubscription RegisterSubscriber() => _subscriberTracker.Register();

    /// <summary>
    /// Supports only M1, M5, M15, H1 and H4. Any other timeframe throws. ReplaceSubscriptions
    /// screens out only H24, so a new timeframe needs a case here first.
    /// </summary>
    internal static string ToBitgetInterval(ScreenerTimeFrame tf) => tf switch
    {
        ScreenerTimeFrame.M1 => BitgetConstants.IntervalTimes.ONE_MIN,
        ScreenerTimeFrame.M5 => BitgetConstants.IntervalTimes.FIVE_MIN,
        ScreenerTimeFrame.M15 => BitgetConstants.IntervalTimes.FIFTEEN_MIN,

        ScreenerTimeFrame.H1 => BitgetConstants.IntervalTimes.ONE_HOUR,
        ScreenerTimeFrame.H4 => BitgetConstants.IntervalTimes.FOUR_HOUR,
        _ => throw new ArgumentOutOfRangeException(nameof(tf), tf, "Unsupported time frame")
    };

    private void ReplaceSubscriptions(IReadOnlyCollection<KlineKey> keys)
    {
        var desiredArgKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var handlers = new Dictionary<string, Action<string>>();

        foreach (var key in keys)
        {
            // Keys with an H24 timeframe get no stream, because they have no exchange interval.
            if (key.TimeFrame != ScreenerTimeFrame.H24)
            {
                var binanceInterval = ToBitgetInterval(key.TimeFrame);
                // For example, a BTCUSDT key at M5 gives the instType, then the five-minute
                // interval string, then "BTCUSDT", joined by colons.
                var subKey = $"{_instType}:{binanceInterval}:{key.Symbol}";
                desiredArgKeys.Add(subKey);

                var symbol = key.Symbol;
                var timeFrame = key.TimeFrame;
                // Each handler closes over its own key's symbol and timeframe, so a payload is
                // tagged with the pair it was subscribed for rather than with anything read from
                // the JSON.
                handlers[subKey] = json => HandleMessage(symbol, timeFrame, json);
            }
        }

        lock (_lock)
        {
            // The added and removed counts feed only the log line; a previous set {A,B} and a
            // desired set {B,C} give added 1 and removed 1.
            var missing = desiredArgKeys.Count(k => !_desiredArgKeys.Contains(k));
            var extra = _desiredArgKeys.Count(k => !desiredArgKeys.Contains(k));
            _logger.LogInformation(
                "[{Category}KlineStreamService] Replacing subscriber set (subscribers={Subscribers}, previous={Previous}, desired={Desired}, added={Added}, removed={Removed})",
                _category,
                _subscriberTracker.SubscriberCount,
                _desiredArgKeys.Count,
                desiredArgKeys.Count,
                missing,
                extra);

            // An empty desired set disposes the bulk subscription, a first non-empty set creates
            // one through the coordinator, and later sets pass the full handler map to Update.
            if (desiredArgKeys.Count == 0)
            {
                _bulk?.Dispose();
                _bulk = null;
            }
            else if (_bulk == null)
            {
                _bulk = _coordinator.SubscribeMany(handlers);
            }
            else
            {
                _bulk.Update(handlers);
            }

            // Stored only after the coordinator call returns, so a throw from SubscribeMany or
            // Update leaves the previous set recorded.
            _desiredArgKeys = desiredArgKeys;
        }
    }

    private void HandleMessage(string symbol, ScreenerTimeFrame timeFrame, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Payloads without a data property, or whose data is not an array or is empty, are
            // ignored without logging.
            if (!root.TryGetProperty("data", out var dataArr))
                return;

            if (dataArr.ValueKind != JsonValueKind.Array || dataArr.GetArrayLength() == 0)
                return;

            foreach (var item in dataArr.EnumerateArray())
            {
                // Rows shorter than seven elements are skipped because volume is read from index
                // 6; the timestamp at index 0 is not used, and the last KlineUpdate argument is
                // passed as null.
                if (item.ValueKind == JsonValueKind.Array && item.GetArrayLength() >= 7)
                {
                    var open = GetBitgetDecimal(item, 1);
                    var high = GetBitgetDecimal(item, 2);
                    var low = GetBitgetDecimal(item, 3);
                    var close = GetBitgetDecimal(item, 4);
                    var volume = GetBitgetDecimal(item, 6);
                    var kline = new KlineUpdate(
                        ExchangeId,
                        MarketType,
                        symbol,
                        timeFrame,
                        open,
                        close,
                        high,
                        low,
                        volume,
                        null);

                    // Every pushed row counts toward the report, whether or not a rate is logged
                    // on this call.
                    var count = Interlocked.Increment(ref _messageCount);
                    ReportMessageCount(count);
                    _subject.OnNext(kline);
                }
            }
        }
        catch (JsonException jsonEx)
        {
            _logger.LogWarning(jsonEx, "[{Category}KlineStreamService] Failed to parse kline payload", _category);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Category}KlineStreamService] Error handling kline message", _category);
        }
    }

    /// <summary>
    /// Bitget kline data[] rows are arrays: [timestamp, open, high, low, close, baseVol,
    /// quoteVol]. Index 1 = open, 2 = high, 3 = low, 4 = close, 6 = quote-asset volume
    /// (USDT for USDT-perp, USDC for USDC-perp).
    /// </summary>
    private static decimal GetBitgetDecimal(JsonElement arr, int idx)
    {
        // Out-of-range indexes, JSON null, empty strings and unparsable text all yield 0;
        // NumberStyles.Any also accepts signs, exponents, thousands separators and currency
        // symbols.
        if (idx >= arr.GetArrayLength())
            return 0m;
        var val = arr[idx].GetString();
        if (string.IsNullOrEmpty(val))
            return 0m;
        decimal.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var result);
        return result;
    }

    private void ReportMessageCount(long currentCount)
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastReportTime).TotalSeconds;

        // Reports at most once per ten seconds; calls inside that window return without touching
        // any state.
        if (elapsed < 10)
            return;

        // The rate is the count delta over the elapsed seconds, truncated: 1,500 now, 500 at the
        // last report and 12.5 s elapsed give 80.
        var msgPerSec = (int)((currentCount - _lastReportedCount) / elapsed);
        _lastReportTime = now;
        _lastReportedCount = currentCount;

        int subscriberCount = _subscriberTracker.SubscriberCount;
        int desiredCount;
        lock (_lock)
            desiredCount = _desiredArgKeys.Count;

        _logger.LogInformation("[{Category}KlineStreamService] {Msg:F1} msg/s (~{Total:N0} total, desired: {Desired}, subscribers: {Subscribers})",
            _category, msgPerSec, currentCount, desiredCount, subscriberCount);
    }

    public void Dispose()
    {
        _logger.LogInformation("[{Category}KlineStreamService] Disposing...", _category);
        // The bulk subscription is released under the same lock ReplaceSubscriptions uses, and the
        // subject is completed before it is disposed so observers receive OnCompleted.
        lock (_lock)
        {
            _bulk?.Dispose();
            _bulk = null;
            _desiredArgKeys.Clear();
        }
        _subject.OnCompleted();
        _subject.Dispose();
    }
}
