using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Core.Flip;

namespace TradeSystem.Services.Flip;

/// <summary>
/// Flip 盘口流的共享基类：为每个交易所提供最优一档 stream，把所有 ticker 合并到这条 stream 上。
/// </summary>
/// <remarks>
/// 这是 <see cref="ITopOfBookFeed"/> 的实现基类：
/// 只要覆盖「怎么建 stream 键」和「怎么把一帧 JSON 解析成 <see cref="TopOfBookQuote"/>」两处，
/// 订阅管理、交易所侧复用、广播、诊断统统由基类完成。
/// </remarks>
public abstract class TopOfBookFeedBase : ITopOfBookFeed, IDisposable
{
    private readonly Subject<TopOfBookQuote> _quotes = new();
    private readonly IExchangeStreamCoordinator _coordinator;
    private readonly SymbolSubscriberTracker _subscribers;
    private readonly object _coordinatorGate = new();
    private IBulkSubscription? _bulkSubscription;
    private long _parseErrors;

    // Delay diagnostics: when enabled, every broadcast quote is measured against its exchange timestamp.
    private readonly bool _delayDiagnostics;
    private long _diagWindowStart;
    private long _diagCount;
    private long _diagSumMs;
    private long _diagMinMs;
    private long _diagMaxMs;
    private readonly object _diagGate = new();

    /// <summary>Exchange id.</summary>
    public abstract string ExchangeId { get; }

    /// <summary>The market this feed quotes. One instance covers one market.</summary>
    public abstract MarketType MarketType { get; }

    /// <summary>Builds the exchange stream key for a symbol.</summary>
    protected abstract string BuildStreamKey(string symbol);

    /// <summary>Parses one frame of a symbol's stream into a quote.</summary>
    protected abstract bool TryParse(string symbol, string payload, long receivedMs, out TopOfBookQuote quote);

    protected readonly ILogger Logger;

    protected TopOfBookFeedBase(IExchangeStreamCoordinator coordinator, ILogger logger, bool delayDiagnostics = false)
    {
        _coordinator = coordinator;
        Logger = logger;
        _delayDiagnostics = delayDiagnostics;
        _subscribers = new SymbolSubscriberTracker(Rebind);
    }

    public IObservable<TopOfBookQuote> Quotes => _quotes;

    public ITickerSymbolSubscription RegisterSubscriber() => _subscribers.Register();

    private void Rebind(IReadOnlyCollection<string> symbols)
    {
        // Symbols are compared ignoring case, so "btcusdt" and "BTCUSDT" collapse into one stream
        // key and one handler.
        HashSet<string> next = new(symbols, StringComparer.OrdinalIgnoreCase);
        lock (_coordinatorGate)
        {
            Logger.LogInformation(
                "[{ExchangeId}][{Market}] Rebind issued: subscribers {Previous} -> {Next} symbols.",
                ExchangeId,
                MarketType,
                _boundKeys.Count,
                next.Count);

            // An empty symbol set drops the shared exchange subscription entirely; a later
            // non-empty set opens a new one through the coordinator.
            if (next.Count == 0)
            {
                _bulkSubscription?.Dispose();
                _bulkSubscription = null;
            }
            else
            {
                Dictionary<string, Action<string>> handlers = new(next.Count);
                foreach (string symbol in next)
                {
                    string captured = symbol;
                    // Each closure captures the symbol as subscribed, so a quote carries the
                    // caller's spelling even though the stream key is rebuilt from it; duplicates
                    // differing only in case were already merged by the ignore-case set above.
                    handlers[BuildStreamKey(captured)] = payload => Reroute(captured, payload);
                }

                // The first non-empty set opens the bulk subscription; later sets replace its
                // handler map in place, so the exchange connection is reused rather than rebuilt.
                if (_bulkSubscription is null)
                {
                    _bulkSubscription = _coordinator.SubscribeMany(handlers);
                }
                else
                {
                    _bulkSubscription.Update(handlers);
                }
            }

            // Assigned after the subscription change so the "Previous" count in the log above is
            // the set bound before this rebind.
            _boundKeys = next;
        }
    }

    // Symbols currently bound to the exchange stream; refreshed on every rebind.
    private HashSet<string> _boundKeys = new(StringComparer.OrdinalIgnoreCase);

