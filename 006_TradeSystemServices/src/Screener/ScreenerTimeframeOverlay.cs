/*
 * Keeps percent-change, percent-range, volume and trade-count statistics for the union of keys
 * that registered subscribers ask for, and publishes changes in batches. Each subscriber's high-
 * and low-priority key sets are merged by BuildSelection, which limits the keys of one fixed
 * exchange to a capacity constant using round-robin selection. ApplyUnionChange then diffs the new
 * union against the last applied one to open or close kline stream bindings, trade aggregator
 * bindings and one-off REST fetches. Stream, aggregator and REST results all go into the shared
 * stats dictionary and into pendingBatchUpdates, which a timer flushes to StatsBatchUpdated every
 * three seconds. Other timers drop stats for keys gone from the union for a minute and dispose
 * aggregator bindings unused for fifteen seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Screener;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Screener;

/// <summary>
/// Three locks are used: gate guards the subscriber key sets, latestUnion and the binding
/// dictionaries; applyGate serialises applying a union; batchGate guards pendingBatchUpdates and
/// batchTimer. applyGate is taken before gate, because ApplyUnionChange locks gate inside it. Code
/// that holds gate must therefore never wait for applyGate.
/// </summary>
public sealed class ScreenerTimeframeOverlay : IScreenerTimeframeOverlay, IDisposable
{
    /// <summary>
    /// Handle returned to one subscriber, forwarding its key updates to the owner under its id.
    /// After Dispose, both Update overloads return without doing anything and a second Dispose does
    /// nothing, so RemoveSubscriber runs at most once per handle.
    /// </summary>
    private sealed class OverlaySubscription : IScreenerOverlaySubscription
    {
        private readonly ScreenerTimeframeOverlay owner;
        private readonly int subscriberId;
        private bool disposed;

        public OverlaySubscription(ScreenerTimeframeOverlay owner, int id)
        {
            this.owner = owner;
            subscriberId = id;
        }

        /// <summary>
        /// Treats every key as high priority; the owner's two-argument overload receives an empty
        /// low-priority set.
        /// </summary>
        public void Update(IReadOnlyCollection<OverlayKey> keys)
        {
            if (disposed)
            {
                return;
            }
            owner.UpdateSubscriber(subscriberId, keys);
        }

        public void Update(IReadOnlyCollection<OverlayKey> highPriority, IReadOnlyCollection<OverlayKey> lowPriority)
        {
            if (disposed)
            {
                return;
            }
            owner.UpdateSubscriber(subscriberId, highPriority, lowPriority);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            // Removing the subscriber recomputes the union, so its keys stop being tracked unless
            // another subscriber still wants them.
            owner.RemoveSubscriber(subscriberId);
        }
    }

    /// <summary>
    /// Result of BuildSelection: the keys to track plus, for the capped exchange only, how many
    /// high- and low-priority keys were kept and how many the capacity cut off. The counts only
    /// feed the log line in UpdateSubscriber.
    /// </summary>
    private readonly struct SelectionResult
    {
        private readonly HashSet<OverlayKey> finalUnion;

        private readonly int mexcHighSelected;

        private readonly int mexcHighDropped;

        private readonly int mexcLowSelected;

        private readonly int mexcLowDropped;

        public HashSet<OverlayKey> FinalUnion => finalUnion;

        public int MexcHighSelected => mexcHighSelected;

        public int MexcHighDropped => mexcHighDropped;

        public int MexcLowSelected => mexcLowSelected;

        public int MexcLowDropped => mexcLowDropped;

        public SelectionResult(HashSet<OverlayKey> finalUnion, int mexcHighSelected, int mexcHighDropped, int mexcLowSelected, int mexcLowDropped)
        {
            this.finalUnion = finalUnion;
            this.mexcHighSelected = mexcHighSelected;
            this.mexcHighDropped = mexcHighDropped;
            this.mexcLowSelected = mexcLowSelected;
            this.mexcLowDropped = mexcLowDropped;
        }
    }

    /// <summary>
    /// Ties one kline stream service to this overlay. It registers a subscription, whose Update
    /// sets the symbol and timeframe pairs to stream, and routes the service's stream to the given
    /// callback. Dispose detaches the callback before disposing the subscription.
    /// </summary>
    private sealed class KlineStreamBinding : IDisposable
    {
        private readonly IKlineSubscription subscription;

        private readonly IDisposable streamSubscription;

        public IKlineSubscription Subscription => subscription;

        public KlineStreamBinding(IKlineStreamService service, Action<KlineUpdate> onUpdate)
        {
            subscription = service.RegisterSubscriber();
            streamSubscription = service.Stream.Subscribe(onUpdate);
        }

        public void Dispose()
        {
            streamSubscription.Dispose();
            Subscription.Dispose();
        }
    }

    /// <summary>
    /// Holds one aggregator subscription for an exchange, market and symbol. It keeps the set of
    /// timeframes it was created with, so ApplyUnionChange can tell when it must be rebuilt.
    /// </summary>
    private sealed class TradeAggregatorBinding : IDisposable
    {
        private readonly ITradeAggregatorBinding binding;

        private readonly HashSet<ScreenerTimeFrame> timeFrameSet;

        public TradeAggregatorBinding(TradeAggregator aggregator, string exchangeId, MarketType marketType, string symbol, IReadOnlyList<ScreenerTimeFrame> timeFrames, Action<TradeAggregatorUpdate> onUpdate)
        {
            timeFrameSet = new HashSet<ScreenerTimeFrame>(timeFrames);
            binding = aggregator.Subscribe(exchangeId, marketType, symbol, timeFrames, onUpdate);
        }

        /// <summary>
        /// Compares regardless of order: equal counts and every requested timeframe present mean a
        /// match. For example, stored {Min5, Hour1} matches [Hour1, Min5] but not [Min5]. The lists
        /// built in ApplyUnionChange come from a set of keys, so a symbol's list holds each
        /// timeframe once.
        /// </summary>
        public bool HasSameTimeFrames(IReadOnlyList<ScreenerTimeFrame> timeFrames)
        {
            if (timeFrameSet.Count != timeFrames.Count)
            {
                return false;
            }
            foreach (ScreenerTimeFrame timeFrame in timeFrames)
            {
                if (!timeFrameSet.Contains(timeFrame))
                {
                    return false;
                }
            }
            return true;
        }

        public void Dispose()
        {
            binding.Dispose();
        }
    }

    private readonly IKlineStreamServiceFactory klineFactory;

    private readonly IKlineRestServiceFactory restFactory;

    /// <summary>
    /// Limits simultaneous REST fetches to 10. FetchInitialStatsAsync waits on it and releases it
    /// in its finally block.
    /// </summary>
    private readonly SemaphoreSlim concurrencyGate = new SemaphoreSlim(10, 10);

    /// <summary>
    /// Cancelled in Dispose so queued and running REST fetches stop.
    /// </summary>
    private readonly CancellationTokenSource cts = new CancellationTokenSource();

    private readonly TradeAggregator aggregator;

    private readonly object gate = new object();

    /// <summary>
    /// Per-subscriber key sets, keyed by subscriber id; an id present in
    /// highPriorityKeysBySubscriber is what marks a subscriber as registered. Both dictionaries are
    /// changed only under gate.
    /// </summary>
    private readonly Dictionary<int, HashSet<OverlayKey>> highPriorityKeysBySubscriber = new Dictionary<int, HashSet<OverlayKey>>();

    private readonly Dictionary<int, HashSet<OverlayKey>> lowPriorityKeysBySubscriber = new Dictionary<int, HashSet<OverlayKey>>();

    /// <summary>
    /// Last union computed under gate. Its reference is compared in the apply step to discard
    /// results that a newer computation has superseded.
    /// </summary>
    private HashSet<OverlayKey> latestUnion = new HashSet<OverlayKey>();

    private readonly object applyGate = new object();

    /// <summary>
    /// Union most recently passed to ApplyUnionChange, guarded by applyGate; it is the old side of
    /// the next diff.
    /// </summary>
    private HashSet<OverlayKey> appliedUnion = new HashSet<OverlayKey>();

    /// <summary>
    /// One kline stream binding per exchange and market. It is created on demand and disposed as
    /// soon as no key in the union needs it.
    /// </summary>
    private readonly Dictionary<(string ExchangeId, MarketType MarketType), KlineStreamBinding> klineServices = new Dictionary<(string, MarketType), KlineStreamBinding>();

    private readonly Dictionary<(string ExchangeId, MarketType MarketType, string Symbol), TradeAggregatorBinding> tradeAggregatorBindings = new Dictionary<(string, MarketType, string), TradeAggregatorBinding>();

    /// <summary>
    /// Aggregator bindings no longer in the union, with the UTC time they were marked.
    /// CleanupStaleBindings disposes those older than StaleBindingGraceMs; a binding that is wanted
    /// again is unmarked instead of recreated.
    /// </summary>
    private readonly Dictionary<(string ExchangeId, MarketType MarketType, string Symbol), DateTime> staleTradeAggregatorBindings = new Dictionary<(string, MarketType, string), DateTime>();

    /// <summary>
    /// Keys that left the union while holding stats, with the UTC time they left. Entries older
    /// than MissRetentionMs cause the key's stats to be removed.
    /// </summary>
    private readonly ConcurrentDictionary<OverlayKey, DateTime> missTimestamps = new ConcurrentDictionary<OverlayKey, DateTime>();

    /// <summary>
    /// Used as a concurrent set of keys with a REST fetch queued or running, so each key has at
    /// most one fetch at a time; the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<OverlayKey, byte> inFlightFetches = new ConcurrentDictionary<OverlayKey, byte>();

    private int nextSubscriberId;

    private const int MaxConcurrentFetches = 10;

    /// <summary>
    /// Cumulative counters, updated with Interlocked and read only for the periodic stats log.
    /// </summary>
    private long restFetchesStarted;

    private long restFetchesSucceeded;

    private long restFetchesFailed;

    private long restFetchesSkipped;

    private Timer cleanupTimer;

    /// <summary>
    /// Maximum number of keys from the capped exchange kept in the union. High-priority keys take
    /// it first, and low-priority keys share whatever is left.
    /// </summary>
    private const int MexcKeyCapacity = 2700;

    private const int StaleBindingGraceMs = 15000;

    private const int MissRetentionMs = 60000;

    private Timer bindingCleanupTimer;

    private const int BatchIntervalMs = 3000;

    /// <summary>
    /// Latest TimeframeStats per key, read by TryGet. It is written by the kline callback, the
    /// aggregator callback and REST fetches.
    /// </summary>
    private readonly ConcurrentDictionary<OverlayKey, TimeframeStats> stats = new ConcurrentDictionary<OverlayKey, TimeframeStats>();

    private readonly object batchGate = new object();

    /// <summary>
    /// Changes since the last flush. A later update for the same key overwrites the earlier one, so
    /// each flush carries only the newest stats per key.
    /// </summary>
    private Dictionary<OverlayKey, TimeframeStats> pendingBatchUpdates = new Dictionary<OverlayKey, TimeframeStats>();

    private Timer batchTimer;

    /// <summary>
    /// updatesReceived counts every stream or aggregator callback; updatesPublished counts the
    /// distinct keys flushed. Their ratio in the stats log shows how much batching collapses.
    /// </summary>
    private long updatesReceived;

    private long updatesPublished;

    private DateTime lastStatsLogUtc = DateTime.UtcNow;

    private readonly ILogger<ScreenerTimeframeOverlay> logger;

    /// <summary>
    /// Raised on the batch timer's thread with the newest stats for keys that changed since the
    /// previous flush. Handler exceptions are caught and logged.
    /// </summary>
    public event Action<IReadOnlyList<OverlayStatsUpdate>> StatsBatchUpdated;

    public ScreenerTimeframeOverlay(IKlineStreamServiceFactory klineFactory, IKlineRestServiceFactory restFactory, IMarketDataStreamServiceFactory marketDataFactory, ILogger<ScreenerTimeframeOverlay> logger)
    {
        this.klineFactory = klineFactory;
        this.restFactory = restFactory;
        this.logger = logger;
        // The aggregator is owned by this instance and disposed with it.
        aggregator = new TradeAggregator(marketDataFactory, logger);
    }

    public IScreenerOverlaySubscription RegisterSubscriber()
    {
        // Ids start at 1 and are never reused, so a disposed handle can't affect a later
        // subscriber.
        int subscriberId = Interlocked.Increment(ref nextSubscriberId);
        lock (gate)
        {
            highPriorityKeysBySubscriber[subscriberId] = new HashSet<OverlayKey>();
            lowPriorityKeysBySubscriber[subscriberId] = new HashSet<OverlayKey>();
        }
        LoggerExtensions.LogInformation(logger, c.hy.chp(), subscriberId, highPriorityKeysBySubscriber.Count);
        return new OverlaySubscription(this, subscriberId);
    }

    /// <summary>
    /// Returns null when the key has no stats: before its first stream update or REST fetch, or
    /// after its stats were evicted.
    /// </summary>
    public TimeframeStats TryGet(string exchangeId, MarketType marketType, string symbol, ScreenerTimeFrame timeFrame)
    {
        OverlayKey key = new OverlayKey(exchangeId, marketType, symbol, timeFrame);
        TimeframeStats value;
        return stats.TryGetValue(key, out value) ? value : null;
    }

    private void UpdateSubscriber(int subscriberId, IReadOnlyCollection<OverlayKey> keys)
    {
        UpdateSubscriber(subscriberId, keys, Array.Empty<OverlayKey>());
    }

    /// <summary>
    /// Stores the subscriber's new key sets and recomputes the union under gate, then applies it
    /// under applyGate. It returns early when the subscriber is unknown (already removed), when its
    /// sets are unchanged, or when the recomputed union equals the current one. Repeated identical
    /// updates therefore cost no binding work.
    /// </summary>
    private void UpdateSubscriber(int subscriberId, IReadOnlyCollection<OverlayKey> highPriority, IReadOnlyCollection<OverlayKey> lowPriority)
    {
        HashSet<OverlayKey> hashSet = null;
        int num = 0;
        int num2 = 0;
        int mexcHighSelected = 0;
        int mexcHighDropped = 0;
        int mexcLowSelected = 0;
        int mexcLowDropped = 0;
        lock (gate)
        {
            if (!highPriorityKeysBySubscriber.ContainsKey(subscriberId))
            {
                return;
            }
            // Copies the inputs, so later changes to the caller's collections can't alter the
            // stored sets.
            HashSet<OverlayKey> hashSet2 = new HashSet<OverlayKey>(highPriority);
            HashSet<OverlayKey> hashSet3 = new HashSet<OverlayKey>(lowPriority);
            if (highPriorityKeysBySubscriber[subscriberId].SetEquals(hashSet2) && lowPriorityKeysBySubscriber[subscriberId].SetEquals(hashSet3))
            {
                return;
            }
            highPriorityKeysBySubscriber[subscriberId] = hashSet2;
            lowPriorityKeysBySubscriber[subscriberId] = hashSet3;
            num = hashSet2.Count;
            num2 = hashSet3.Count;
            SelectionResult obj = BuildSelection();
            if (obj.FinalUnion.SetEquals(latestUnion))
            {
                return;
            }
            hashSet = obj.FinalUnion;
            latestUnion = obj.FinalUnion;
            mexcHighSelected = obj.MexcHighSelected;
            mexcHighDropped = obj.MexcHighDropped;
            mexcLowSelected = obj.MexcLowSelected;
            mexcLowDropped = obj.MexcLowDropped;
        }
        if (hashSet != null)
        {
            // Counts union keys per timeframe for the log; for example, three Min5 keys and one
            // Hour1 key give counts 3 and 1.
            Dictionary<ScreenerTimeFrame, int> dictionary = new Dictionary<ScreenerTimeFrame, int>();
            foreach (OverlayKey item in hashSet)
            {
                dictionary.TryGetValue(item.TimeFrame, out var value);
                dictionary[item.TimeFrame] = value + 1;
            }
            LoggerExtensions.LogInformation(logger, c.hy.chq(), subscriberId, num, num2, hashSet.Count, string.Join(c.hy.chr(), dictionary.Select(kvp => $"{kvp.Key}{c.hy.ccp()}{kvp.Value}")), mexcHighSelected, mexcHighDropped, mexcLowSelected, mexcLowDropped, MexcKeyCapacity);
            // Applying runs outside gate so that binding work doesn't block other subscribers'
            // updates. If another thread published a newer union in the meantime, the reference
            // check skips this older one. The newer thread applies its own union against
            // appliedUnion, so the bindings end up matching the newest union.
            lock (applyGate)
            {
                if (ReferenceEquals(hashSet, Volatile.Read(ref latestUnion)))
                {
                    ApplyUnionChange(appliedUnion, hashSet);
                    appliedUnion = hashSet;
                }
            }
        }
    }

    /// <summary>
    /// Drops both of the subscriber's key sets. Like UpdateSubscriber, it recomputes the union and
    /// applies it only if it changed. A second call for the same id finds nothing to remove and
    /// returns.
    /// </summary>
    private void RemoveSubscriber(int subscriberId)
    {
        HashSet<OverlayKey> hashSet = null;
        lock (gate)
        {
            if (!highPriorityKeysBySubscriber.Remove(subscriberId))
            {
                return;
            }
            lowPriorityKeysBySubscriber.Remove(subscriberId);
            SelectionResult obj = BuildSelection();
            if (obj.FinalUnion.SetEquals(latestUnion))
            {
                return;
            }
            hashSet = obj.FinalUnion;
            latestUnion = obj.FinalUnion;
        }
        if (hashSet != null)
        {
            lock (applyGate)
            {
                if (ReferenceEquals(hashSet, Volatile.Read(ref latestUnion)))
                {
                    ApplyUnionChange(appliedUnion, hashSet);
                    appliedUnion = hashSet;
                }
            }
        }
    }

    /// <summary>
    /// Builds the union of all subscribers' keys. Keys of every exchange but one are kept without
    /// limit. Keys of that one exchange, matched case-insensitively on ExchangeId, are limited to
    /// the capacity constant: high-priority keys are picked first by round-robin across
    /// subscribers, then low-priority keys fill the remaining capacity. A key that is high priority
    /// for any subscriber is never treated as low priority. Must be called under gate.
    /// </summary>
    private SelectionResult BuildSelection()
    {
        HashSet<OverlayKey> hashSet = new HashSet<OverlayKey>();
        foreach (HashSet<OverlayKey> value in highPriorityKeysBySubscriber.Values)
        {
            hashSet.UnionWith(value);
        }
        HashSet<OverlayKey> hashSet2 = new HashSet<OverlayKey>();
        foreach (HashSet<OverlayKey> value2 in lowPriorityKeysBySubscriber.Values)
        {
            foreach (OverlayKey item in value2)
            {
                if (!hashSet.Contains(item))
                {
                    hashSet2.Add(item);
                }
            }
        }
        // hashSet3 becomes the final union. The per-subscriber lists feed the round-robin, so one
        // subscriber with many keys can't take the whole capacity.
        HashSet<OverlayKey> hashSet3 = new HashSet<OverlayKey>();
        List<HashSet<OverlayKey>> list = new List<HashSet<OverlayKey>>();
        List<HashSet<OverlayKey>> list2 = new List<HashSet<OverlayKey>>();
        foreach (KeyValuePair<int, HashSet<OverlayKey>> item2 in highPriorityKeysBySubscriber)
        {
            HashSet<OverlayKey> hashSet4 = new HashSet<OverlayKey>();
            foreach (OverlayKey item3 in item2.Value)
            {
                if (string.Equals(item3.ExchangeId, c.hy.chs(), StringComparison.OrdinalIgnoreCase))
                {
                    hashSet4.Add(item3);
                }
            }
            list.Add(hashSet4);
        }
        foreach (KeyValuePair<int, HashSet<OverlayKey>> item4 in lowPriorityKeysBySubscriber)
        {
            HashSet<OverlayKey> hashSet5 = new HashSet<OverlayKey>();
            foreach (OverlayKey item5 in item4.Value)
            {
                if (string.Equals(item5.ExchangeId, c.hy.chs(), StringComparison.OrdinalIgnoreCase) && !hashSet.Contains(item5))
                {
                    hashSet5.Add(item5);
                }
            }
            list2.Add(hashSet5);
        }
        // Totals before capping, used to report how many keys were dropped.
        int mexcHighCount = hashSet.Count(k => string.Equals(k.ExchangeId, c.hy.chs(), StringComparison.OrdinalIgnoreCase));
        int mexcLowCount = hashSet2.Count(k => string.Equals(k.ExchangeId, c.hy.chs(), StringComparison.OrdinalIgnoreCase));
        foreach (OverlayKey item6 in hashSet)
        {
            if (!string.Equals(item6.ExchangeId, c.hy.chs(), StringComparison.OrdinalIgnoreCase))
            {
                hashSet3.Add(item6);
            }
        }
        foreach (OverlayKey item7 in hashSet2)
        {
            if (!string.Equals(item7.ExchangeId, c.hy.chs(), StringComparison.OrdinalIgnoreCase))
            {
                hashSet3.Add(item7);
            }
        }
        HashSet<OverlayKey> hashSet6 = SelectRoundRobin(list, MexcKeyCapacity);
        foreach (OverlayKey item8 in hashSet6)
        {
            hashSet3.Add(item8);
        }
        // Example: if 2500 high-priority keys are selected, low-priority keys share the remaining
        // 200; if high priority uses all 2700, no low-priority keys of that exchange are selected.
        int capacity = Math.Max(0, MexcKeyCapacity - hashSet6.Count);
        HashSet<OverlayKey> hashSet7 = SelectRoundRobin(list2, capacity);
        foreach (OverlayKey item9 in hashSet7)
        {
            hashSet3.Add(item9);
        }
        // Dropped counts are totals minus selected; for example, 3000 distinct high-priority keys
        // with 2700 selected report 300 dropped.
        return new SelectionResult(hashSet3, hashSet6.Count, mexcHighCount - hashSet6.Count, hashSet7.Count, mexcLowCount - hashSet7.Count);
    }

    /// <summary>
    /// Picks up to capacity distinct keys, taking one new key from each bucket per round so that
    /// buckets share the capacity evenly. Each bucket is sorted by symbol, case-insensitively, so
    /// keys are taken in alphabetical symbol order. Returns an empty set when capacity is zero or
    /// negative or there are no buckets.
    /// </summary>
    private static HashSet<OverlayKey> SelectRoundRobin(List<HashSet<OverlayKey>> buckets, int capacity)
    {
        HashSet<OverlayKey> hashSet = new HashSet<OverlayKey>();
        if (capacity <= 0 || buckets.Count == 0)
        {
            return hashSet;
        }
        int count = buckets.Count;
        List<List<OverlayKey>> list = new List<List<OverlayKey>>(count);
        int[] array = new int[count];
        int num = 0;
        foreach (HashSet<OverlayKey> bucket in buckets)
        {
            List<OverlayKey> list2 = bucket.OrderBy(k => k.Symbol, StringComparer.OrdinalIgnoreCase).ToList();
            list.Add(list2);
            num += list2.Count;
        }
        // When everything fits, a key found in several buckets is counted more than once in the
        // total, but the set keeps it only once.
        if (num <= capacity)
        {
            foreach (List<OverlayKey> item in list)
            {
                foreach (OverlayKey item2 in item)
                {
                    hashSet.Add(item2);
                }
            }
            return hashSet;
        }
        // Each round walks the buckets in order. A bucket skips keys already taken from another
        // bucket and contributes its next new key. Example with capacity 3, bucket A [a, b, c] and
        // bucket B [b, d]: round one takes a from A and b from B; round two skips b in A and takes
        // c, which reaches capacity, so d is dropped.
        while (hashSet.Count < capacity)
        {
            bool flag = false;
            for (int i = 0; i < count; i++)
            {
                if (hashSet.Count >= capacity)
                {
                    break;
                }
                while (array[i] < list[i].Count)
                {
                    OverlayKey item3 = list[i][array[i]++];
                    if (hashSet.Add(item3))
                    {
                        flag = true;
                        break;
                    }
                }
            }
            // No bucket contributed a new key this round, so all are exhausted and the loop stops
            // below capacity.
            if (!flag)
            {
                break;
            }
        }
        return hashSet;
    }

    /// <summary>
    /// Moves live state from oldUnion to newUnion. It starts REST fetches for newly added keys and
    /// opens or updates kline and aggregator bindings for the keys in newUnion. Unused kline
    /// bindings close at once, unused aggregator bindings are marked stale, and keys that left the
    /// union are recorded so their stats can expire. Called only under applyGate; it takes gate
    /// itself for the binding dictionaries.
    /// </summary>
    private void ApplyUnionChange(HashSet<OverlayKey> oldUnion, HashSet<OverlayKey> newUnion)
    {
        // A key that is back in the union no longer expires.
        if (!missTimestamps.IsEmpty)
        {
            foreach (OverlayKey item in newUnion)
            {
                missTimestamps.TryRemove(item, out var _);
            }
        }
        int num = 0;
        foreach (OverlayKey item2 in newUnion)
        {
            // A REST fetch seeds a key only if it is not Min1, not served by the aggregator, newly
            // added, still without stats and not already being fetched. TryAdd comes last, so a
            // key is marked in flight only when a fetch will actually start.
            if (item2.TimeFrame == ScreenerTimeFrame.Min1 || TradeAggregator.IsSupported(item2.TimeFrame) || oldUnion.Contains(item2) || stats.ContainsKey(item2) || !inFlightFetches.TryAdd(item2, 0))
            {
                continue;
            }
            // Runs on the thread pool, so applyGate is not held while fetches wait for
            // concurrencyGate.
            Task.Run(() => FetchInitialStatsAsync(item2, cts.Token));
            num++;
        }
        if (num > 0)
        {
            LoggerExtensions.LogInformation(logger, c.hy.cht(), num);
        }
        // Splits the union. Aggregator-supported timeframes are grouped per exchange, market and
        // symbol; other timeframes go to kline streams grouped per exchange and market. Min1 keys
        // get neither.
        Dictionary<(string ExchangeId, MarketType MarketType), List<(string Symbol, ScreenerTimeFrame TimeFrame)>> dictionary = new Dictionary<(string ExchangeId, MarketType MarketType), List<(string Symbol, ScreenerTimeFrame TimeFrame)>>();
        Dictionary<(string ExchangeId, MarketType MarketType, string Symbol), List<ScreenerTimeFrame>> dictionary2 = new Dictionary<(string ExchangeId, MarketType MarketType, string Symbol), List<ScreenerTimeFrame>>();
        foreach (OverlayKey item3 in newUnion)
        {
            if (item3.TimeFrame == ScreenerTimeFrame.Min1)
            {
                continue;
            }
            if (TradeAggregator.IsSupported(item3.TimeFrame))
            {
                (string, MarketType, string) key = (item3.ExchangeId, item3.MarketType, item3.Symbol);
                if (!dictionary2.TryGetValue(key, out var value))
                {
                    value = new List<ScreenerTimeFrame>();
                    dictionary2[key] = value;
                }
                value.Add(item3.TimeFrame);
                continue;
            }
            (string, MarketType) key2 = (item3.ExchangeId, item3.MarketType);
            if (!dictionary.TryGetValue(key2, out var value2))
            {
                value2 = new List<(string, ScreenerTimeFrame)>();
                dictionary[key2] = value2;
            }
            value2.Add((item3.Symbol, item3.TimeFrame));
        }
        lock (gate)
        {
            foreach (KeyValuePair<(string ExchangeId, MarketType MarketType), List<(string Symbol, ScreenerTimeFrame TimeFrame)>> item4 in dictionary)
            {
                if (!klineServices.TryGetValue(item4.Key, out var value3))
                {
                    // When the factory has no service for this exchange and market, its keys get
                    // no stream and no binding is stored, so a later apply tries again.
                    IKlineStreamService service = klineFactory.GetService(item4.Key.ExchangeId, item4.Key.MarketType);
                    if (service == null)
                    {
                        continue;
                    }
                    value3 = new KlineStreamBinding(service, OnKlineUpdate);
                    klineServices[item4.Key] = value3;
                }
                // Passes the full set of symbol and timeframe pairs for this exchange and market
                // each time, not just the changes.
                value3.Subscription.Update(item4.Value);
            }
            // Kline bindings with no keys left are disposed immediately. Removal happens after
            // enumeration because the dictionary can't change while it is being enumerated.
            List<(string ExchangeId, MarketType MarketType)> list5 = new List<(string, MarketType)>();
            foreach (KeyValuePair<(string ExchangeId, MarketType MarketType), KlineStreamBinding> klineService in klineServices)
            {
                if (!dictionary.ContainsKey(klineService.Key))
                {
                    list5.Add(klineService.Key);
                }
            }
            foreach (var item5 in list5)
            {
                klineServices[item5].Dispose();
                klineServices.Remove(item5);
            }
            foreach (KeyValuePair<(string ExchangeId, MarketType MarketType, string Symbol), List<ScreenerTimeFrame>> item6 in dictionary2)
            {
                // A wanted binding is no longer stale, even if it was marked earlier.
                staleTradeAggregatorBindings.Remove(item6.Key);
                if (tradeAggregatorBindings.TryGetValue(item6.Key, out var value4))
                {
                    // A changed timeframe set means replacing the aggregator subscription, because
                    // the binding is created with a fixed list.
                    if (!value4.HasSameTimeFrames(item6.Value))
                    {
                        value4.Dispose();
                        tradeAggregatorBindings[item6.Key] = new TradeAggregatorBinding(aggregator, item6.Key.ExchangeId, item6.Key.MarketType, item6.Key.Symbol, item6.Value, OnTradeAggregatorUpdate);
                    }
                }
                else
                {
                    tradeAggregatorBindings[item6.Key] = new TradeAggregatorBinding(aggregator, item6.Key.ExchangeId, item6.Key.MarketType, item6.Key.Symbol, item6.Value, OnTradeAggregatorUpdate);
                }
            }
            DateTime utcNow = DateTime.UtcNow;
            // Unwanted bindings keep running and keep their first stale timestamp, so the grace
            // period counts from when they were first dropped, not from the latest apply.
            foreach (KeyValuePair<(string ExchangeId, MarketType MarketType, string Symbol), TradeAggregatorBinding> tradeAggregatorBinding in tradeAggregatorBindings)
            {
                if (!dictionary2.ContainsKey(tradeAggregatorBinding.Key) && !staleTradeAggregatorBindings.ContainsKey(tradeAggregatorBinding.Key))
                {
                    staleTradeAggregatorBindings[tradeAggregatorBinding.Key] = utcNow;
                }
            }
            // The cleanup timer is created once, on the first stale binding, and then runs every 5
            // seconds for the life of the instance.
            if (bindingCleanupTimer == null && staleTradeAggregatorBindings.Count > 0)
            {
                bindingCleanupTimer = new Timer(CleanupStaleBindings, null, 5000, 5000);
            }
        }
        DateTime utcNow2 = DateTime.UtcNow;
        // Only keys that have stats need an expiry time; the timestamp is overwritten if the key
        // leaves again.
        foreach (OverlayKey item7 in oldUnion)
        {
            if (!newUnion.Contains(item7) && stats.ContainsKey(item7))
            {
                missTimestamps[item7] = utcNow2;
            }
        }
        // CompareExchange keeps a single cleanup timer if two calls race; the losing call disposes
        // its own timer.
        if (missTimestamps.IsEmpty || cleanupTimer != null)
        {
            return;
        }
        Timer timer = new Timer(CleanupMissedStats, null, 20000, 20000);
        if (Interlocked.CompareExchange(ref cleanupTimer, timer, null) != null)
        {
            timer.Dispose();
        }
    }

    /// <summary>
    /// Runs every 20 seconds and removes stats for keys that have been out of the union longer than
    /// MissRetentionMs. With 60-second retention and a 20-second period, a key's stats go away
    /// between 60 and 80 seconds after it left. Exceptions are logged so the timer callback doesn't
    /// throw.
    /// </summary>
    private void CleanupMissedStats(object _)
    {
        try
        {
            List<OverlayKey> list = new List<OverlayKey>();
            DateTime dateTime = DateTime.UtcNow.AddMilliseconds(-MissRetentionMs);
            // Collects the expired keys first and removes them afterwards, so the cutoff is
            // computed once per pass.
            foreach (KeyValuePair<OverlayKey, DateTime> missTimestamp in missTimestamps)
            {
                if (missTimestamp.Value < dateTime)
                {
                    list.Add(missTimestamp.Key);
                }
            }
            foreach (OverlayKey item in list)
            {
                missTimestamps.TryRemove(item, out var _);
                stats.TryRemove(item, out var _);
            }
            if (list.Count > 0)
            {
                LoggerExtensions.LogDebug(logger, c.hy.chu(), list.Count);
            }
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogWarning(logger, ex, c.hy.chv());
        }
    }

    /// <summary>
    /// Every 5 seconds, disposes aggregator bindings that have been stale longer than
    /// StaleBindingGraceMs and removes that symbol's stats for every aggregator-supported
    /// timeframe. Bindings that were wanted again have already been unmarked by ApplyUnionChange
    /// and are left alone.
    /// </summary>
    private void CleanupStaleBindings(object _)
    {
        try
        {
            List<(string ExchangeId, MarketType MarketType, string Symbol)> list = new List<(string, MarketType, string)>();
            lock (gate)
            {
                DateTime dateTime = DateTime.UtcNow.AddMilliseconds(-StaleBindingGraceMs);
                foreach (KeyValuePair<(string ExchangeId, MarketType MarketType, string Symbol), DateTime> staleTradeAggregatorBinding in staleTradeAggregatorBindings)
                {
                    if (staleTradeAggregatorBinding.Value < dateTime)
                    {
                        list.Add(staleTradeAggregatorBinding.Key);
                    }
                }
                foreach (var item in list)
                {
                    staleTradeAggregatorBindings.Remove(item);
                    if (tradeAggregatorBindings.TryGetValue(item, out var value))
                    {
                        value.Dispose();
                        tradeAggregatorBindings.Remove(item);
                        // Every enum value is tried because the binding's timeframe list isn't
                        // kept here; TryRemove returns false for keys without stats.
                        ScreenerTimeFrame[] array = (ScreenerTimeFrame[])Enum.GetValues(typeof(ScreenerTimeFrame));
                        ScreenerTimeFrame[] array2 = array;
                        foreach (ScreenerTimeFrame screenerTimeFrame in array2)
                        {
                            if (TradeAggregator.IsSupported(screenerTimeFrame))
                            {
                                stats.TryRemove(new OverlayKey(item.ExchangeId, item.MarketType, item.Symbol, screenerTimeFrame), out var _);
                            }
                        }
                    }
                }
            }
            if (list.Count > 0)
            {
                LoggerExtensions.LogInformation(logger, c.hy.chw(), list.Count, StaleBindingGraceMs);
            }
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogWarning(logger, ex, c.hy.chx());
        }
    }

    /// <summary>
    /// Turns an aggregator window into stats. The metric is the percent change from open to last
    /// price; the range is high minus low as a percent of the last price. Example: open 100, last
    /// 105, high 110 and low 95 give metric 5 and range 15/105*100 ≈ 14.29. A zero open or last
    /// price yields 0 for the value that divides by it. The stats are stored and queued for the
    /// next batch.
    /// </summary>
    private void OnTradeAggregatorUpdate(TradeAggregatorUpdate update)
    {
        OpenWindow window = update.Window;
        decimal metricPercent = ((window.OpenPrice > 0m) ? ((window.LastPrice - window.OpenPrice) / window.OpenPrice * 100m) : 0m);
        decimal rangePercent = ((window.LastPrice > 0m) ? ((window.HighPrice - window.LowPrice) / window.LastPrice * 100m) : 0m);
        TimeframeStats timeframeStats = new TimeframeStats(metricPercent, rangePercent, window.SumQuoteVolume, window.Count, DateTime.UtcNow);
        OverlayKey overlayKey = new OverlayKey(update.ExchangeId, update.MarketType, update.Symbol, update.TimeFrame);
        stats[overlayKey] = timeframeStats;
        Interlocked.Increment(ref updatesReceived);
        // The batch timer starts with the first update and keeps firing every BatchIntervalMs;
        // FlushBatch returns early when nothing is queued.
        lock (batchGate)
        {
            pendingBatchUpdates[overlayKey] = timeframeStats;
            if (batchTimer == null)
            {
                batchTimer = new Timer(FlushBatch, null, BatchIntervalMs, BatchIntervalMs);
            }
        }
    }

    /// <summary>
    /// Same computation as the aggregator callback, but it uses the kline close as the last price
    /// along with the kline's own quote volume and trade count.
    /// </summary>
    private void OnKlineUpdate(KlineUpdate update)
    {
        decimal metricPercent = ((update.OpenPrice > 0m) ? ((update.ClosePrice - update.OpenPrice) / update.OpenPrice * 100m) : 0m);
        decimal rangePercent = ((update.ClosePrice > 0m) ? ((update.HighPrice - update.LowPrice) / update.ClosePrice * 100m) : 0m);
        TimeframeStats timeframeStats = new TimeframeStats(metricPercent, rangePercent, update.QuoteVolume, update.TradeCount, DateTime.UtcNow);
        OverlayKey overlayKey = new OverlayKey(update.ExchangeId, update.MarketType, update.Symbol, update.TimeFrame);
        stats[overlayKey] = timeframeStats;
        Interlocked.Increment(ref updatesReceived);
        lock (batchGate)
        {
            pendingBatchUpdates[overlayKey] = timeframeStats;
            if (batchTimer == null)
            {
                batchTimer = new Timer(FlushBatch, null, BatchIntervalMs, BatchIntervalMs);
            }
        }
    }

    /// <summary>
    /// Swaps in an empty dictionary under batchGate, so callbacks can keep queuing while this batch
    /// is published outside the lock.
    /// </summary>
    private void FlushBatch(object _)
    {
        Dictionary<OverlayKey, TimeframeStats> dictionary;
        lock (batchGate)
        {
            if (pendingBatchUpdates.Count == 0)
            {
                return;
            }
            dictionary = pendingBatchUpdates;
            pendingBatchUpdates = new Dictionary<OverlayKey, TimeframeStats>();
        }
        Action<IReadOnlyList<OverlayStatsUpdate>> action = StatsBatchUpdated;
        int count = dictionary.Count;
        // Counted even when no handler is attached, so the stats log reflects flushes, not
        // deliveries.
        Interlocked.Add(ref updatesPublished, count);
        LogStatsIfDue();
        if (action == null)
        {
            return;
        }
        List<OverlayStatsUpdate> list = new List<OverlayStatsUpdate>(count);
        foreach (KeyValuePair<OverlayKey, TimeframeStats> item in dictionary)
        {
            list.Add(new OverlayStatsUpdate(item.Key, item.Value));
        }
        try
        {
            action(list);
        }
        catch (Exception ex)
        {
            LoggerExtensions.LogWarning(logger, ex, c.hy.chy());
        }
    }

    /// <summary>
    /// Writes the counters at most once every 10 seconds. It is called only from FlushBatch after a
    /// non-empty swap, so nothing is logged while no updates arrive. The ratio is updates received
    /// per update published, 0 when nothing has been published; for example, 500 received and 100
    /// published give 5.
    /// </summary>
    private void LogStatsIfDue()
    {
        DateTime utcNow = DateTime.UtcNow;
        if ((utcNow - lastStatsLogUtc).TotalSeconds < 10.0)
        {
            return;
        }
        lastStatsLogUtc = utcNow;
        long num = Interlocked.Read(ref updatesReceived);
        long num2 = Interlocked.Read(ref updatesPublished);
        long num3 = Interlocked.Read(ref restFetchesStarted);
        long num4 = Interlocked.Read(ref restFetchesSucceeded);
        long num5 = Interlocked.Read(ref restFetchesFailed);
        long num6 = Interlocked.Read(ref restFetchesSkipped);
        LoggerExtensions.LogInformation(logger, c.hy.chz(), num, num2, (num2 == 0L) ? 0.0 : ((double)num / (double)num2), stats.Count, num3, num4, num5, num6);
    }

    /// <summary>
    /// Maps overlay timeframes to the chart timeframes the REST service accepts. A null result
    /// means that timeframe gets no REST seeding, and FetchInitialStatsAsync returns.
    /// </summary>
    private static ChartTimeFrame? ToChartTimeFrame(ScreenerTimeFrame timeFrame)
    {
        return timeFrame switch
        {
            ScreenerTimeFrame.Second10 => ChartTimeFrame.Second10,
            ScreenerTimeFrame.Min5 => ChartTimeFrame.Min5,
            ScreenerTimeFrame.Min15 => ChartTimeFrame.Min15,
            ScreenerTimeFrame.Hour1 => ChartTimeFrame.Hour1,
            ScreenerTimeFrame.Hour4 => ChartTimeFrame.Hour4,
            _ => null,
        };
    }

    /// <summary>
    /// Seeds stats for a key from the latest REST candles, so a newly subscribed key has values
    /// before its stream produces any. Stats are checked both before and after waiting on
    /// concurrencyGate because a stream update may arrive in between. The outer finally removes the
    /// key from inFlightFetches, so a later apply can fetch it again.
    /// </summary>
    private async Task FetchInitialStatsAsync(OverlayKey key, CancellationToken cancellationToken)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            if (stats.ContainsKey(key))
            {
                Interlocked.Increment(ref restFetchesSkipped);
                return;
            }
            ChartTimeFrame? chartTimeFrame = ToChartTimeFrame(key.TimeFrame);
            if (!chartTimeFrame.HasValue)
            {
                return;
            }
            IKlineRestService restService = restFactory.GetService(key.ExchangeId, key.MarketType);
            if (restService == null)
            {
                return;
            }
            try
            {
                // Cancellation, or a gate disposed by Dispose, ends the fetch without counting it.
                await concurrencyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                if (stats.ContainsKey(key))
                {
                    Interlocked.Increment(ref restFetchesSkipped);
                    return;
                }
                Interlocked.Increment(ref restFetchesStarted);
                Symbol symbol = new Symbol(key.Symbol);
                // Asks for two candles and uses the last one returned.
                Candle[] result = await restService.GetKlines(symbol, chartTimeFrame.Value, null, null, 2, cancellationToken).ConfigureAwait(false);
                if (result.Length == 0)
                {
                    Interlocked.Increment(ref restFetchesFailed);
                    return;
                }
                Candle candle = result[result.Length - 1];
                decimal metricPercent = ((candle.Open > 0m) ? ((candle.Close - candle.Open) / candle.Open * 100m) : 0m);
                decimal rangePercent = ((candle.Close > 0m) ? ((candle.High - candle.Low) / candle.Close * 100m) : 0m);
                // Approximates quote volume as base volume times close; for example, 1000 units at
                // a close of 2 give 2000. A candle carries no trade count, so it is left null.
                decimal volume = candle.Volume * candle.Close;
                TimeframeStats timeframeStats = new TimeframeStats(metricPercent, rangePercent, volume, null, DateTime.UtcNow);
                // TryAdd keeps any stats a stream wrote during the request and counts this fetch
                // as skipped instead.
                if (stats.TryAdd(key, timeframeStats))
                {
                    Interlocked.Increment(ref restFetchesSucceeded);
                    lock (batchGate)
                    {
                        pendingBatchUpdates[key] = timeframeStats;
                        if (batchTimer == null)
                        {
                            batchTimer = new Timer(FlushBatch, null, BatchIntervalMs, BatchIntervalMs);
                        }
                    }
                }
                else
                {
                    Interlocked.Increment(ref restFetchesSkipped);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref restFetchesFailed);
                LoggerExtensions.LogDebug(logger, ex, c.hy.cvh(), key.ExchangeId, key.MarketType, key.Symbol, key.TimeFrame);
            }
            finally
            {
                concurrencyGate.Release();
            }
        }
        finally
        {
            inFlightFetches.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Cancels fetches first, then stops the timers and the aggregator, then disposes all bindings
    /// and clears the shared state under the locks. Disposal of the token source, gate and
    /// aggregator is each wrapped, so one failure doesn't stop the rest.
    /// </summary>
    public void Dispose()
    {
        try
        {
            cts.Cancel();
        }
        catch
        {
        }
        try
        {
            cts.Dispose();
        }
        catch
        {
        }
        try
        {
            concurrencyGate.Dispose();
        }
        catch
        {
        }
        batchTimer?.Dispose();
        batchTimer = null;
        cleanupTimer?.Dispose();
        cleanupTimer = null;
        bindingCleanupTimer?.Dispose();
        bindingCleanupTimer = null;
        try
        {
            aggregator.Dispose();
        }
        catch
        {
        }
        lock (gate)
        {
            foreach (KlineStreamBinding value in klineServices.Values)
            {
                value.Dispose();
            }
            klineServices.Clear();
            foreach (TradeAggregatorBinding value2 in tradeAggregatorBindings.Values)
            {
                value2.Dispose();
            }
            tradeAggregatorBindings.Clear();
            staleTradeAggregatorBindings.Clear();
            missTimestamps.Clear();
            inFlightFetches.Clear();
            highPriorityKeysBySubscriber.Clear();
            lowPriorityKeysBySubscriber.Clear();
            latestUnion.Clear();
        }
        lock (batchGate)
        {
            pendingBatchUpdates.Clear();
        }
        stats.Clear();
    }
}
