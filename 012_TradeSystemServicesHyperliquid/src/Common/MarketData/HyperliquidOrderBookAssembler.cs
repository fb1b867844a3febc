/*
 * Keeps one symbol's top-20 order book from l2Book snapshots and bbo updates, and publishes a
 * fresh copy to the subject after each accepted message. Both handlers parse outside the lock and
 * change the two lists only under _sync, so snapshot and bbo messages from different threads never
 * interleave mid-update. Both lists are kept best-first: the highest bid and the lowest ask sit at
 * index 0, and Emit reverses the asks. Counters are incremented under the lock and read through
 * Volatile for monitoring.
 */
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Hyperliquid.Common.Mapping;

namespace TradeSystem.Services.Hyperliquid.Common.MarketData;

/// <summary>
/// Assembles the Hyperliquid TOP-20 book from two feeds:
///
/// <list type="bullet">
///   <item><c>l2Book</c> — reset: full top-20 per side. A snapshot resets the
///         book; old prices must not survive it.</item>
///   <item><c>bbo</c> — every top-of-book change. Both sides are applied, and
///         each side's sweep discards levels that the bbo proves dead: levels
///         better than the new best on the same side, and opposite levels that
///         would cross it. A bbo older than the current snapshot is discarded
///         as stale.</item>
/// </list>
/// </summary>
internal sealed partial class HyperliquidOrderBookAssembler {
    private const int MaxDepth = 20;

    private readonly Symbol _symbol;
    private readonly Subject<OrderBookUpdate> _subject;
    private readonly ILogger _logger;
    private readonly string _marketLabel;

    /// <summary>
    /// Exchange time of the latest snapshot. Zero means there is none yet, and bbo updates are
    /// ignored until it is set.
    /// </summary>
    private long _snapshotTimeMs;
    private long _lastEventTimeMs;
    /// <summary>
    /// Local Environment.TickCount64 at the last snapshot, so the snapshot's age can be measured
    /// without relying on exchange clocks.
    /// </summary>
    private long _lastSnapshotLocalTicks;
    private long _snapshots;
    private long _bboApplied;
    private long _bboStale;
    private long _emits;
    private int _parseErrors;

    private readonly object _sync = new();

    /// <summary>
    /// The capacity leaves room for bbo inserts before each side is truncated back to MaxDepth.
    /// </summary>
    private readonly List<OrderBookLevel> _bids = new(MaxDepth + 2);
    private readonly List<OrderBookLevel> _asks = new(MaxDepth + 2);

    public HyperliquidOrderBookAssembler(
        Symbol symbol,
        Subject<OrderBookUpdate> subject,
        string marketLabel,
        ILogger logger) {
        this._symbol = symbol;
        this._subject = subject;
        this._marketLabel = marketLabel;
        this._logger = logger;
    }

    public bool HasSnapshot => Volatile.Read(ref _snapshotTimeMs) > 0L;
    public long Snapshots => Volatile.Read(ref _snapshots);
    public long BboApplied => Volatile.Read(ref _bboApplied);
    public long BboStale => Volatile.Read(ref _bboStale);
    public long Emits => Volatile.Read(ref _emits);
    public long LastEventTimeMs => Volatile.Read(ref _lastEventTimeMs);

    public long MillisecondsSinceLastSnapshot {
        get {
            var ticks = Volatile.Read(ref _lastSnapshotLocalTicks);
            // Returns long.MaxValue before the first snapshot, so an age check treats the book as
            // stale.
            return ticks != 0L ? Environment.TickCount64 - ticks : long.MaxValue;
        }
    }

    public void OnL2Book(string json) {
        try {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A message without a levels array of at least two elements (bids, then asks) is
            // dropped without touching the book.
            if (!root.TryGetProperty("levels", out var levels) ||
                levels.ValueKind != JsonValueKind.Array ||
                levels.GetArrayLength() < 2) {
                return;
            }

            var timeMs = HyperliquidJson.ReadInt64(root, "time");
            lock (_sync) {
                _bids.Clear();
                _asks.Clear();
                ReadSide(levels[0], _bids);
                ReadSide(levels[1], _asks);
                // A snapshot whose time reads as zero leaves HasSnapshot false, and bbo updates
                // keep being ignored.
                _snapshotTimeMs = timeMs;
                _lastEventTimeMs = timeMs;
                Volatile.Write(ref _lastSnapshotLocalTicks, Environment.TickCount64);
                _snapshots++;
                this.Emit(timeMs);
            }
        } catch (Exception ex) {
            this.LogParseError(ex, "l2Book", json);
        }
    }

