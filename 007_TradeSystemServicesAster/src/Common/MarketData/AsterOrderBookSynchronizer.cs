/*
 * Keeps a local order book for one symbol by combining a REST depth snapshot with streamed diffs.
 * OnDiffReceived parses each stream message and, under _sync, either buffers the diff while no
 * snapshot is in place or applies it. StartSnapshotLoad runs LoadSnapshotAsync in the background;
 * that method rebuilds both sides from the snapshot and then replays the buffer in arrival order.
 * ApplyDiff checks update-id continuity and, on a gap, drops back to buffering and starts a new
 * load; every successful change ends in Emit, which publishes the top levels to the shared
 * subject. A _loading flag stops a second load from starting while one is still fetching, and Stop
 * cancels pending work and ignores all later input.
 */
using System.Reactive.Subjects;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.Aster.Common.Dto;
using TradeSystem.Services.Aster.Common.Mapping;

namespace TradeSystem.Services.Aster.Common.MarketData;

/// <summary>
/// Синхронизатор стакана Aster: REST-снапшот <c>/depth</c> плюс diff-стрим <c>@depth@100ms</c>.
/// Diff'ы буферизуются до прихода снапшота, затем накладываются по update id; разрыв
/// последовательности (<c>pu</c> ≠ предыдущему <c>u</c>, либо <c>U</c> ≠ <c>u + 1</c>, если
/// <c>pu</c> нет) — пересборка по новому снапшоту.
/// </summary>
internal sealed class AsterOrderBookSynchronizer
{
    /// <summary>
    /// Levels per side requested in each snapshot; only up to _maxEmitLevels per side are ever
    /// published.
    /// </summary>
    private const int SnapshotDepth = 1000;
    /// <summary>
    /// Pause after a failed snapshot request; the retry loop keeps going until a snapshot arrives
    /// or Stop is called.
    /// </summary>
    private static readonly TimeSpan SnapshotRetryDelay = TimeSpan.FromSeconds(3);

    private readonly Symbol _symbol;
    private readonly Subject<OrderBookUpdate> _subject;
    private readonly IOrderBookSnapshotProvider _snapshotProvider;
    /// <summary>
    /// Optional; without it, lag is measured against the local UTC clock.
    /// </summary>
    private readonly IServerTimeSynchronizer? _timeSynchronizer;
    private readonly string _marketLabel;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();

    private readonly object _sync = new();
    /// <summary>
    /// Diffs received while no snapshot is applied; replayed in arrival order once the next
    /// snapshot lands.
    /// </summary>
    private readonly List<OrderBookDiff> _buffer = new();
    // Bids — от лучшей (высшей) цены вниз, asks — от лучшей (низшей) вверх.
    private readonly SortedDictionary<Price, Quantity> _bids =
        new(Comparer<Price>.Create(static (x, y) => y.CompareTo(x)));
    /// <summary>
    /// Default ascending order, so the first key is the best (lowest) ask.
    /// </summary>
    private readonly SortedDictionary<Price, Quantity> _asks = new();

    /// <summary>
    /// Snapshot lastUpdateId at first, then the u of each applied diff; a diff whose u is at or
    /// below this is dropped as stale.
    /// </summary>
    private long _lastUpdateId;
    private long? _lastEventTimeMs;
    /// <summary>
    /// False right after a snapshot, so the first diff is checked with the looser overlap rule
    /// instead of exact chaining.
    /// </summary>
    private bool _firstDiffApplied;
    /// <summary>
    /// Volatile because IsInitialized reads it without taking the lock.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _stopped;
    /// <summary>
    /// Touched only under _sync; it is the guard that stops parallel snapshot loads.
    /// </summary>
    private bool _loading;
    private int _maxEmitLevels;

    /// <summary>
    /// Starts at construction time, so silence is measured from creation until the first message
    /// arrives.
    /// </summary>
    private long _lastStreamMessageTicks = Environment.TickCount64;
    private long _lastMessageLagMs;
    private long _totalStreamMessages;
    private long _totalDiffsApplied;
    private int _totalResyncs;

