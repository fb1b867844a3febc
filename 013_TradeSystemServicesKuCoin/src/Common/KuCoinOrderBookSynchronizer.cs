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
    private const int InitialCapacity = 500;

    private readonly Symbol _symbol;
    private readonly System.Reactive.Subjects.Subject<OrderBookUpdate> _subject;
    private readonly Action _resubscribeAction;
    private readonly Action _onSynchronized;
    private readonly ILogger _logger;
    private readonly string _marketTypeLabel;
    private readonly object _sync = new();
    private readonly SortedDictionary<Price, Quantity> _bids;
    private readonly SortedDictionary<Price, Quantity> _asks = new();
    private readonly List<OrderBookLevel>[] _bidsPool = { new(InitialCapacity), new(InitialCapacity) };
    private readonly List<OrderBookLevel>[] _asksPool = { new(InitialCapacity), new(InitialCapacity) };
    private long _lastUpdateId;
    private long? _lastEventTimeMs;
    private volatile bool _initialized;
    private volatile bool _stopped;
    private int _resyncCount;
    private int _poolIndex;
    private int _maxEmitLevels = 2000;

    public KuCoinOrderBookSynchronizer(
        Symbol symbol,
        System.Reactive.Subjects.Subject<OrderBookUpdate> subject,
        Action resubscribeAction,
        Action onSynchronized,
        ILogger logger,
        string marketTypeLabel)
    {
        _symbol = symbol;
        _subject = subject;
        _resubscribeAction = resubscribeAction;
        _onSynchronized = onSynchronized;
        _logger = logger;
        _marketTypeLabel = marketTypeLabel;

        // Bids sort in descending order, so enumeration starts at the best (highest) bid; asks use
        // the default ascending order.
        _bids = new SortedDictionary<Price, Quantity>(Comparer<Price>.Create(static (x, y) => y.CompareTo(x)));
    }

    public int ResyncCount => _resyncCount;
    public bool IsSynchronized => _initialized && !_stopped;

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
        foreach (var level in KuCoinOrderBookMapper.ParseLevels(bids))
            if (level.Quantity.Value != 0) _bids[level.Price] = level.Quantity;
        foreach (var level in KuCoinOrderBookMapper.ParseLevels(asks))
            if (level.Quantity.Value != 0) _asks[level.Price] = level.Quantity;
    }

    private void EmitUpdate()
    {
        // Чередуем пулы 0/1, чтобы не перезаписывать списки последнего опубликованного обновления.
        var poolIndex = _poolIndex;
        // A subscriber may still be reading the previous update's lists, so a list is reused only
        // every second emission. A subscriber that keeps lists for longer will see them
        // overwritten.
        _poolIndex = 1 - poolIndex;
        var bids = _bidsPool[poolIndex];
        var asks = _asksPool[poolIndex];
        bids.Clear();
        asks.Clear();
        var i = 0;
        foreach (var kvp in _bids)
        {
            // Each side is capped at _maxEmitLevels, counting from the best price.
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
        // Asks are collected lowest price first, then reversed, so the published asks list runs
        // from highest to lowest price.
        asks.Reverse();
        // A snapshot has one id, so it is passed as both the first and the last update id.
        var update = new OrderBookUpdate(_symbol, bids, asks, _lastUpdateId, _lastUpdateId, _lastEventTimeMs);
        _subject.OnNext(update);
    }
}