    public void OnBbo(string json) {
        try {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("bbo", out var bbo) ||
                bbo.ValueKind != JsonValueKind.Array ||
                bbo.GetArrayLength() < 2) {
                return;
            }

            var timeMs = HyperliquidJson.ReadInt64(root, "time");
            // Either side may be missing; one valid side is enough to apply the update.
            var hasBid = TryReadLevel(bbo[0], out var bid);
            var hasAsk = TryReadLevel(bbo[1], out var ask);
            if (!hasBid && !hasAsk) {
                return;
            }

            lock (_sync) {
                if (_snapshotTimeMs == 0L) {
                    return;
                }
                // A bbo with the same time as the snapshot is still applied; only strictly older
                // ones are counted as stale.
                if (timeMs < _snapshotTimeMs) {
                    _bboStale++;
                    return;
                }

                if (hasBid) {
                    // Example: with bids 100, 99, 98 and a new bid of 99.5, level 100 is dropped
                    // and 99 differs, so 99.5 is inserted, giving 99.5, 99, 98. Any ask at or
                    // below 99.5 is then removed.
                    while (_bids.Count > 0 && _bids[0].Price > bid.Price) {
                        _bids.RemoveAt(0);
                    }
                    if (_bids.Count > 0 && _bids[0].Price == bid.Price) {
                        // At an equal price the size is replaced in place, so the depth does not
                        // change.
                        _bids[0] = bid;
                    } else {
                        _bids.Insert(0, bid);
                    }
                    while (_asks.Count > 0 && _asks[0].Price <= bid.Price) {
                        _asks.RemoveAt(0);
                    }
                }

                if (hasAsk) {
                    // This mirrors the bid sweep: asks below the new best ask are dropped, and
                    // bids at or above it would cross it, so they are removed too.
                    while (_asks.Count > 0 && _asks[0].Price < ask.Price) {
                        _asks.RemoveAt(0);
                    }
                    if (_asks.Count > 0 && _asks[0].Price == ask.Price) {
                        _asks[0] = ask;
                    } else {
                        _asks.Insert(0, ask);
                    }
                    while (_bids.Count > 0 && _bids[0].Price >= ask.Price) {
                        _bids.RemoveAt(0);
                    }
                }

                // An insert can grow a side to MaxDepth + 1; the worst levels beyond the limit are
                // cut off.
                if (_bids.Count > MaxDepth) {
                    _bids.RemoveRange(MaxDepth, _bids.Count - MaxDepth);
                }
                if (_asks.Count > MaxDepth) {
                    _asks.RemoveRange(MaxDepth, _asks.Count - MaxDepth);
                }

                _bboApplied++;
                _lastEventTimeMs = timeMs;
                this.Emit(timeMs);
            }
        } catch (Exception ex) {
            this.LogParseError(ex, "bbo", json);
        }
    }

    /// <summary>
    /// Called under _sync from both handlers, so subscribers run while the lock is held. It copies
    /// both lists so later changes never reach a published update, and it passes the event time as
    /// all three timestamps.
    /// </summary>
    private void Emit(long eventTimeMs) {
        var bids = _bids.ToArray();
        // Asks are published worst-first: the best ask is the last element.
        var asks = new OrderBookLevel[_asks.Count];
        // Example: stored asks 101, 102, 103 are published as 103, 102, 101.
        for (var i = 0; i < _asks.Count; i++) {
            asks[_asks.Count - 1 - i] = _asks[i];
        }

        _emits++;
        _subject.OnNext(new OrderBookUpdate(_symbol, bids, asks, eventTimeMs, eventTimeMs, eventTimeMs));
    }

    private static void ReadSide(JsonElement side, List<OrderBookLevel> target) {
        if (side.ValueKind != JsonValueKind.Array) {
            return;
        }

        foreach (var item in side.EnumerateArray()) {
            // Snapshot levels with zero size are skipped; TryReadLevel by itself accepts any size
            // that parses.
            if (TryReadLevel(item, out var level) && level.Quantity.Value > 0m) {
                target.Add(level);
            }
        }
    }

    private static bool TryReadLevel(JsonElement level, out OrderBookLevel result) {
        result = default;
        if (level.ValueKind != JsonValueKind.Object) {
            return false;
        }

        var px = HyperliquidJson.ReadDecimal(level, "px");
        var sz = HyperliquidJson.ReadDecimal(level, "sz");
        // A level needs a positive price and a size that parses.
        if (px is not > 0m || sz == null) {
            return false;
        }

        result = new OrderBookLevel(new Price(px.Value), new Quantity(sz.Value));
        return true;
    }
}