    public AsterOrderBookSynchronizer(
        Symbol symbol,
        Subject<OrderBookUpdate> subject,
        IOrderBookSnapshotProvider snapshotProvider,
        MarketType marketType,
        ILogger logger,
        IServerTimeSynchronizer? timeSynchronizer = null)
    {
        _symbol = symbol;
        _subject = subject;
        _snapshotProvider = snapshotProvider;
        _marketLabel = AsterPaths.Label(marketType);
        _logger = logger;
        _timeSynchronizer = timeSynchronizer;
        // Default per-side emit depth for "Aster"; SetMaxEmitLevels can change it later.
        _maxEmitLevels = OrderBookDepthConstants.GetLevelsPerSide(
            OrderBookDepthConstants.GetDefaultMode("Aster"), "Aster");
    }

    /// <summary>Время с последнего сообщения depth-стрима (до первого — с момента создания).</summary>
    public long MillisecondsSinceLastStreamMessage =>
        Environment.TickCount64 - Volatile.Read(ref _lastStreamMessageTicks);

    /// <summary>Отставание последнего сообщения: (время сервера − E), мс.</summary>
    public long LastMessageLagMs => Volatile.Read(ref _lastMessageLagMs);

    public long TotalStreamMessages => Interlocked.Read(ref _totalStreamMessages);

    public long TotalDiffsApplied => Interlocked.Read(ref _totalDiffsApplied);

    public int TotalResyncs => Volatile.Read(ref _totalResyncs);

    public bool IsInitialized => _initialized;

    /// <summary>Запускает загрузку начального снапшота в фоне; diff'ы до его прихода буферизуются.</summary>
    public void Initialize() => StartSnapshotLoad("initial");

