/*
 * Keeps a local bid/ask book for one symbol in step with a MEXC diff stream by combining a REST
 * snapshot with incremental diffs. OnDiffReceived deserializes each message and, under the Sync
 * lock, either queues it in Buffer while no snapshot is loaded or passes it to the subclass's
 * ValidateAndApplyDiff. Initialize and StartReinitialize await a snapshot outside the lock, then
 * under the lock load it and replay Buffer before marking the book initialized. Subclasses supply
 * deserialization, diff validation and a pre-resync hook.
 */
using System.Collections.Concurrent;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Services.Mexc.Common;

public abstract partial class BaseMexcOrderBookSynchronizer
{
    protected readonly Symbol Symbol;
    protected readonly Subject<OrderBookUpdate> Subject;
    protected readonly IOrderBookSnapshotProvider SnapshotProvider;
    protected readonly ILogger Logger;

    protected readonly object Sync = new();
    protected readonly ConcurrentQueue<OrderBookDiff> Buffer = new();

    /// <summary>
    /// Bids are given DescendingPriceComparer in the constructor while Asks use Price's own
    /// ordering, so the two sides enumerate in opposite price order.
    /// </summary>
    protected readonly SortedDictionary<Price, Quantity> Bids;
    protected readonly SortedDictionary<Price, Quantity> Asks = new();
    protected long LastUpdateId;
    protected long? LastEventTimeMs;
    protected bool Initialized;
    protected bool Stopped;
    protected bool Reinitializing;

    protected long DiffsApplied;
    protected int ResyncCount;

    private long lastHealthCheckTicks;
    private const int HealthCheckIntervalSec = 3;
    private const int MaxEmissionDepth = 3000;
    private const int MaxInboundDepth = 200;
    /// <summary>
    /// The starting value 2000 makes TrimLevels return at once; only values from 1 to 1999 enable
    /// trimming.
    /// </summary>
    private int emissionDepth = 2000;

    private long lastGapDetectedTicks;
    private int resyncScheduled;

    private readonly List<OrderBookLevel>[] bidsBuffer = [new(MaxInboundDepth), new(MaxInboundDepth)];
    private readonly List<OrderBookLevel>[] asksBuffer = [new(MaxInboundDepth), new(MaxInboundDepth)];

    protected BaseMexcOrderBookSynchronizer(Symbol symbol,
        Subject<OrderBookUpdate> subject,
        IOrderBookSnapshotProvider snapshotProvider,
        ILogger logger)
    {
        Symbol = symbol;
        Subject = subject;
        SnapshotProvider = snapshotProvider;
        Logger = logger;
        Bids = new SortedDictionary<Price, Quantity>(DescendingPriceComparer.Instance);
    }

    protected abstract string MarketTypeLabel { get; }

    protected abstract void ValidateAndApplyDiff(OrderBookDiff diff);

    protected abstract OrderBookDiff? DeserializeDiff(string json);

    public void OnDiffReceived(string json)
    {
        // Checked before the lock so a stopped synchronizer skips deserialization; messages that
        // deserialize to null are dropped.
        if (Stopped)
            return;

        var diff = DeserializeDiff(json);
        if (diff == null)
            return;

        lock (Sync)
        {
            // Without a loaded snapshot there is no LastUpdateId to validate against, so diffs
            // wait here for ApplyBufferedDiffs.
            if (!Initialized || Reinitializing)
            {
                Buffer.Enqueue(diff.Value);
                return;
            }

            ValidateAndApplyDiff(diff.Value);
        }
    }

    public async Task Initialize()
    {
        // Awaited outside the lock so OnDiffReceived can keep buffering diffs during the fetch.
        var result = await SnapshotProvider.GetSnapshot(Symbol, new OrderBookDepth(SnapshotDepth), CancellationToken.None);

        lock (Sync)
        {
            if (Stopped)
                return;

            LoadSnapshot(result);
            lastGapDetectedTicks = 0;

            Logger.LogInformation($"[MEXC {MarketTypeLabel}] {Symbol} initial snapshot: lastUpdateId={LastUpdateId}");
            // Replay happens before Initialized is set and inside the lock, so live diffs cannot
            // interleave with buffered ones.
            ApplyBufferedDiffs();

            Initialized = true;
        }
    }

    protected void ApplyBufferedDiffs()
    {
        while (Buffer.TryDequeue(out var buffered))
        {
            ValidateAndApplyDiff(buffered);
        }
    }

    private async Task StartReinitialize()
    {
        lock (Sync)
        {
            // Only one resync runs at a time; a second call while one is in flight returns here.
            if (Reinitializing || Stopped) return;
            Reinitializing = true;
            Initialized = false;
            // Diffs buffered before this resync are discarded; with Initialized false, newer diffs
            // queue until the new snapshot loads.
            Buffer.Clear();

            LastUpdateId = 0;
            LastEventTimeMs = null;
            lastGapDetectedTicks = 0;

            OnBeforeReinitialize();
        }

        var result = await SnapshotProvider.GetSnapshot(Symbol, new OrderBookDepth(SnapshotDepth), CancellationToken.None);

        lock (Sync)
        {
            // If stopped during the fetch, the snapshot is discarded and Initialized stays false.
            if (Stopped)
            {
                Reinitializing = false;
                return;
            }

            LoadSnapshot(result);
            Logger.LogInformation($"[MEXC {MarketTypeLabel}] {Symbol} resync snapshot: lastUpdateId={LastUpdateId}");
            ApplyBufferedDiffs();

            Reinitializing = false;
            Initialized = true;
        }
    }

    protected virtual void OnBeforeReinitialize() { }

    private void TrimLevels()
    {
        var effectiveDepth = emissionDepth;
        // Example: emissionDepth 100 gives maxLevels 300 and keepCount 120, so a side is cut back
        // to 120 levels only once it exceeds 300.
        if (effectiveDepth <= 0 || effectiveDepth >= 2000)
            return;

        var maxLevels = effectiveDepth * 3;
        var keepCount = effectiveDepth + 20;

        if (Bids.Count > maxLevels)
            Trim(Bids, keepCount);
        if (Asks.Count > maxLevels)
            Trim(Asks, keepCount);
    }

    private static void Trim(SortedDictionary<Price, Quantity> side, int keepCount)
    {
        if (side.Count <= keepCount)
            return;

        // Keys are gathered first because a SortedDictionary cannot be changed while its Keys are
        // enumerated; the levels farthest along the side's sort order are removed.
        var toRemove = new List<Price>(side.Count - keepCount);
        var i = 0;
        foreach (var key in side.Keys)
        {
            if (i >= keepCount)
                toRemove.Add(key);
            i++;
        }

        foreach (var key in toRemove)
            side.Remove(key);
    }
}
