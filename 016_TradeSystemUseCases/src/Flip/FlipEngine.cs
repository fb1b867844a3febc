/*
 * Detects flip-arbitrage signals: when a leader exchange's mid price moves past a threshold and
 * the follower exchange's quote has not yet caught up, it opens a signal, follows it until the gap
 * collapses or times out, and publishes Opened, Updated, Closed and TimedOut events. Feed
 * callbacks only store the newest quote in each FlipPair and enqueue the pair. A single dispatcher
 * thread drains the channel and runs ProcessPair, which owns all per-pair prices, basis, signal
 * state and lead races. SetPairs swaps the symbol-to-pair lookup tables under a lock, and a
 * one-second timer re-enqueues pairs with live signals so timeouts fire without new quotes. Start
 * subscribes the feeds and launches the dispatcher; exchange lead wins accumulate until
 * DrainLeadWins collects them.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Flip;
using System.Diagnostics;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Channels;

namespace TradeSystem.UseCases.Flip;

/// <summary>
/// Движок Flip-арбитража. Котировки приходят через push-фиды. Обработчик фида только
/// сохраняет котировку в паре и ставит пару в очередь. Условия паттерна, базис, ведение
/// сигналов и учёт опережения бирж выполняются в одном потоке-диспатчере.
/// </summary>
public sealed class FlipEngine : IDisposable
{
    /// <summary>
    /// Leader history is kept eight times deeper than follower history, because leader moves are
    /// looked up over MoveWindowMs for both lead races and signals.
    /// </summary>
    private const int LeaderHistoryCapacity = 1024;
    private const int FollowerHistoryCapacity = 128;
    /// <summary>
    /// A pair may raise a signal only after its basis has been averaged from at least this many
    /// follower updates, so the first few noisy gaps cannot trigger entries.
    /// </summary>
    private const int MinimumBasisSamples = 10;
    /// <summary>
    /// Minimum spacing between Updated events for one open signal, in milliseconds, measured on the
    /// wall clock passed in as the event time.
    /// </summary>
    private const int ChartIntervalMs = 100;
    /// <summary>
    /// Decay is marked once the current deviation falls to 75% of the peak; for example, a peak of
    /// 0.8% marks decay at 0.6% or below.
    /// </summary>
    private const double HoldDecayFraction = 0.75;
    /// <summary>
    /// Weight of each new sample in the exponential average of feed delay: estimate += (sample -
    /// estimate) * 0.05.
    /// </summary>
    private const double DelaySmoothing = 0.05;

    /// <summary>
    /// One tracker per feed, in the order of the constructor's feed list; the array is never
    /// resized after construction.
    /// </summary>
    private readonly DelayTracker[] _trackers;
    /// <summary>
    /// Case-insensitive exchange id lookup; if two feeds share an id, the later feed replaces the
    /// earlier one here while both stay in _trackers.
    /// </summary>
    private readonly Dictionary<string, DelayTracker> _byExchange = new(StringComparer.OrdinalIgnoreCase);
    private readonly Subject<FlipSignalEvent> _subject = new();
    /// <summary>
    /// Single reader (the dispatcher thread) and many writers (feed callbacks, the timer and
    /// SetPairs), unbounded so TryWrite in Notify never has to wait.
    /// </summary>
    private readonly Channel<FlipPair> _channel = Channel.CreateUnbounded<FlipPair>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    private readonly CancellationTokenSource _cts = new();
    private readonly ILogger<FlipEngine> _logger;
    /// <summary>
    /// Serializes SetPairs calls so that only one rebuild of the lookup tables runs at a time.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Open lead races keyed by display symbol plus move sign; only ProcessPair touches this map,
    /// so it needs no lock.
    /// </summary>
    private readonly Dictionary<string, LeadRace> _leadRaces = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Win counts keyed by display symbol plus winning exchange; filled on the dispatcher thread
    /// and emptied by DrainLeadWins, so every access goes through _leadGate.
    /// </summary>
    private readonly Dictionary<string, int> _leadWins = new(StringComparer.Ordinal);
    private readonly object _leadGate = new();

    /// <summary>
    /// Replaced as a whole array by SetPairs and only read elsewhere, so readers on other threads
    /// iterate a consistent snapshot.
    /// </summary>
    private volatile FlipPair[] _pairs = [];
    /// <summary>
    /// Swapped as a whole object; ProcessPair and Dispose copy it into a local so that one pass
    /// uses a single settings instance.
    /// </summary>
    private volatile FlipSettings _settings = new();
    private Timer? _staleTimer;
    private Thread? _workerThread;
    private bool _disposed;

    private long _signalSequence;
    private long _raised;
    private long _closed;
    private long _timedOut;
    private long _rejectedByGate;
    /// <summary>
    /// Exponential average of ProcessPair time in microseconds, written only by the dispatcher
    /// thread.
    /// </summary>
    private double _dispatchMicrosAverage;
    /// <summary>
    /// Peak dispatch time since the last LogStats call, which resets it to zero.
    /// </summary>
    private double _dispatchMicrosMax;
    /// <summary>
    /// Counts pairs currently in the channel: Notify increments it and the dispatcher decrements it
    /// on every read.
    /// </summary>
    private int _queueDepth;
    private DateTime _statsTimestamp = DateTime.UtcNow;

    /// <summary>Окно, в котором движения одного инструмента на разных биржах считаются одним событием, мс.</summary>
    private const int LeadWindowMs = 2_000;
    /// <summary>
    /// Holds the wall-clock Unix milliseconds of the last lead-race sweep, which ProcessPair runs
    /// at most once per second.
    /// </summary>
    private long _lastStaleSweepTicks;
    /// <summary>
    /// Environment.TickCount64 value of the previous timer tick; zero means no tick has happened
    /// yet.
    /// </summary>
    private long _lastTimerTick;

    public FlipEngine(IReadOnlyList<ITopOfBookFeed> feeds, IServerTimeSynchronizerProvider clocks,
        ILogger<FlipEngine> logger)
    {
        _logger = logger;
        _trackers = new DelayTracker[feeds.Count];
        for (var i = 0; i < feeds.Count; i++)
        {
            // Each tracker pairs a feed with the clock synchronizer for that exchange, whose
            // offset drives both delay measurement and local-time conversion.
            var tracker = new DelayTracker(feeds[i], clocks.Get(feeds[i].ExchangeId));
            _trackers[i] = tracker;
            _byExchange[tracker.Feed.ExchangeId] = tracker;
        }
    }

    /// <summary>Поток событий сигналов: открытие, обновление и закрытие.</summary>
    public IObservable<FlipSignalEvent> Signals => _subject;

    public bool IsRunning => _workerThread is not null;

    /// <summary>
    /// Takes effect from the next ProcessPair call; an open signal is then judged by the new
    /// thresholds.
    /// </summary>
    public void ApplySettings(FlipSettings settings) => _settings = settings;

    public void Start()
    {
        ThrowIfDisposed();
        // A second Start is ignored, so feeds are subscribed only once.
        if (_workerThread is not null)
            return;

        foreach (var tracker in _trackers)
        {
            // Each lambda captures its own tracker, so OnQuote always knows which exchange a quote
            // came from.
            var captured = tracker;
            // The subscriber handle is stored so that RefreshSubscriptions can later tell the feed
            // which symbols to deliver.
            captured.Aggregator = captured.Feed.RegisterSubscriber();
            captured.Subscription = captured.Feed.Quotes.Subscribe(q => OnQuote(captured, q));
        }

        // A dedicated background thread at above-normal priority, so a blocking wait on the
        // channel does not tie up a thread-pool thread and the process can exit without joining
        // it.
        var worker = new Thread(TradeProcessorLoop)
        {
            IsBackground = true, Name = FlipConstants.ProcessorThreadName, Priority = ThreadPriority.AboveNormal,
        };
        _workerThread = worker;
        worker.Start();
        // First tick after one second and then every second; OnTimerTick uses the gap between
        // ticks to detect pauses.
        _staleTimer = new Timer(OnStaleTimer, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // Runs after subscribing, because Aggregator is null until RegisterSubscriber has been
        // called.
        RefreshSubscriptions();
        _logger.LogInformation(FlipConstants.StartedScanLogTemplate,
            string.Join(FlipConstants.FlipExchangeSeparator, _trackers.Select(t => t.Feed.ExchangeId)),
            _pairs.Length);
    }

    /// <summary>
    /// Замена набора пар. Пары с неизвестной биржей или с одной и той же биржей у лидера
    /// и последователя пропускаются; удалённые пары помечаются и закрываются диспатчером.
    /// </summary>
    public void SetPairs(IReadOnlyList<FlipInstrumentPair> pairs)
    {
        ThrowIfDisposed();
        lock (_gate)
        {
            // Сохраняем ссылки на живые пары: их состояние накоплено из рыночных данных
            // и должно пережить изменение набора пар без нового прогрева.
            var existing = new Dictionary<string, FlipPair>(StringComparer.Ordinal);
            foreach (var pair in _pairs)
                existing[pair.Pair.Key] = pair;
            var ordered = new List<FlipPair>(pairs.Count);
            foreach (var tracker in _trackers)
            {
                // New lookup tables are built beside the live ones; OnQuote keeps using the old
                // dictionaries until the swap below.
                tracker.PendingLeaderPairs = new Dictionary<string, FlipPair>(StringComparer.OrdinalIgnoreCase);
                tracker.PendingFollowerPairs = new Dictionary<string, FlipPair>(StringComparer.OrdinalIgnoreCase);
            }
            foreach (var p in pairs)
            {
                // Pairs whose leader or follower exchange has no feed, or where both resolve to
                // one tracker, are skipped silently.
                if (!_byExchange.TryGetValue(p.Leader.ExchangeId, out var leader)
                    || !_byExchange.TryGetValue(p.Follower.ExchangeId, out var follower)
                    || ReferenceEquals(leader, follower))
                {
                    continue;
                }

                // Removing the match from existing leaves behind only the pairs that are no longer
                // wanted; those are handled after the loop.
                if (!existing.Remove(p.Key, out var pair))
                    pair = new FlipPair(p, leader, follower);
                // Chain links are cleared because a reused pair may have been linked into the
                // previous tables.
                pair.NextByLeaderSymbol = null;
                pair.NextByFollowerSymbol = null;

                ordered.Add(pair);
                var leaderKey = p.Leader.Symbol.Value;
                // Several pairs can share one leader symbol; each new pair becomes the dictionary
                // head and links to the previous head, so the chain runs in reverse input order.
                if (leader.PendingLeaderPairs!.TryGetValue(leaderKey, out var nextLeader))
                    pair.NextByLeaderSymbol = nextLeader;
                leader.PendingLeaderPairs[leaderKey] = pair;

                var followerKey = p.Follower.Symbol.Value;
                if (follower.PendingFollowerPairs!.TryGetValue(followerKey, out var nextFollower))
                    pair.NextByFollowerSymbol = nextFollower;
                follower.PendingFollowerPairs[followerKey] = pair;
            }

            // Dropped pairs are flagged and queued so that the dispatcher closes their open signal
            // as TimedOut on its own thread.
            foreach (var removed in existing.Values)
            {
                removed.Removed = true;
                Notify(removed);
            }

            foreach (var tracker in _trackers)
            {
                // Swapping both dictionary references per tracker makes the new chains visible to
                // OnQuote in one step each.
                tracker.LeaderPairs = tracker.PendingLeaderPairs!;
                tracker.FollowerPairs = tracker.PendingFollowerPairs!;
                tracker.PendingLeaderPairs = null;
                tracker.PendingFollowerPairs = null;
            }

            // Published last, so the timer, diagnostics and RefreshSubscriptions see only pairs
            // that already sit in the new lookup tables.
            _pairs = ordered.ToArray();
        }
        // Before Start no aggregator exists, so feed subscriptions are refreshed only once the
        // engine is running.
        if (_workerThread is not null)
            RefreshSubscriptions();
    }

    public FlipEngineDiagnostics GetDiagnostics()
    {
        // Lists only exchanges that have at least one subscribed symbol; the values are read
        // without locking and may be a moment old.
        var delays = new List<FlipExchangeDelay>(_trackers.Length);
        foreach (var tracker in _trackers)
        {
            if (tracker.HasSymbols)
                delays.Add(new FlipExchangeDelay(tracker.Feed.ExchangeId, tracker.DelayOrZero, tracker.LastRate));
        }

        return new FlipEngineDiagnostics(
            _pairs.Length, delays, _dispatchMicrosAverage, _dispatchMicrosMax,
            Volatile.Read(in _queueDepth), Interlocked.Read(in _raised), Interlocked.Read(in _closed),
            Interlocked.Read(in _timedOut));
    }

    /// <summary>
    /// Последняя котировка биржи-лидера для инструмента биржи-последователя.
    /// </summary>
    public bool TryGetLeaderReference(string followerExchangeId, string followerSymbol,
        out string leaderExchangeId, out decimal price)
    {
        leaderExchangeId = string.Empty;
        price = default;
        // Finds the pair at the head of the follower symbol's chain, which is the last matching
        // entry in the list passed to SetPairs.
        if (!_byExchange.TryGetValue(followerExchangeId, out var follower)
            || !follower.FollowerPairs.TryGetValue(followerSymbol, out var pair))
        {
            return false;
        }

        // These prices are written by the dispatcher thread and read here without a lock, so the
        // bid and ask may come from different updates.
        var bid = pair.LeaderBid;
        var ask = pair.LeaderAsk;

        if (bid <= 0d || ask <= 0d)
            return false;
        var receivedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A leader quote older than three seconds on this machine's clock is not reported.
        if (receivedMs - pair.LeaderReceivedMs > 3_000L)
            return false;

        leaderExchangeId = pair.Pair.Leader.ExchangeId;
        // Mid price scaled into the follower's units; for example bid 99.8, ask 100.2 and
        // multiplier 10 give 1000.
        price = (decimal)((bid + ask) / 2d * (double)pair.Pair.LeaderPriceMultiplier);
        return true;
    }

    public void LogStats()
    {
        var now = DateTime.UtcNow;
        // At least one second is assumed, so two calls in quick succession cannot blow up the
        // per-second rates.
        var elapsedSeconds = Math.Max(1d, (now - _statsTimestamp).TotalSeconds);
        _statsTimestamp = now;
        foreach (var tracker in _trackers)
            tracker.SampleRate(elapsedSeconds);

        var active = 0;
        foreach (var pair in _pairs)
        {
            if (pair.OpenState is not null)
                active++;
        }

        var describe = string.Join(FlipConstants.StatsExchangeSeparator, _trackers.Where(t => t.HasSymbols).Select(t =>
            $"{t.Feed.ExchangeId}:{t.LastRate:0.0}{FlipConstants.PerSecondUnit} q t={t.DelayOrZero:0.0}{FlipConstants.QuoteStateSeparator}"));
        _logger.LogInformation(FlipConstants.DispatchQuotesLogTemplate,
            _pairs.Length, active, describe, _dispatchMicrosAverage, _dispatchMicrosMax,
            Volatile.Read(in _queueDepth), Interlocked.Read(in _raised), Interlocked.Read(in _closed),
            Interlocked.Read(in _timedOut), Interlocked.Read(in _rejectedByGate));
        // The peak restarts after each report, so every log line shows the worst dispatch time
        // since the previous one.
        _dispatchMicrosMax = 0;
    }

    // ======================= горячий путь отдельных котировок =======================

    private void OnQuote(DelayTracker tracker, TopOfBookQuote quote)
    {
        // Counts every quote from this feed, including quotes for symbols with no pair; LogStats
        // turns the count into a rate.
        Interlocked.Increment(ref tracker.Count);

        // A feed symbol maps to the head of a chain of pairs; every pair in the chain receives the
        // same quote.
        if (tracker.LeaderPairs.TryGetValue(quote.Symbol, out var first))
        {
            for (var p = first; p is not null; p = p.NextByLeaderSymbol)
            {
                // Only the newest quote is kept: a later quote arriving before the dispatcher
                // reads the pair overwrites the earlier one, so bursts collapse into one dispatch.
                lock (p.PairGate)
                {
                    p.PendingLeaderQuote = quote; p.LeaderPriceDirty = true;
                }
                Notify(p);
            }
        }

        // One symbol can lead some pairs and follow others, so both tables are checked for each
        // quote.
        if (tracker.FollowerPairs.TryGetValue(quote.Symbol, out var follower))
        {
            for (var p = follower; p is not null; p = p.NextByFollowerSymbol)
            {
                lock (p.PairGate)
                {
                    p.PendingFollowerQuote = quote; p.FollowerPriceDirty = true;
                }
                Notify(p);
            }
        }
    }

    /// <summary>
    /// Периодическая проверка: после долгой паузы таймера сбрасываются оценки задержки,
    /// пары с открытым или отложенным сигналом ставятся в очередь для проверки тайм-аутов.
    /// </summary>
    private void OnTimerTick()
    {
        if (_disposed)
            return;

        var tick = Environment.TickCount64;
        var previous = _lastTimerTick;
        _lastTimerTick = tick;
        // A gap of more than five seconds between one-second ticks points to a pause of the
        // process; smoothed delay estimates from before it are dropped and rebuilt from new
        // quotes.
        if (previous != 0L && tick - previous > 5_000L)
        {
            _logger.LogInformation(FlipConstants.TimerGapLogTemplate, (tick - previous) / 1000L);
            foreach (var tracker in _trackers)
                tracker.ResetDelay();
        }

        // Pairs with an open or pending signal are queued every tick, so convergence timeouts and
        // pending expiry are checked even when no quotes arrive.
        foreach (var pair in _pairs)
        {
            if (pair.OpenState is not null || pair.PendingState is not null)
                Notify(pair);
        }
    }

    /// <summary>
    /// Постановка пары в очередь диспатчера; атомарный флаг не даёт поставить пару повторно.
    /// </summary>
    private void Notify(FlipPair pair)
    {
        // Queued switches from 0 to 1 only once; the dispatcher sets it back to 0 before
        // processing, so a quote arriving during ProcessPair queues the pair again.
        if (Interlocked.CompareExchange(ref pair.Queued, 1, 0) != 0)
            return;

        Interlocked.Increment(ref _queueDepth);
        // The channel is unbounded, so TryWrite fails only after Dispose has completed the writer.
        _channel.Writer.TryWrite(pair);
    }

    /// <summary>
    /// Единственный поток-потребитель очереди: обрабатывает пары по одной и ведёт
    /// статистику времени обработки.
    /// </summary>
    private void TradeProcessorLoop()
    {
        var reader = _channel.Reader;
        var token = _cts.Token;
        var frequency = Stopwatch.Frequency;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Reads without waiting first; when the channel is empty it blocks on
                // WaitToReadAsync, which returns false once the writer is completed and ends the
                // loop.
                if (!reader.TryRead(out var pair))
                {
                    if (reader.WaitToReadAsync(token).AsTask().GetAwaiter().GetResult())
                        continue;
                    break;
                }

                Interlocked.Decrement(ref _queueDepth);
                // Cleared before ProcessPair so that quotes arriving while the pair is being
                // processed queue it again rather than being missed.
                Volatile.Write(ref pair.Queued, 0);
                var start = Stopwatch.GetTimestamp();
                try
                {
                    ProcessPair(pair);
                }
                catch (Exception ex)
                {
                    // An exception in one pair is logged and the loop goes on with the next pair.
                    _logger.LogError(ex, FlipConstants.DispatchCycleFailedLog, pair.Pair);
                }

                var micros = (Stopwatch.GetTimestamp() - start) * 1_000_000d / frequency;
                // Moves the average 1% toward each sample; for example an average of 50 µs and a
                // sample of 150 µs give 51 µs.
                _dispatchMicrosAverage += (micros - _dispatchMicrosAverage) * 0.01;
                if (micros > _dispatchMicrosMax)
                    _dispatchMicrosMax = micros;
            }
        }
        catch (OperationCanceledException) { }
    }

    // ================================ условия паттерна ================================

    private void ProcessPair(FlipPair p)
    {
        TopOfBookQuote leader = default;
        TopOfBookQuote follower = default;
        bool hasLeader, hasFollower;
        // Snapshots and clears the dirty flags under the pair lock; all later work uses these
        // local copies, so feed threads can keep writing meanwhile.
        lock (p.PairGate)
        {
            hasLeader = p.LeaderPriceDirty;
            hasFollower = p.FollowerPriceDirty;
            if (hasLeader)
                leader = p.PendingLeaderQuote;
            if (hasFollower)
                follower = p.PendingFollowerQuote;
            p.LeaderPriceDirty = false;
            p.FollowerPriceDirty = false;
        }

        var settings = _settings;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // A pair dropped by SetPairs only closes its open signal as TimedOut and does nothing
        // further.
        if (p.Removed)
        {
            if (p.OpenState is not null)
                CloseSignal(p, FlipSignalStatus.TimedOut, now, settings);
            return;
        }

        // Delay is measured only for quotes with both sides positive; a quote older than
        // MaxQuoteAgeMs is treated as not received and counted as rejected.
        if (hasLeader && leader.Bid > decimal.Zero && leader.Ask > decimal.Zero)
        {
            p.LeaderDelayMs = p.LeaderTracker.MeasureDelay(leader);
            if (p.LeaderDelayMs > settings.MaxQuoteAgeMs)
            {
                hasLeader = false;
                Interlocked.Increment(ref _rejectedByGate);
            }
        }

        if (hasFollower && follower.Bid > decimal.Zero && follower.Ask > decimal.Zero)
        {
            p.FollowerDelayMs = p.FollowerTracker.MeasureDelay(follower);
            if (p.FollowerDelayMs > settings.MaxQuoteAgeMs)
            {
                hasFollower = false;
                Interlocked.Increment(ref _rejectedByGate);
            }
        }

        // Accepted leader quotes update the stored prices and add their mid, without the
        // multiplier, to the leader history at exchange time.
        if (hasLeader && leader.Bid > decimal.Zero && leader.Ask > decimal.Zero)
        {
            p.LeaderBid = (double)leader.Bid; p.LeaderAsk = (double)leader.Ask;
            p.LeaderExchangeMs = leader.ExchangeTimeMs; p.LeaderReceivedMs = leader.ReceivedTimeMs;
            p.LeaderHistory.Record(leader.ExchangeTimeMs, (p.LeaderBid + p.LeaderAsk) / 2d);
        }

        // The follower also keeps top-of-book sizes, which the liquidity check and the signal's
        // top liquidity use.
        if (hasFollower && follower.Bid > decimal.Zero && follower.Ask > decimal.Zero)
        {
            p.FollowerBid = (double)follower.Bid; p.FollowerAsk = (double)follower.Ask;
            p.FollowerBidSize = (double)follower.BidQuantity;
            p.FollowerAskSize = (double)follower.AskQuantity;
            p.FollowerExchangeMs = follower.ExchangeTimeMs;
            p.FollowerReceivedMs = follower.ReceivedTimeMs;
            p.FollowerHistory.Record(follower.ExchangeTimeMs, (p.FollowerBid + p.FollowerAsk) / 2d);
        }

        // Lead races are fed from both sides, so each exchange's moves in this instrument are
        // timed on their own.
        if (hasLeader && leader.Bid > decimal.Zero && leader.Ask > decimal.Zero)
            TrackLeadMove(p.LeaderTracker, p.Pair.Leader.Symbol.Value, p.Pair.DisplaySymbol, p.LeaderHistory,
                leader.ExchangeTimeMs, settings);
        if (hasFollower && follower.Bid > decimal.Zero && follower.Ask > decimal.Zero)
            TrackLeadMove(p.FollowerTracker, p.Pair.Follower.Symbol.Value, p.Pair.DisplaySymbol, p.FollowerHistory,
                follower.ExchangeTimeMs, settings);

        // Expired lead races are closed at most once per second of wall clock, whichever pair
        // happens to be processed.
        if (now - _lastStaleSweepTicks > 1_000L)
        {
            _lastStaleSweepTicks = now;
            SweepLeadRaces(now);
        }

        // Nothing is evaluated until both sides have had at least one accepted quote.
        if (p.LeaderExchangeMs == 0 || p.FollowerExchangeMs == 0)
            return;

        var ratio = (double)p.Pair.LeaderPriceMultiplier;
        // The leader mid is scaled by the pair multiplier so that it is comparable with the
        // follower mid.
        var leaderMid = (p.LeaderBid + p.LeaderAsk) / 2d * ratio;
        var followerMid = (p.FollowerBid + p.FollowerAsk) / 2d;
        if (leaderMid <= 0 || followerMid <= 0)
            return;

        // Freshness uses local receive time against separate leader and follower limits.
        var leaderFresh = now - p.LeaderReceivedMs <= settings.LeaderStaleMs;
        var followerFresh = now - p.FollowerReceivedMs <= settings.FollowerStaleMs;

        var openState = p.OpenState;
        // An open signal is only tracked: no new signal and no basis update while it lasts;
        // Updates counts follower quotes seen during the signal.
        if (openState is not null)
        {
            if (hasFollower)
                openState.Updates++;
            TrackOpenSignal(p, settings, now, leaderMid);
            return;
        }

        // A pending signal waits for a follower quote to confirm it, and basis updates stay paused
        // meanwhile.
        if (p.PendingState is not null)
        {
            ConfirmOpen(p, settings, now, leaderMid, hasFollower);
            return;
        }

        // The basis is updated only from follower updates with both sides fresh; for example
        // follower mid 100.1 against leader mid 100 gives 0.001.
        if (hasFollower && leaderFresh && followerFresh)
            UpdateBasis(p, settings, (followerMid - leaderMid) / leaderMid, follower.ExchangeTimeMs);

        if (!leaderFresh || !followerFresh)
            return;

        // Raising needs warm-up, both sides fresh and the cooldown from the last close to have
        // passed.
        if (p.BasisSamples < MinimumBasisSamples)
            return;

        if (now < p.CooldownUntilMs)
            return;

        RaiseSignal(p, settings, now, leaderMid);
    }

    // ======================= учёт опережения бирж =======================

    /// <summary>
    /// Фиксация заметного движения цены инструмента на бирже: первое движение открывает
    /// «гонку» по символу и направлению, остальные биржи добавляются со своим временем.
    /// </summary>
    private void TrackLeadMove(DelayTracker tracker, string symbol, string displaySymbol, PriceHistory history,
        long exchangeMs, FlipSettings settings)
    {
        // MoveWindowMs below 10 is raised to 10; the move compares the price at exchangeMs with
        // the last recorded price at or before exchangeMs minus the window.
        var window = Math.Max(10, settings.MoveWindowMs);
        var pastPrice = history.PriceAt(exchangeMs - window);
        // NaN means the history does not reach back that far, so no move can be measured yet.
        if (double.IsNaN(pastPrice) || pastPrice <= 0d)
            return;
        var currentPrice = history.PriceAt(exchangeMs);
        if (double.IsNaN(currentPrice) || currentPrice <= 0d)
            return;
        var move = (currentPrice - pastPrice) / pastPrice;
        // For example, a move from 100 to 100.3 is 0.3%, which passes a MinLeaderMovePercent of
        // 0.2.
        if (Math.Abs(move) < (double)settings.MinLeaderMovePercent / 100d)
            return;

        // The exchange time is shifted by the synchronizer offset so that moves from different
        // exchanges can be compared on one clock.
        var localMs = tracker.ToLocalMs(exchangeMs);
        // Per exchange and symbol, only the first qualifying move in each two-second window joins
        // a race; later moves in that window are ignored.
        if (!tracker.TryMarkMove(symbol, localMs, LeadWindowMs))
            return;

        var sign = Math.Sign(move);
        // Up and down moves of one instrument run as separate races.
        var key = $"{displaySymbol}{FlipConstants.LeadKeySeparator}{sign}";
        // A race older than the window is finished and counted, and this move starts a new race.
        if (_leadRaces.TryGetValue(key, out var race) && localMs - race.StartedAtMs > LeadWindowMs)
        {
            CompleteLeadRace(key, race);
            race = null;
        }

        if (race is null)
        {
            race = new LeadRace { StartedAtMs = localMs, DisplaySymbol = displaySymbol };
            _leadRaces[key] = race;
        }

        var exchangeId = tracker.Feed.ExchangeId;
        // Each exchange appears at most once per race, with the time of its first qualifying move.
        if (!race.Arrivals.Any(a => string.Equals(a.Exchange, exchangeId, StringComparison.OrdinalIgnoreCase)))
            race.Arrivals.Add((exchangeId, localMs));
    }

    private void SweepLeadRaces(long now)
    {
        List<string>? expired = null;
        foreach (var entry in _leadRaces)
        {
            // Start times are local-clock milliseconds compared with wall-clock now; races older
            // than the two-second window are collected first and removed afterward, because the
            // dictionary cannot change while it is being enumerated.
            if (now - entry.Value.StartedAtMs > LeadWindowMs)
                (expired ??= new List<string>()).Add(entry.Key);
        }

        if (expired is null)
            return;

        foreach (var key in expired)
        {
            var race = _leadRaces[key];
            _leadRaces.Remove(key);
            CompleteLeadRace(key, race);
        }
    }

    private void CompleteLeadRace(string key, LeadRace race)
    {
        _leadRaces.Remove(key);
        // A race that only one exchange joined has no loser and is not counted.
        if (race.Arrivals.Count < 2)
            return;

        var winner = race.Arrivals[0].Exchange;
        var earliest = race.Arrivals[0].AtMs;
        // The earliest arrival wins; on equal times the exchange that was added first keeps the
        // win.
        foreach (var (exchange, atMs) in race.Arrivals)
        {
            if (atMs < earliest)
            {
                earliest = atMs;
                winner = exchange;
            }
        }

        // DrainLeadWins may run on another thread, so the counter update is locked.
        lock (_leadGate)
        {
            var winKey = race.DisplaySymbol + FlipConstants.LeadKeySeparator + winner;
            _leadWins.TryGetValue(winKey, out var wins);
            _leadWins[winKey] = wins + 1;
        }
    }

    /// <summary>Накопленные победы бирж по инструментам с момента прошлого вызова.</summary>
    public IReadOnlyList<FlipLeadWin> DrainLeadWins()
    {
        lock (_leadGate)
        {
            if (_leadWins.Count == 0)
                return Array.Empty<FlipLeadWin>();

            var result = new List<FlipLeadWin>(_leadWins.Count);
            foreach (var entry in _leadWins)
            {
                // Each key is split at its last '|' into symbol and exchange; the whole map is
                // cleared afterward, so each win is reported only once.
                var separator = entry.Key.LastIndexOf('|');
                var symbol = entry.Key.Substring(0, separator);
                var exchange = entry.Key.Substring(separator + 1);
                result.Add(new FlipLeadWin(symbol, exchange, entry.Value));
            }

            _leadWins.Clear();
            return result;
        }
    }

    /// <summary>
    /// Экспоненциальное сглаживание базиса последователя к лидеру; постоянная времени —
    /// окно базиса из настроек.
    /// </summary>
    private static void UpdateBasis(FlipPair p, FlipSettings settings, double basis, long exchangeMs)
    {
        // The first sample sets the basis directly; later samples blend it in.
        if (p.BasisSamples == 0)
        {
            p.Basis = basis;
        }
        else
        {
            // Time-based smoothing: alpha = 1 - exp(-elapsed / tau). With a 60 s window and 600 ms
            // since the last sample, alpha is about 0.00995, so the basis moves about 1% toward
            // the new gap.
            var tau = Math.Max(1, settings.BasisWindowSeconds) * 1000d;
            // Out-of-order exchange times give zero elapsed and so alpha 0, which changes only the
            // sample count.
            double elapsed = Math.Max(0L, exchangeMs - p.BasisUpdatedMs);
            var alpha = 1d - Math.Exp(-elapsed / tau);
            p.Basis += (basis - p.Basis) * alpha;
        }

        p.BasisUpdatedMs = exchangeMs;
        p.BasisSamples++;
    }

    // ======================= условия открытия и закрытия сигнала =======================

    private void RaiseSignal(FlipPair p, FlipSettings settings, long at, double leaderReference)
    {
        var window = Math.Max(10, settings.MoveWindowMs);
        // The leader mid from one window ago at exchange time, as stored in the history without
        // the multiplier.
        var leaderPastMid = p.LeaderHistory.PriceAt(p.LeaderExchangeMs - window);
        if (double.IsNaN(leaderPastMid) || leaderPastMid <= 0d)
            return;
        // leaderReference is divided by the multiplier so that it matches the unscaled history
        // values.
        var medianMove = (leaderReference / (double)p.Pair.LeaderPriceMultiplier - leaderPastMid) / leaderPastMid;
        var minimumMove = (double)settings.MinLeaderMovePercent / 100d;
        if (Math.Abs(medianMove) < minimumMove)
            return;
        var direction = medianMove > 0d ? FlipDirection.Up : FlipDirection.Down;
        // A direction filter drops signals in the unwanted direction before any other checks.
        if (settings.Direction == FlipDirectionFilter.UpOnly && direction != FlipDirection.Up)
            return;
        if (settings.Direction == FlipDirectionFilter.DownOnly && direction != FlipDirection.Down)
            return;

        // Если последователь уже сдвинулся в ту же сторону достаточно сильно, опережения нет.
        var followerPastMid = p.FollowerHistory.PriceAt(p.FollowerExchangeMs - window);
        if (!double.IsNaN(followerPastMid) && followerPastMid > 0d)
        {
            var followerMedianMove = ((p.FollowerBid + p.FollowerAsk) / 2d - followerPastMid) / followerPastMid;
            // For example, a leader move of 0.4% with MaxFollowerMoveRatio 0.5 is skipped when the
            // follower has already moved 0.2% or more in the same direction.
            if (Math.Sign(followerMedianMove) == Math.Sign(medianMove)
                && Math.Abs(followerMedianMove) >= (double)settings.MaxFollowerMoveRatio * Math.Abs(medianMove))
                return;
        }

        var deviation = RelativeDeviation(p, direction, leaderReference);
        var minimumDeviation = (double)settings.MinDeviationPercent / 100d;
        if (deviation < minimumDeviation)
            return;

        // Fees count the follower taker fee twice, once for entry and once for exit; the edge gate
        // applies only when MinEdgePercent is above zero.
        var fees = 2d * (double)settings.FollowerTakerFeePercent / 100d;
        var edge = deviation - fees;
        if (settings.MinEdgePercent > decimal.Zero && edge < (double)settings.MinEdgePercent / 100d)
            return;

        if (!HasMinimumLiquidity(p, direction, settings))
            return;

        // Delay above MaxDataDelayMs only marks the signal with a warning; it does not block it.
        var stale = p.LeaderDelayMs > settings.MaxDataDelayMs || p.FollowerDelayMs > settings.MaxDataDelayMs;
        var signalState = new OpenSignalState
        {
            Id = Interlocked.Increment(ref _signalSequence),
            Direction = direction,
            DetectedAtMs = at,
            LeaderMove = medianMove,
            MoveWindowMs = window,
            Basis = p.Basis,
            MaxDeviation = deviation,
            MaxEdge = edge,
            LastEventAtMs = at,
            DataDelayWarning = stale,
        };
        // With confirmation on, the signal is held as pending and the open path waits for the next
        // accepted follower quote.
        if (settings.ConfirmOnFollowerUpdate)
        {
            p.PendingState = signalState;
            return;
        }

        AcceptOpenState(p, signalState, deviation, edge, leaderReference, at);
    }

    /// <summary>
    /// Подтверждение отложенного сигнала по обновлению котировки последователя: повторная
    /// проверка отклонения, edge и ликвидности.
    /// </summary>
    private void ConfirmOpen(FlipPair p, FlipSettings settings, long at, double leaderReference, bool followerUpdated)
    {
        var state = p.PendingState!;
        // Without a follower update the pending signal just waits, and it is dropped once
        // FollowerStaleMs has passed since it was detected.
        if (!followerUpdated)
        {
            if (at - state.DetectedAtMs > settings.FollowerStaleMs)
                p.PendingState = null;
            return;
        }

        // Cleared before the checks, so a confirmation that fails its rechecks is dropped with no
        // cooldown.
        p.PendingState = null;
        var deviation = RelativeDeviation(p, state.Direction, leaderReference);
        if (deviation < (double)settings.MinDeviationPercent / 100d)
            return;
        var edge = deviation - 2d * (double)settings.FollowerTakerFeePercent / 100d;
        if (settings.MinEdgePercent > decimal.Zero && edge < (double)settings.MinEdgePercent / 100d)
            return;
        if (!HasMinimumLiquidity(p, state.Direction, settings))
            return;

        state.MaxDeviation = Math.Max(state.MaxDeviation, deviation);
        state.MaxEdge = Math.Max(state.MaxEdge, edge);
        // Updates starts at one, counting the confirming quote.
        state.Updates = 1;
        state.LastEventAtMs = at;
        AcceptOpenState(p, state, deviation, edge, leaderReference, at);
    }

    private void AcceptOpenState(FlipPair p, OpenSignalState state, double deviation,
        double edge, double leaderReference, long at)
    {
        // OpenState is set before publishing, so signal processing for this pair is already in
        // tracking mode when subscribers see the event.
        p.OpenState = state;
        Interlocked.Increment(ref _raised);
        var description = BuildSignal(p, state, FlipSignalStatus.Active, deviation, edge, leaderReference, at);

        _logger.LogInformation(FlipConstants.SignalRaisedLogTemplate, state.Direction, p.Pair.DisplaySymbol,
            p.Pair.Leader.ExchangeId, p.Pair.Follower.ExchangeId, description.LeaderMovePercent,
            state.MoveWindowMs, description.BasisPercent, description.DeviationPercent,
            description.EdgePercent, description.FollowerEntryPrice, description.LeaderPrice,
            description.FollowerTopLiquidityUsd, p.LeaderDelayMs, p.FollowerDelayMs,
            state.DataDelayWarning ? FlipConstants.DataDelayWarningSuffix : string.Empty);
        // Subject.OnNext calls subscribers synchronously, so slow handlers delay the dispatcher
        // and every queued pair.
        _subject.OnNext(new FlipSignalEvent(FlipSignalEventKind.Opened, description));
    }

    /// <summary>
    /// Ведение открытого рассинхрона: фиксация максимума, отметка начала затухания,
    /// закрытие при схлопывании (доля CloseDeviationFraction от порога) или по тайм-ауту сходимости.
    /// </summary>
    private void TrackOpenSignal(FlipPair p, FlipSettings settings, long at, double leader)
    {
        var state = p.OpenState!;
        var follower = RelativeDeviation(p, state.Direction, leader);
        var edge = follower - 2d * (double)settings.FollowerTakerFeePercent / 100d;

        // A new peak deviation cancels any decay mark, so decay is always measured from the latest
        // peak.
        if (follower > state.MaxDeviation)
        {
            state.MaxDeviation = follower;
            state.DecayStartedAtMs = null;
        }
        if (edge > state.MaxEdge)
            state.MaxEdge = edge;
        if (!state.DecayStartedAtMs.HasValue
            && follower <= state.MaxDeviation * HoldDecayFraction)
            state.DecayStartedAtMs = at;

        // For example, MinDeviationPercent 0.5 and CloseDeviationFraction 0.2 close the signal at
        // a deviation of 0.1% or below.
        var threshold = (double)settings.MinDeviationPercent / 100d
                        * (double)settings.CloseDeviationFraction;
        if (follower <= threshold)
        {
            CloseSignal(p, FlipSignalStatus.Closed, at, settings, follower, edge, leader);
            return;
        }

        // Timeout is measured from detection, with ConvergeTimeoutSeconds below 1 treated as one
        // second.
        if (at - state.DetectedAtMs >= Math.Max(1, settings.ConvergeTimeoutSeconds) * 1000L)
        {
            CloseSignal(p, FlipSignalStatus.TimedOut, at, settings, follower, edge, leader);
            return;
        }

        // Событие «Обновлено» публикуется не чаще одного раза за ChartIntervalMs.
        if (at - state.LastEventAtMs < ChartIntervalMs)
            return;
        // Updated events are throttled; closing is checked on every pass, even when no event is
        // published.
        state.LastEventAtMs = at;
        _subject.OnNext(new FlipSignalEvent(FlipSignalEventKind.Updated,
            BuildSignal(p, state, FlipSignalStatus.Active, follower, edge, leader, at)));
    }

    private void CloseSignal(FlipPair p, FlipSignalStatus status, long at, FlipSettings settings)
    {
        // Recomputes the close figures from the stored prices when no fresh values are at hand, as
        // on removal and Dispose; deviation is zero if the leader mid or follower bid is not
        // positive.
        var multiplier = (double)p.Pair.LeaderPriceMultiplier;
        var leader = (p.LeaderBid + p.LeaderAsk) / 2d * multiplier;
        var state = p.OpenState!;
        var follower = leader > 0d && p.FollowerBid > 0d ? RelativeDeviation(p, state.Direction, leader) : 0d;
        var edge = follower - 2d * (double)settings.FollowerTakerFeePercent / 100d;

        CloseSignal(p, status, at, settings, follower, edge, leader);
    }

    private void CloseSignal(FlipPair p, FlipSignalStatus status, long at, FlipSettings settings,
        double follower, double edge, double leader)
    {
        var state = p.OpenState!;
        // ClosedAtMs is set before BuildSignal so that the duration and close time in the event
        // use this moment.
        state.ClosedAtMs = at;
        p.OpenState = null;
        // Cooldown starts at close; negative CooldownSeconds is treated as zero, so ProcessPair
        // can raise again right away.
        p.CooldownUntilMs = at + Math.Max(0, settings.CooldownSeconds) * 1000L;
        if (status == FlipSignalStatus.Closed)
            Interlocked.Increment(ref _closed);
        else
            Interlocked.Increment(ref _timedOut);

        var description = BuildSignal(p, state, status, follower, edge, leader, at);

        _logger.LogInformation(FlipConstants.SignalEndedLogTemplate, status == FlipSignalStatus.Closed ? "CLOSED" : "TIMED OUT",
            state.Direction, p.Pair.DisplaySymbol, p.Pair.Leader.ExchangeId, p.Pair.Follower.ExchangeId, at - state.DetectedAtMs,
            description.MaxDeviationPercent, description.MaxEdgePercent,
            state.DecayStartedAtMs.HasValue ? (state.DecayStartedAtMs.Value - state.DetectedAtMs).ToString() : FlipConstants.NoTemporalSuffix,
            description.DeviationPercent, state.Updates);
        _subject.OnNext(new FlipSignalEvent(
            status == FlipSignalStatus.Closed ? FlipSignalEventKind.Closed : FlipSignalEventKind.TimedOut, description));
    }

    /// <summary>Проверка ликвидности вершины стакана последователя на стороне входа.</summary>
    private static bool HasMinimumLiquidity(FlipPair p, FlipDirection direction, FlipSettings settings)
    {
        if (settings.MinTopLiquidityUsd <= decimal.Zero)
            return true;
        // Up means buying the follower, so its ask size and price are used; down uses the bid. For
        // example, 3 contracts of size 10 at 2.5 give 75 USD.
        var followerAsk = direction == FlipDirection.Up;
        var size = followerAsk ? p.FollowerAskSize : p.FollowerBidSize;
        var price = followerAsk ? p.FollowerAsk : p.FollowerBid;
        return size * (double)p.Pair.Follower.ContractSize * price >= (double)settings.MinTopLiquidityUsd;
    }

    /// <summary>Относительное отклонение цены последователя от эталона лидера с учётом базиса в направлении сигнала.</summary>
    private static double RelativeDeviation(FlipPair p, FlipDirection direction, double leader)
    {
        // The leader reference is shifted by the learned basis. For example, leader 100 with basis
        // -0.001 gives 99.9; against a follower ask of 99.5 the up deviation is about 0.4%.
        var extrapolatedLeader = leader * (1d + p.Basis);
        return direction == FlipDirection.Up
            ? (extrapolatedLeader - p.FollowerAsk) / p.FollowerAsk
            : (p.FollowerBid - extrapolatedLeader) / p.FollowerBid;
    }

    private static FlipSignal BuildSignal(FlipPair p, OpenSignalState state, FlipSignalStatus status,
        double deviation, double edge, double leader, long at)
    {
        var up = state.Direction == FlipDirection.Up;
        var entryPrice = up ? p.FollowerAsk : p.FollowerBid;
        // Top liquidity is the entry-side size times contract size, then multiplied by the entry
        // price in the result.
        var topQuantity = (up ? p.FollowerAskSize : p.FollowerBidSize) * (double)p.Pair.Follower.ContractSize;
        // An open signal's duration runs to the event time, and a closed one's to its close time.
        var endedAt = state.ClosedAtMs.GetValueOrDefault(at);
        DateTime? decayStartedAt = state.DecayStartedAtMs.HasValue ? ToUtc(state.DecayStartedAtMs.Value) : null;
        DateTime? closedAt = state.ClosedAtMs.HasValue ? ToUtc(state.ClosedAtMs.Value) : null;

        return new FlipSignal(state.Id, p.Pair, state.Direction, status, ToUtc(state.DetectedAtMs),
            ToPercent(state.LeaderMove), state.MoveWindowMs, ToPercent(state.Basis), ToPercent(deviation),
            ToPercent(state.MaxDeviation), ToPercent(edge), ToPercent(state.MaxEdge), ToDecimal(leader),
            ToDecimal(entryPrice), ToDecimal(topQuantity * entryPrice), endedAt - state.DetectedAtMs,
            decayStartedAt, closedAt, p.LeaderDelayMs, p.FollowerDelayMs, state.DataDelayWarning, state.Updates);
    }

    private static decimal ToPercent(double value)
    {
        // Non-finite values become zero; others are scaled to percent and rounded to four
        // decimals, so 0.0012345 becomes 0.1235.
        if (!double.IsFinite(value))
            return decimal.Zero;
        return (decimal)Math.Round(value * 100d, 4);
    }

    private static decimal ToDecimal(double value)
    {
        // NaN and infinities become zero so that a bad price cannot break event building.
        if (!double.IsFinite(value))
            return decimal.Zero;
        return (decimal)value;
    }

    private static DateTime ToUtc(long unixMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).UtcDateTime;

    private void RefreshSubscriptions()
    {
        // Symbols are rebuilt per exchange from the current pair snapshot, so a symbol stays
        // subscribed while any pair uses it as leader or follower.
        var pairs = _pairs;
        var symbols = new Dictionary<DelayTracker, HashSet<string>>();
        foreach (var tracker in _trackers)
            symbols[tracker] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in pairs)
        {
            symbols[pair.LeaderTracker].Add(pair.Pair.Leader.Symbol.Value);
            symbols[pair.FollowerTracker].Add(pair.Pair.Follower.Symbol.Value);
        }

        foreach (var tracker in _trackers)
        {
            tracker.HasSymbols = symbols[tracker].Count > 0;
            // Aggregator is null before Start, which makes this a no-op then.
            tracker.Aggregator?.Update(symbols[tracker]);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(FlipConstants.ProcessorThreadName);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set first, so the timer callback stops early and later SetPairs or Start
        // calls throw.
        _disposed = true;
        _staleTimer?.Dispose();
        // Cancelling and completing the writer both wake the dispatcher out of WaitToReadAsync.
        _cts.Cancel();
        _channel.Writer.TryComplete();

        // Feed subscriptions are disposed before the join, so OnQuote stops queuing pairs.
        foreach (var tracker in _trackers)
            tracker.Dispose();

        var worker = _workerThread;
        // The join waits at most two seconds and is skipped when Dispose runs on the dispatcher
        // thread, which would otherwise wait on itself.
        if (worker is not null && !ReferenceEquals(worker, Thread.CurrentThread))
            worker.Join(TimeSpan.FromSeconds(2));

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var settings = _settings;
        // Signals still open are closed as TimedOut on the disposing thread, so subscribers
        // receive a final event before completion.
        foreach (var pair in _pairs)
        {
            if (pair.OpenState is null)
                continue;
            try
            {
                CloseSignal(pair, FlipSignalStatus.TimedOut, now, settings);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, FlipConstants.DisposeCloseFailedLog, pair.Pair);
            }
        }

        // Completion is sent only after those final close events.
        _subject.OnCompleted();
        _subject.Dispose();
        _cts.Dispose();
    }

    private void OnStaleTimer(object? state) => OnTimerTick();

    /// <summary>
    /// One race: the first qualifying move of an instrument in one direction, plus each exchange's
    /// first arrival time inside the two-second window.
    /// </summary>
    private sealed class LeadRace
    {
        public long StartedAtMs;
        public string DisplaySymbol = string.Empty;
        public readonly List<(string Exchange, long AtMs)> Arrivals = new(4);
    }

    /// <summary>
    /// Per-feed state: the subscriptions, the symbol-to-pair lookup tables, the quote counter for
    /// rates, the smoothed delay and the last move time per symbol.
    /// </summary>
    private sealed class DelayTracker : IDisposable
    {
        public readonly ITopOfBookFeed Feed;
        private readonly IServerTimeSynchronizer _clock;
        public ITickerSymbolSubscription? Aggregator;
        public IDisposable? Subscription;
        /// <summary>
        /// Set only while SetPairs is building new tables and null otherwise.
        /// </summary>
        public Dictionary<string, FlipPair>? PendingLeaderPairs;
        public Dictionary<string, FlipPair>? PendingFollowerPairs;
        public volatile bool HasSymbols;
        /// <summary>
        /// Incremented on feed threads with Interlocked and read by SampleRate.
        /// </summary>
        public long Count;
        private long _lastCount;
        /// <summary>
        /// Volatile so that OnQuote on feed threads sees the dictionary that SetPairs has just
        /// swapped in.
        /// </summary>
        public volatile Dictionary<string, FlipPair> LeaderPairs = new(StringComparer.OrdinalIgnoreCase);
        public volatile Dictionary<string, FlipPair> FollowerPairs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// NaN means no delay measured yet, or reset after a timer gap; DelayOrZero reports zero
        /// then.
        /// </summary>
        private double _delayMs = double.NaN;
        private readonly Dictionary<string, long> _lastMoveAt = new(StringComparer.OrdinalIgnoreCase);

        public DelayTracker(ITopOfBookFeed feed, IServerTimeSynchronizer clock)
        {
            Feed = feed;
            _clock = clock;
        }

        public double LastRate { get; private set; }

        public double DelayOrZero => double.IsNaN(_delayMs) ? 0d : _delayMs;

        /// <summary>Задержка котировки относительно биржевого времени; сглаженная оценка хранится в трекере.</summary>
        public int MeasureDelay(TopOfBookQuote quote)
        {
            // Delay is receive time minus the clock offset minus exchange time; for example 1000 -
            // 20 - 950 gives 30 ms.
            var delay = quote.ReceivedTimeMs - _clock.OffsetMs - quote.ExchangeTimeMs;
            // The first sample sets the estimate directly; later samples move it 5% of the way.
            _delayMs = double.IsNaN(_delayMs) ? delay : _delayMs + (delay - _delayMs) * DelaySmoothing;
            // The raw delay is returned, clamped to the int range, and gated against MaxQuoteAgeMs
            // by the caller.
            return (int)Math.Clamp(delay, int.MinValue, int.MaxValue);
        }

        public void ResetDelay() => _delayMs = double.NaN;

        /// <summary>
        /// The inverse of the offset used in MeasureDelay, turning exchange time into local time.
        /// </summary>
        public long ToLocalMs(long exchangeMs) => exchangeMs + _clock.OffsetMs;

        public bool TryMarkMove(string symbol, long atMs, int windowMs)
        {
            // A move within windowMs of the last marked move for the symbol is refused and does
            // not restart the window.
            if (_lastMoveAt.TryGetValue(symbol, out var last) && atMs - last <= windowMs)
                return false;
            _lastMoveAt[symbol] = atMs;
            return true;
        }

        public void SampleRate(double elapsedSeconds)
        {
            var count = Interlocked.Read(in Count);
            // Quotes per second since the previous call; for example 500 new quotes over 2 s give
            // 250.
            LastRate = (count - _lastCount) / elapsedSeconds;
            _lastCount = count;
        }

        public void Dispose()
        {
            Subscription?.Dispose();
            ((IDisposable?)Aggregator)?.Dispose();
        }
    }

    /// <summary>
    /// Per pair state: the pending quotes and dirty flags are shared with feed threads under
    /// PairGate, and everything else is owned by the dispatcher thread.
    /// </summary>
    private sealed class FlipPair
    {
        public readonly FlipInstrumentPair Pair;
        public readonly DelayTracker LeaderTracker;
        public readonly DelayTracker FollowerTracker;
        /// <summary>
        /// Links to the next pair with the same leader symbol on the same exchange, ending in null.
        /// </summary>
        public FlipPair? NextByLeaderSymbol;
        public FlipPair? NextByFollowerSymbol;
        public TopOfBookQuote PendingLeaderQuote;
        public TopOfBookQuote PendingFollowerQuote;
        public bool LeaderPriceDirty;
        public bool FollowerPriceDirty;
        /// <summary>
        /// 1 while the pair is in the channel; changed only by Notify and the dispatcher.
        /// </summary>
        public int Queued;
        public volatile bool Removed;
        public double LeaderBid;
        public double LeaderAsk;
        public double FollowerBid;
        public double FollowerAsk;
        public double FollowerBidSize;
        public double FollowerAskSize;
        public long LeaderExchangeMs;
        public long LeaderReceivedMs;
        public long FollowerExchangeMs;
        public long FollowerReceivedMs;
        public int LeaderDelayMs;
        public int FollowerDelayMs;
        /// <summary>
        /// Smoothed relative gap (follower mid - leader mid) / leader mid, added to the leader
        /// price in RelativeDeviation.
        /// </summary>
        public double Basis;
        public long BasisUpdatedMs;
        public int BasisSamples;
        /// <summary>
        /// At most one of OpenState and PendingState is set, since RaiseSignal runs only when both
        /// are null.
        /// </summary>
        public OpenSignalState? OpenState;
        public OpenSignalState? PendingState;
        public long CooldownUntilMs;
        public readonly object PairGate = new();
        public readonly PriceHistory LeaderHistory = new(LeaderHistoryCapacity);
        public readonly PriceHistory FollowerHistory = new(FollowerHistoryCapacity);

        public FlipPair(FlipInstrumentPair pair, DelayTracker leader, DelayTracker follower)
        {
            Pair = pair;
            LeaderTracker = leader;
            FollowerTracker = follower;
        }
    }

    /// <summary>
    /// Per-signal peak values, time marks and update count, kept from detection until close and
    /// copied into each published FlipSignal.
    /// </summary>
    private sealed class OpenSignalState
    {
        public long Id;
        public FlipDirection Direction;
        public long DetectedAtMs;
        public double LeaderMove;
        public int MoveWindowMs;
        public double Basis;
        public double MaxDeviation;
        public double MaxEdge;
        /// <summary>
        /// Null until the deviation first falls to 75% of the peak, and null again when a new peak
        /// is reached.
        /// </summary>
        public long? DecayStartedAtMs;
        public long? ClosedAtMs;
        public long LastEventAtMs;
        public bool DataDelayWarning;
        public int Updates;
    }

    /// <summary>Кольцевой буфер цен по биржевому времени с поиском последней цены не позже заданного момента.</summary>
    private sealed class PriceHistory
    {
        /// <summary>
        /// Parallel ring arrays; _next is the slot for the next write and _count grows up to the
        /// capacity.
        /// </summary>
        private readonly long[] _times;
        private readonly double[] _prices;
        private int _next;
        private int _count;

        public PriceHistory(int capacity)
        {
            _times = new long[capacity];
            _prices = new double[capacity];
        }

        public void Record(long timeMs, double price)
        {
            // Times are clamped to never go backward, which keeps the ring sorted for the binary
            // search in PriceAt.
            if (_count > 0)
            {
                var last = _times[(_next - 1 + _times.Length) % _times.Length];
                if (timeMs < last)
                    timeMs = last;
            }

            _times[_next] = timeMs;
            _prices[_next] = price;
            // When the ring is full, the oldest entry is overwritten.
            _next = (_next + 1) % _times.Length;
            if (_count < _times.Length)
                _count++;
        }

        public double PriceAt(long timeMs)
        {
            if (_count == 0)
                return double.NaN;

            var length = _times.Length;
            // start is the oldest entry; a query earlier than it returns NaN rather than guessing.
            var start = (_next - _count + length) % length;
            if (_times[start] > timeMs)
                return double.NaN;

            var low = 0;
            var high = _count - 1;
            while (low < high)
            {
                // Binary search for the last entry at or before timeMs, with mid rounded up so
                // that low always advances. For times 10, 20, 30 and a query of 25 it returns the
                // price recorded at 20.
                var mid = (low + high + 1) >> 1;
                if (_times[(start + mid) % length] <= timeMs)
                    low = mid;
                else
                    high = mid - 1;
            }

            return _prices[(start + low) % length];
        }
    }
}