    public void OnDiffReceived(string json)
    {
        // Cheap exit without the lock; it is checked again under the lock below because Stop may
        // run concurrently.
        if (_stopped)
            return;

        // Counted and timestamped before parsing, so even a malformed message resets the silence
        // timer.
        Interlocked.Increment(ref _totalStreamMessages);
        Volatile.Write(ref _lastStreamMessageTicks, Environment.TickCount64);

        AsterDepthUpdateDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<AsterDepthUpdateDto>(json);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[Service] [Aster] [{MarketType}] [{Symbol}] Ошибка разбора depthUpdate",
                _marketLabel, _symbol.Value);
            return;
        }

        if (dto is null)
            return;

        // Lag is computed only when the message carries a positive E; it is clamped at 0, so with
        // now = 1000 and E = 1005 the stored lag is 0, not -5.
        if (dto.EventTime > 0)
        {
            var now = _timeSynchronizer?.GetTimestamp() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Volatile.Write(ref _lastMessageLagMs, Math.Max(0L, now - dto.EventTime));
        }

        // Mapping happens outside the lock; only buffering and applying need _sync.
        var diff = AsterOrderBookMapper.MapDiff(dto);
        lock (_sync)
        {
            if (_stopped)
                return;

            // Covers both the wait for the first snapshot and the wait after a gap: diffs are
            // queued, not applied.
            if (!_initialized)
            {
                _buffer.Add(diff);
                return;
            }

            ApplyDiff(diff);
        }
    }

    /// <summary>
    /// Пересборка книги по снапшоту по команде watchdog'а; возвращает причину пропуска или null.
    /// </summary>
    public string? ResyncOnSilence()
    {
        // Returns a reason string for a skipped resync; null means a new load was started.
        if (_stopped)
            return "synchronizer stopped";

        // Pre-check so the caller gets a specific message; StartSnapshotLoad checks again, because
        // a load can start in between.
        lock (_sync)
        {
            if (_loading)
                return "snapshot load already in progress";
        }

        // Incremented before StartSnapshotLoad runs, so an attempt that loses the race to another
        // load is still counted.
        Interlocked.Increment(ref _totalResyncs);
        // _initialized is not cleared here, so diffs keep being applied to the current book until
        // the new snapshot replaces it.
        return StartSnapshotLoad("watchdog") ? null : "snapshot load already in progress";
    }

    public void SetMaxEmitLevels(int levels)
    {
        lock (_sync)
        {
            // Takes effect at once: a live book is republished at the new depth.
            _maxEmitLevels = levels;
            if (_initialized)
                Emit();
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            if (_stopped)
                return;
            // Set under the lock so that the in-lock check in OnDiffReceived sees it; the buffer
            // is cleared to drop any queued diffs.
            _stopped = true;
            _initialized = false;
            _buffer.Clear();
        }

        // Cancelled outside the lock; this wakes a pending GetSnapshot call or retry delay inside
        // LoadSnapshotAsync.
        _cts.Cancel();
        _logger.LogInformation("[Service] [Aster] [{MarketType}] [{Symbol}] OrderBook synchronizer stopped",
            _marketLabel, _symbol.Value);
    }

    /// <summary>Под _sync. Разрыв — буферизация и пересборка по новому снапшоту.</summary>
    private void ApplyDiff(OrderBookDiff diff)
    {
        // Устаревший diff (целиком до снапшота/последнего применённого) пропускаем.
        if (diff.LastUpdateId <= _lastUpdateId)
            return;

        bool continuous;
        // Example with snapshot L = 100: U = 95, u = 105 passes because 95 ≤ 101; U = 103, u = 110
        // is a gap. A diff with u ≤ 100 never reaches this point.
        if (!_firstDiffApplied)
        {
            // Первый diff после снапшота должен накрывать lastUpdateId снапшота (U <= L+1 <= u).
            continuous = diff.FirstUpdateId <= _lastUpdateId + 1;
        }
        else
        {
            // When pu is present it must equal the last applied u exactly; otherwise U must come
            // right after it. For last u = 105: pu = 105 passes, and with no pu, U = 106 passes
            // while U = 107 is a gap.
            continuous = diff.PreviousLastUpdateId.HasValue
                ? diff.PreviousLastUpdateId.Value == _lastUpdateId
                : diff.FirstUpdateId == _lastUpdateId + 1;
        }

        if (!continuous)
        {
            _logger.LogWarning(
                "[Service] [Aster] [{MarketType}] [{Symbol}] OrderBook gap: lastUpdateId={Last}, diff U={First} u={LastDiff} pu={Prev} — resync",
                _marketLabel, _symbol.Value, _lastUpdateId, diff.FirstUpdateId, diff.LastUpdateId, diff.PreviousLastUpdateId);
            Interlocked.Increment(ref _totalResyncs);
            // With _initialized false, later diffs buffer behind this one, so replay starts from
            // the diff that exposed the gap; the book sides stay as they are until the snapshot
            // clears them.
            _initialized = false;
            _buffer.Clear();
            _buffer.Add(diff);
            // If a load is already fetching, this returns false; that load's snapshot is used
            // instead, and the buffered diff is replayed after it.
            StartSnapshotLoad("gap");
            return;
        }

        ApplyLevels(_bids, diff.Bids);
        ApplyLevels(_asks, diff.Asks);
        _lastUpdateId = diff.LastUpdateId;
        // A diff without an event time keeps the previous one.
        _lastEventTimeMs = diff.EventTimeMs ?? _lastEventTimeMs;
        _firstDiffApplied = true;
        Interlocked.Increment(ref _totalDiffsApplied);
        Emit();
    }

    /// <summary>
    /// Snapshot levels also pass through here, so a zero-quantity level in a snapshot is skipped as
    /// well.
    /// </summary>
    private static void ApplyLevels(SortedDictionary<Price, Quantity> side, IReadOnlyList<OrderBookLevel> levels)
    {
        foreach (var level in levels)
        {
            // Нулевое количество — уровень удалён.
            if (level.Quantity.Value == 0m)
                side.Remove(level.Price);
            else
                side[level.Price] = level.Quantity;
        }
    }

    /// <summary>Запускает фоновую загрузку снапшота; false — загрузка уже идёт или синхронизатор остановлен.</summary>
    private bool StartSnapshotLoad(string reason)
    {
        // Check-and-set under the lock, so concurrent callers (stream gap, watchdog, replay) start
        // at most one task between loads.
        lock (_sync)
        {
            if (_stopped || _loading)
                return false;
            _loading = true;
        }

        // Fire-and-forget; errors are handled by the retry loop inside LoadSnapshotAsync.
        _ = Task.Run(() => LoadSnapshotAsync(reason));
        return true;
    }

    private async Task LoadSnapshotAsync(string reason)
    {
        // Retries until it succeeds or _stopped, a volatile field, becomes true.
        while (!_stopped)
        {
            try
            {
                var snapshot = await _snapshotProvider
                    .GetSnapshot(_symbol, new OrderBookDepth(SnapshotDepth), _cts.Token)
                    .ConfigureAwait(false);

                lock (_sync)
                {
                    // Cleared inside the same lock that applies the snapshot, so no other load can
                    // start halfway through the rebuild.
                    _loading = false;
                    if (_stopped)
                        return;

                    // Both sides are cleared first so that levels missing from the snapshot do not
                    // survive.
                    _bids.Clear();
                    _asks.Clear();
                    ApplyLevels(_bids, snapshot.Bids);
                    ApplyLevels(_asks, snapshot.Asks);
                    _lastUpdateId = snapshot.LastUpdateId;
                    // Reset so that the first replayed or live diff is checked with the overlap
                    // rule against the new lastUpdateId.
                    _firstDiffApplied = false;
                    _initialized = true;

                    _logger.LogInformation(
                        "[Service] [Aster] [{MarketType}] [{Symbol}] OrderBook snapshot applied ({Reason}): lastUpdateId={LastUpdateId}, buffered diffs={Buffered}",
                        _marketLabel, _symbol.Value, reason, _lastUpdateId, _buffer.Count);

                    // Publishes the bare snapshot first; each diff replayed below then emits
                    // again.
                    Emit();

                    // Буфер накладывается по порядку; если по пути снова разрыв — остаток
                    // уходит в буфер новой загрузки.
                    var buffered = _buffer.ToArray();
                    // Cleared before replay because ApplyDiff may write to _buffer on a gap;
                    // looping over the copy avoids changing the list being enumerated.
                    _buffer.Clear();
                    foreach (var diff in buffered)
                    {
                        if (_initialized)
                            ApplyDiff(diff);
                        else
                            _buffer.Add(diff);
                    }
                }

                return;
            }
            catch (OperationCanceledException) when (_stopped)
            {
                // Cancellation caused by Stop ends the loop without logging.
                return;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and falls through to the delay, then the loop
                // retries with the same reason.
                _logger.LogWarning(ex,
                    "[Service] [Aster] [{MarketType}] [{Symbol}] OrderBook snapshot failed ({Reason}), retry in {Sec}s",
                    _marketLabel, _symbol.Value, reason, (int)SnapshotRetryDelay.TotalSeconds);
            }

            try
            {
                // Stop cancels this delay, which ends the load.
                await Task.Delay(SnapshotRetryDelay, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        lock (_sync)
        {
            // Reached only after the loop ends because _stopped became true.
            _loading = false;
        }
    }

    /// <summary>
    /// Под _sync. Публикует верх книги: bids от лучшей цены вниз, asks от дальней к лучшей
    /// (лучший ask — последний элемент), не более _maxEmitLevels на сторону.
    /// </summary>
    private void Emit()
    {
        // Capacity is capped by both counts; for example, with 3 bids and a limit of 2, the two
        // highest bids are published.
        var bids = new List<OrderBookLevel>(Math.Min(_bids.Count, _maxEmitLevels));
        foreach (var kvp in _bids)
        {
            if (bids.Count >= _maxEmitLevels) break;
            bids.Add(new OrderBookLevel(kvp.Key, kvp.Value));
        }

        var asks = new List<OrderBookLevel>(Math.Min(_asks.Count, _maxEmitLevels));
        foreach (var kvp in _asks)
        {
            if (asks.Count >= _maxEmitLevels) break;
            asks.Add(new OrderBookLevel(kvp.Key, kvp.Value));
        }

        // Asks are collected best-first and then reversed: with asks 101, 102, 103 and a limit of
        // 2, the result is [102, 101].
        asks.Reverse();
        // Both update ids carry _lastUpdateId. Only applied diffs set the event time, so it stays
        // null until a diff carrying E has been applied.
        _subject.OnNext(new OrderBookUpdate(_symbol, bids, asks, _lastUpdateId, _lastUpdateId, _lastEventTimeMs));
    }
}
