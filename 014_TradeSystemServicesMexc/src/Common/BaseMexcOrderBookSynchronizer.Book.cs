using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Services.Mexc.Common;

/// <summary>
/// The book half of the synchronizer: loading a snapshot, applying a diff that the market's
/// subclass has validated, resync on a gap or a crossed book, and emitting the top of the book.
/// Every member here runs under <see cref="BaseMexcOrderBookSynchronizer.Sync"/> unless it says otherwise.
/// </summary>
public abstract partial class BaseMexcOrderBookSynchronizer
{
    /// <summary>Levels per side asked of the REST snapshot.</summary>
    private const int SnapshotDepth = 1000;

    /// <summary>A gap seen within this time of the last one does not start a second resync.</summary>
    private static readonly TimeSpan GapResyncCooldown = TimeSpan.FromSeconds(1);

    private const int ResyncRetryDelaySec = 2;

    private int emitBufferIndex;

    /// <summary>Stops taking diffs; a resync or snapshot still in flight is dropped when it returns.</summary>
    public void Stop()
    {
        lock (Sync)
        {
            if (Stopped)
                return;
            Stopped = true;
            Initialized = false;
            Buffer.Clear();
        }

        Logger.LogInformation("[MEXC {MarketType}] {Symbol} order book synchronizer stopped: diffs={Diffs}, resyncs={Resyncs}",
            MarketTypeLabel, Symbol.Value, DiffsApplied, ResyncCount);
    }

    /// <summary>Levels per side in each emitted update, from 1 to 3000; a loaded book is emitted again at once.</summary>
    public void SetMaxEmitLevels(int levels)
    {
        lock (Sync)
        {
            emissionDepth = Math.Clamp(levels, 1, MaxEmissionDepth);
            if (Initialized)
                Emit();
        }
    }

    /// <summary>Replaces the book with the snapshot and emits it.</summary>
    protected void LoadSnapshot(OrderBookSnapshot snapshot)
    {
        Bids.Clear();
        Asks.Clear();
        ApplyLevels(Bids, snapshot.Bids);
        ApplyLevels(Asks, snapshot.Asks);
        LastUpdateId = snapshot.LastUpdateId;
        LastEventTimeMs = null;
        Emit();
    }

    /// <summary>Applies a diff that follows the book (the subclass checks the sequence) and emits the result.</summary>
    protected void ApplyDiff(OrderBookDiff diff)
    {
        ApplyLevels(Bids, diff.Bids);
        ApplyLevels(Asks, diff.Asks);
        LastUpdateId = diff.LastUpdateId;
        LastEventTimeMs = diff.EventTimeMs ?? LastEventTimeMs;
        DiffsApplied++;
        TrimLevels();
        Emit();
        CheckHealth();
    }

    /// <summary>
    /// A diff that does not follow the book: it is kept for replay and the book is rebuilt from a
    /// new snapshot, at most one resync at a time.
    /// </summary>
    protected void OnGapDetected(OrderBookDiff diff)
    {
        var now = DateTime.UtcNow.Ticks;
        if (lastGapDetectedTicks != 0 && now - lastGapDetectedTicks < GapResyncCooldown.Ticks)
            return;
        lastGapDetectedTicks = now;

        Logger.LogWarning("[MEXC {MarketType}] {Symbol} order book gap: lastUpdateId={Last}, diff {First}..{LastDiff}; resync",
            MarketTypeLabel, Symbol.Value, LastUpdateId, diff.FirstUpdateId, diff.LastUpdateId);
        ScheduleResync();
    }

    private void ScheduleResync()
    {
        if (Interlocked.Exchange(ref resyncScheduled, 1) == 1)
            return;
        ResyncCount++;

        _ = Task.Run(async () =>
        {
            try
            {
                // A failed snapshot is retried until it loads or the synchronizer stops.
                while (!Stopped)
                {
                    try
                    {
                        await StartReinitialize().ConfigureAwait(false);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(ex, "[MEXC {MarketType}] {Symbol} order book resync failed; retry in {Sec} s",
                            MarketTypeLabel, Symbol.Value, ResyncRetryDelaySec);
                        lock (Sync) Reinitializing = false;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(ResyncRetryDelaySec)).ConfigureAwait(false);
                }
            }
            finally
            {
                Interlocked.Exchange(ref resyncScheduled, 0);
            }
        });
    }

    /// <summary>At most every few seconds: a crossed book (best bid at or above best ask) is rebuilt.</summary>
    private void CheckHealth()
    {
        var now = DateTime.UtcNow.Ticks;
        if (now - lastHealthCheckTicks < TimeSpan.FromSeconds(HealthCheckIntervalSec).Ticks)
            return;
        lastHealthCheckTicks = now;

        if (Bids.Count == 0 || Asks.Count == 0)
            return;
        var bestBid = Bids.Keys.First();
        var bestAsk = Asks.Keys.First();
        if (bestBid < bestAsk)
            return;

        Logger.LogWarning("[MEXC {MarketType}] {Symbol} crossed book: bid {Bid} >= ask {Ask}; resync",
            MarketTypeLabel, Symbol.Value, bestBid.Value, bestAsk.Value);
        ScheduleResync();
    }

    private static void ApplyLevels(SortedDictionary<Price, Quantity> side, IReadOnlyList<OrderBookLevel> levels)
    {
        foreach (var level in levels)
        {
            // A zero quantity removes the level.
            if (level.Quantity.Value == 0m)
                side.Remove(level.Price);
            else
                side[level.Price] = level.Quantity;
        }
    }

    /// <summary>
    /// Publishes the top of the book: bids from the best price down, asks from the farthest to the
    /// best (the best ask is the last element), at most emissionDepth per side. The two buffers
    /// alternate, so the lists of the previous update stay intact while this one is built.
    /// </summary>
    private void Emit()
    {
        emitBufferIndex ^= 1;
        var bids = bidsBuffer[emitBufferIndex];
        var asks = asksBuffer[emitBufferIndex];
        bids.Clear();
        asks.Clear();

        foreach (var kvp in Bids)
        {
            if (bids.Count >= emissionDepth) break;
            bids.Add(new OrderBookLevel(kvp.Key, kvp.Value));
        }

        foreach (var kvp in Asks)
        {
            if (asks.Count >= emissionDepth) break;
            asks.Add(new OrderBookLevel(kvp.Key, kvp.Value));
        }

        asks.Reverse();
        Subject.OnNext(new OrderBookUpdate(Symbol, bids, asks, LastUpdateId, LastUpdateId, LastEventTimeMs));
    }
}