    private void Reroute(string symbol, string payload)
    {
        // Taken before parsing so the delay measurement excludes parse time and the parser sees
        // the same arrival time.
        long receivedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            if (TryParse(symbol, payload, receivedMs, out TopOfBookQuote quote))
            {
                if (_delayDiagnostics)
                {
                    RecordDiagnostic(quote, receivedMs);
                }

                _quotes.OnNext(quote);
            }
        }
        catch (Exception exception)
        {
            // A malformed frame is dropped; only the first few are logged to avoid log floods.
            if (Interlocked.Increment(ref _parseErrors) <= 3)
            {
                Logger.LogWarning(
                    exception,
                    "[{ExchangeId}][{Market}] Failed to parse {Symbol} payload: {Payload}.",
                    ExchangeId,
                    MarketType,
                    symbol,
                    payload.Length > 300 ? payload[..300] : payload);
            }
        }
    }

    private void RecordDiagnostic(TopOfBookQuote quote, long receivedMs)
    {
        // Positive when the quote arrived after its exchange time; a negative value means the
        // exchange clock runs ahead of the local one.
        long deltaMs = receivedMs - quote.ExchangeTimeMs;
        lock (_diagGate)
        {
            // The first sample of a window seeds start, min and max so stale extremes from the
            // previous window do not leak in.
            if (_diagCount == 0)
            {
                _diagWindowStart = receivedMs;
                _diagMinMs = deltaMs;
                _diagMaxMs = deltaMs;
            }

            if (deltaMs < _diagMinMs)
            {
                _diagMinMs = deltaMs;
            }

            if (deltaMs > _diagMaxMs)
            {
                _diagMaxMs = deltaMs;
            }

            _diagCount++;
            _diagSumMs += deltaMs;

            // A window is reported once a quote arrives at least 1000 ms after the window's first
            // quote; e.g. start 10000 and arrival 11003 logs and resets.
            if (receivedMs - _diagWindowStart < 1000)
            {
                return;
            }

            Logger.LogInformation(
                "[{ExchangeId}][{Market}] quote delay window {Count} quotes: min={MinMs}ms avg={AvgMs}ms max={MaxMs}ms",
                ExchangeId,
                MarketType,
                _diagCount,
                _diagMinMs,
                _diagSumMs / _diagCount,
                _diagMaxMs);
            // Resetting the count makes the next sample reseed start, min and max; the average
            // uses integer division, so 7 ms over 2 quotes shows as 3.
            _diagCount = 0;
            _diagSumMs = 0;
        }
    }

    public void Dispose()
    {
        // Shares the rebind lock so a dispose cannot interleave with a subscription swap.
        lock (_coordinatorGate)
        {
            _bulkSubscription?.Dispose();
            _bulkSubscription = null;
            _boundKeys.Clear();
        }

        // Completes the stream so listeners see the end before the subject is disposed.
        _quotes.OnCompleted();
        _quotes.Dispose();
    }
}

/// <summary>
/// Small JSON helpers shared by the per-exchange Flip parsers.
/// </summary>
/// <remarks>
/// The best bid/ask is read from <c>[[price, amount], ...]</c> arrays; a level only counts when its price is
/// strictly positive.
/// </remarks>
public static class TopOfBookJson
{
    /// <summary>Reads the best <c>[price, amount]</c> level out of a <c>bids</c>/<c>asks</c> array.</summary>
    /// <returns><c>false</c> when the level is missing or its price is not strictly positive.</returns>
    public static bool TryReadTopLevel(
        System.Text.Json.JsonElement container,
        string side,
        out decimal price,
        out decimal quantity)
    {
        price = 0m;
        quantity = 0m;

        if (!container.TryGetProperty(side, out System.Text.Json.JsonElement sideEntries)
            || sideEntries.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return false;
        }

        if (sideEntries.GetArrayLength() == 0)
        {
            return false;
        }

        System.Text.Json.JsonElement best = sideEntries[0];
        if (best.ValueKind != System.Text.Json.JsonValueKind.Array || best.GetArrayLength() < 2)
        {
            return false;
        }

        // A level with a missing, non-numeric, zero or negative price is rejected; only the first
        // array entry is examined.
        if (!TryReadNumber(best[0], out price) || price <= 0m)
        {
            return false;
        }

        // Quantity failures are ignored: an unreadable amount still returns true with quantity 0.
        TryReadNumber(best[1], out quantity);
        return true;
    }

    /// <summary>
    /// Accepts JSON numbers and numeric strings in invariant culture; anything else returns false
    /// with value 0.
    /// </summary>
    public static bool TryReadNumber(System.Text.Json.JsonElement element, out decimal value)
    {
        value = 0m;
        if (element.ValueKind == System.Text.Json.JsonValueKind.Number)
        {
            return element.TryGetDecimal(out value);
        }

        return element.ValueKind == System.Text.Json.JsonValueKind.String
               && decimal.TryParse(
                   element.GetString(),
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out value);
    }

    /// <summary>
    /// Reads a timestamp encoded as Unix milliseconds, either as a number or a numeric string.
    /// Anything else yields <paramref name="fallback"/>.
    /// </summary>
    public static long ReadUnixMs(System.Text.Json.JsonElement element, long fallback)
    {
        // Fractional or out-of-range numbers fail TryGetInt64 and fall through to the fallback.
        if (element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetInt64(out long value))
        {
            return value;
        }

        if (element.ValueKind == System.Text.Json.JsonValueKind.String
            && long.TryParse(element.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long parsed))
        {
            return parsed;
        }

        return fallback;
    }
}
