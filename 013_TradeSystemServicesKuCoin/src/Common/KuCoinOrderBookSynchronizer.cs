/*
 * Keeps a local copy of one symbol's KuCoin order book from websocket JSON and publishes it to an
 * Rx subject after every change. OnPreview accepts a snapshot only while unsynchronised, replaces
 * both sides, then calls onSynced. OnMessage applies increments only while synchronised and drops
 * stale ones by sequence. On a gap it clears the synchronised flag and calls requestResync so a
 * fresh snapshot can rebuild the book. Book state is changed under _sync, and both callbacks run
 * after the lock is released. Nothing in the class resets _stopped, so Stop is final.
 */
using System.Text.Json;

using Microsoft.Extensions.Logging;

using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.KuCoin.Common.Mapping;

namespace TradeSystem.Services.KuCoin.Common;

/// <summary>
/// Синхронизатор стакана KuCoin: снимок уровней заменяет книгу целиком, обновление
/// публикуется в subject из чередующихся пулов списков.
/// </summary>
internal sealed class KuCoinOrderBookSynchronizer
{
    /// <summary>
    /// Starting capacity of each pooled level list.
    /// </summary>
    private const int InitialCapacity = 500;

    private readonly Symbol _symbol;
    private readonly System.Reactive.Subjects.Subject<OrderBookUpdate> _subject;
    private readonly Action _resubscribeAction;
    private readonly Action _onSynchronized;
    private readonly ILogger _logger;
    private readonly string _marketTypeLabel;
    private readonly object _sync = new();
    /// <summary>
    /// Bids get a descending comparer in the constructor, while asks keep the default ascending
    /// order, so enumeration of either side starts at its best price.
    /// </summary>
    private readonly SortedDictionary<Price, Quantity> _bids;
    private readonly SortedDictionary<Price, Quantity> _asks = new();
    /// <summary>
    /// Two lists per side, so consecutive emits alternate between them.
    /// </summary>
    private readonly List<OrderBookLevel>[] _bidsPool = { new(InitialCapacity), new(InitialCapacity) };
    private readonly List<OrderBookLevel>[] _asksPool = { new(InitialCapacity), new(InitialCapacity) };
    /// <summary>
    /// 0 means no sequence is known, which disables the stale and gap checks in OnMessage.
    /// </summary>
    private long _lastUpdateId;
    private long? _lastEventTimeMs;
    private volatile bool _initialized;
    private volatile bool _stopped;
    private int _resyncCount;
    private int _poolIndex;
    /// <summary>
    /// Default cap of 2000 published levels per side.
    /// </summary>
    private int _maxEmitLevels = 2000;

    public KuCoinOrderBookSynchronizer(
        Symbol symbol,
        System.Reactive.Subjects.Subject<OrderBookUpdate> subject,
        Action requestResync,
        Action onSynced,
        ILogger logger,
        string marketTypeLabel)
    {
        _symbol = symbol;
        _subject = subject;
        _resubscribeAction = requestResync;
        _onSynchronized = onSynced;
        _logger = logger;
        _marketTypeLabel = marketTypeLabel;

        _bids = new SortedDictionary<Price, Quantity>(Comparer<Price>.Create(static (x, y) => y.CompareTo(x)));
    }

    public int ResyncCount => _resyncCount;
    public bool IsSynchronized => _initialized && !_stopped;

    public void SetMaxEmitLevels(int levels)
    {
        lock (_sync)
        {
            // Zero or negative values are ignored and the previous cap stays.
            _maxEmitLevels = levels > 0 ? levels : _maxEmitLevels;
        }
    }

    /// <summary>
    /// Снимок стакана (подписка depth 50): заменяет книгу целиком. Первый снимок после
    /// (пере)подписки делает книгу синхронной и вызывает onSynced, который закрывает подписку снимков.
    /// </summary>
    public void OnPreview(string json)
    {
        bool synced;
        lock (_sync)
        {
            // After synchronisation, snapshots are ignored until a gap resets _initialized.
            if (_stopped || _initialized)
                return;

            using var document = JsonDocument.Parse(json);
            if (!TryGetData(document.RootElement, out var d))
                return;

            ReplaceBook(GetLevels(d, "b"), GetLevels(d, "a"));
            // A snapshot without "C" leaves the sequence at 0, so the sequence checks stay off
            // until an increment carries "C".
            _lastUpdateId = KuCoinJson.ReadInt64(d, "C", out var sequence) ? sequence : 0L;
            _lastEventTimeMs = KuCoinJson.ReadUnixMs(d, "M", out var ms) ? ms : null;
            _initialized = true;
            synced = true;
            EmitUpdate();
        }

        if (synced)
        {
            _logger.LogInformation("[Service] [KuCoin] [{MarketType}] [{Symbol}] OrderBook синхронизирован снимком: bids={Bids}, asks={Asks}, seq={Seq}",
                _marketTypeLabel, _symbol.Value, _bids.Count, _asks.Count, _lastUpdateId);
            // Called after the lock is released, like the resync callback.
            _onSynchronized();
        }
    }

