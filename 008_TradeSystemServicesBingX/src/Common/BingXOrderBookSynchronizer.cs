using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;
using TradeSystem.Services.BingX.Common.Mapping;

namespace TradeSystem.Services.BingX.Common;

/// <summary>
/// Синхронизатор стакана BingX (поток <c>{symbol}@incrDepth</c>, спот и фьючерсы): кадр с <c>action="all"</c>
/// заменяет книгу целиком, кадр <c>action="update"</c> применяется, только если его <c>lastUpdateId</c> равен
/// предыдущему + 1; при разрыве книга сбрасывается и поток переподписывается (сервер снова пришлёт полный снимок).
/// Книга хранится полностью, публикуется не более <see cref="SetMaxEmitLevels"/> уровней на сторону.
/// </summary>
internal sealed class BingXOrderBookSynchronizer
{
    private const int InitialCapacity = 500;

    private readonly Symbol _symbol;
    private readonly System.Reactive.Subjects.Subject<OrderBookUpdate> _subject;
    private readonly Action _resubscribeAction;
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
    private int _poolIndex;
    private int _maxEmitLevels = 2000;

    public BingXOrderBookSynchronizer(
        Symbol symbol,
        System.Reactive.Subjects.Subject<OrderBookUpdate> subject,
        Action resubscribeAction,
        ILogger logger,
        string marketTypeLabel)
    {
        _symbol = symbol;
        _subject = subject;
        _resubscribeAction = resubscribeAction;
        _logger = logger;
        _marketTypeLabel = marketTypeLabel;

        // Bids sort in descending order, so enumeration starts at the best (highest) bid; asks use
        // the default ascending order.
        _bids = new SortedDictionary<Price, Quantity>(Comparer<Price>.Create(static (x, y) => y.CompareTo(x)));
    }

    public void SetMaxEmitLevels(int levels)
    {
        if (levels > 0) _maxEmitLevels = levels;
    }

    /// <summary>Разбор кадра <c>{"dataType":"BTC-USDT@incrDepth","ts":…,"data":{"action","lastUpdateId","bids","asks"}}</c>.</summary>
    public void OnMessage(string json)
    {
        if (_stopped) return;

        var resync = false;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return;

            var full = string.Equals(BingXRestParse.ReadString(data, "action"), "all", StringComparison.OrdinalIgnoreCase);
            BingXRestParse.ReadInt64(data, "lastUpdateId", out var updateId);
            data.TryGetProperty("bids", out var bids);
            data.TryGetProperty("asks", out var asks);

            lock (_sync)
            {
                if (_stopped) return;

                if (full)
                {
                    ReplaceBook(bids, asks);
                    _initialized = true;
                }
                else
                {
                    // Updates before the first full book have nothing to apply to.
                    if (!_initialized) return;
                    if (updateId != _lastUpdateId + 1)
                    {
                        _logger.LogWarning(
                            "[Service] [BingX] [{MarketType}] [{Symbol}] OrderBook gap: expected lastUpdateId={Expected}, got {Got} — resubscribe",
                            _marketTypeLabel, _symbol.Value, _lastUpdateId + 1, updateId);
                        ClearBook();
                        resync = true;
                    }
                    else
                    {
                        ApplyLevels(_bids, bids);
                        ApplyLevels(_asks, asks);
                    }
                }

                if (!resync)
                {
                    _lastUpdateId = updateId;
                    if (BingXRestParse.ReadInt64(root, "ts", out var ts) && ts > 0) _lastEventTimeMs = ts;
                    EmitUpdate();
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Service] [BingX] [{MarketType}] [{Symbol}] Failed to process order book message. Preview: {Preview}",
                _marketTypeLabel, _symbol.Value, json.Length > 300 ? json[..300] : json);
            return;
        }

        // The resubscription runs outside the lock, because it goes back to the coordinator.
        if (resync) _resubscribeAction();
    }

    public void Stop()
    {
        _stopped = true;
        lock (_sync)
        {
            ClearBook();
        }
    }

    private void ClearBook()
    {
        _bids.Clear();
        _asks.Clear();
        _initialized = false;
        _lastUpdateId = 0;
    }

    private void ReplaceBook(JsonElement bids, JsonElement asks)
    {
        _bids.Clear();
        _asks.Clear();
        ApplyLevels(_bids, bids);
        ApplyLevels(_asks, asks);
    }

    /// <summary>Нулевой объём удаляет уровень, иначе уровень заменяется.</summary>
    private static void ApplyLevels(SortedDictionary<Price, Quantity> side, JsonElement levels)
    {
        foreach (var level in BingXOrderBookMapper.ParseLevels(levels))
        {
            if (level.Quantity.Value == 0) side.Remove(level.Price);
            else side[level.Price] = level.Quantity;
        }
    }

    private void EmitUpdate()
    {
        // Чередуем пулы 0/1, чтобы не перезаписывать списки последнего опубликованного обновления.
        var poolIndex = _poolIndex;
        _poolIndex = 1 - poolIndex;
        var bids = _bidsPool[poolIndex];
        var asks = _asksPool[poolIndex];
        bids.Clear();
        asks.Clear();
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
        // Asks are collected lowest price first, then reversed, as the other synchronizers publish them.
        asks.Reverse();
        _subject.OnNext(new OrderBookUpdate(_symbol, bids, asks, _lastUpdateId, _lastUpdateId, _lastEventTimeMs));
    }
}