    /// <summary>
    /// Инкремент стакана: нулевой объём удаляет уровень, прочие заменяют. До первого снимка
    /// инкременты пропускаются. Если биржа передаёт номера (O — первый, C — последний),
    /// устаревшие инкременты пропускаются, а разрыв последовательности ведёт к ресинку.
    /// </summary>
    public void OnMessage(string json)
    {
        var resync = false;
        lock (_sync)
        {
            // Increments before the first snapshot are dropped, not buffered.
            if (_stopped || !_initialized)
                return;

            using var document = JsonDocument.Parse(json);
            if (!TryGetData(document.RootElement, out var d))
                return;

            var hasSequence = KuCoinJson.ReadInt64(d, "C", out var last);
            if (hasSequence)
            {
                // Stale update: with _lastUpdateId 100, any message whose C is 100 or less is
                // ignored.
                if (_lastUpdateId > 0 && last <= _lastUpdateId)
                    return;
                // A missing "O" is treated as equal to C. With _lastUpdateId 100, O 101..C 105
                // applies, O 99..C 105 also applies, and O 103 triggers a resync.
                var first = KuCoinJson.ReadInt64(d, "O", out var o) ? o : last;
                if (_lastUpdateId > 0 && first > _lastUpdateId + 1)
                {
                    _logger.LogWarning("[Service] [KuCoin] [{MarketType}] [{Symbol}] OrderBook разрыв последовательности: ожидали {Expected}, пришло {First} — ресинк",
                        _marketTypeLabel, _symbol.Value, _lastUpdateId + 1, first);
                    // The book is kept but frozen: OnMessage ignores updates until OnPreview
                    // replaces it with the next snapshot.
                    _initialized = false;
                    _resyncCount++;
                    resync = true;
                }
            }

            if (!resync)
            {
                ApplyLevels(_bids, GetLevels(d, "b"));
                ApplyLevels(_asks, GetLevels(d, "a"));
                if (hasSequence)
                    _lastUpdateId = last;
                if (KuCoinJson.ReadUnixMs(d, "M", out var ms))
                    _lastEventTimeMs = ms;
                EmitUpdate();
            }
        }

        // Outside the lock, after the state has been marked unsynchronised.
        if (resync)
            _resubscribeAction();
    }

    /// <summary>Останавливает синхронизатор: дальнейшие сообщения игнорируются.</summary>
    public void Stop()
    {
        lock (_sync)
        {
            _stopped = true;
            _initialized = false;
            _bids.Clear();
            _asks.Clear();
        }
    }

    private static JsonElement GetLevels(JsonElement d, string side) =>
        d.TryGetProperty(side, out var levels) ? levels : default;

    private static void ApplyLevels(SortedDictionary<Price, Quantity> book, JsonElement levels)
    {
        foreach (var level in KuCoinOrderBookMapper.ParseLevels(levels))
        {
            // A zero quantity removes the level, and removing an absent price is a no-op; any
            // other quantity overwrites the level.
            if (level.Quantity.Value == 0)
                book.Remove(level.Price);
            else
                book[level.Price] = level.Quantity;
        }
    }

    private static bool TryGetData(JsonElement root, out JsonElement d)
    {
        d = default;
        return root.ValueKind == JsonValueKind.Object &&
               root.TryGetProperty("d", out d) &&
               d.ValueKind == JsonValueKind.Object;
    }

    private void ReplaceBook(JsonElement bids, JsonElement asks)
    {
        _bids.Clear();
        _asks.Clear();
        // Zero-quantity levels in a snapshot are skipped rather than stored.
        foreach (var level in KuCoinOrderBookMapper.ParseLevels(bids))
            if (level.Quantity.Value != 0) _bids[level.Price] = level.Quantity;
        foreach (var level in KuCoinOrderBookMapper.ParseLevels(asks))
            if (level.Quantity.Value != 0) _asks[level.Price] = level.Quantity;
    }

    /// <summary>
    /// A subscriber may keep an update's lists only until the emit after next, because the same
    /// pool is then cleared and refilled.
    /// </summary>
    private void EmitUpdate()
    {
        // Чередуем пулы 0/1, чтобы не перезаписывать списки последнего опубликованного обновления.
        var poolIndex = _poolIndex;
        _poolIndex = 1 - poolIndex;
        var bids = _bidsPool[poolIndex];
        var asks = _asksPool[poolIndex];
        bids.Clear();
        asks.Clear();
        // At most _maxEmitLevels best levels per side are copied.
        var i = 0;
        foreach (var kvp in _bids)
        {
            if (i >= _maxEmitLevels) break;
            bids.Add(new OrderBookLevel(kvp.Key, kvp.Value));
            i++;
        }
        var j = 0;
        foreach (var kvp in _asks)
        {
            if (j >= _maxEmitLevels) break;
            asks.Add(new OrderBookLevel(kvp.Key, kvp.Value));
            j++;
        }
        // Asks are collected lowest first and then reversed, so published asks run from high to
        // low just like bids. For example, 101, 102, 103 is published as 103, 102, 101.
        asks.Reverse();
        // _lastUpdateId fills both sequence fields of the update.
        var update = new OrderBookUpdate(_symbol, bids, asks, _lastUpdateId, _lastUpdateId, _lastEventTimeMs);
        _subject.OnNext(update);
    }
}
