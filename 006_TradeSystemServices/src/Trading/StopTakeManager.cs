/*
 * Tracks at most one take-profit and one stop-loss per exchange, market type and symbol in a
 * string-keyed dictionary guarded by one lock, and publishes most changes on an Rx subject. Set
 * calls validate the position and derive the closing side and quantity from it. CheckPrice tests
 * Local entries against a price and, through TriggerStopTake, removes an entry that is hit and
 * hands the caller a triggered event. Other calls attach or clear exchange order and OCO list ids,
 * change trigger prices or quantities, rebuild entries from exchange orders, and remove entries by
 * exchange order id after first consuming any suppression counts.
 */
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Trading;

/// <summary>
/// 止盈止损管理器实现
/// </summary>
/// <remarks>
/// 设计说明：
/// 1. 每个合约最多只能有一个止盈 + 一个止损（按 Instrument + StopTakeType 区分）
/// 2. 止盈止损单的数量自动跟随仓位
/// 3. 触发价格固定，不做追踪
/// 4. 线程安全：所有字典访问带锁
/// </remarks>
public sealed class StopTakeManager : IStopTakeManager, IActiveConnectionAwareReset, IDisposable
{
    private readonly ILogger<StopTakeManager> _logger;

    /// <summary>
    /// 止盈止损列表
    /// Key 格式："{ExchangeId}:{MarketType}:{Symbol}:{StopTakeType}"
    /// </summary>
    private readonly Dictionary<string, StopTakeOrder> _stopTakeList = new();

    /// <summary>
    /// 待撤标记计数字典（Key = ExchangeOrderId，Value = 剩余抑制次数）
    /// </summary>
    private readonly Dictionary<long, int> _suppressedCancelCounts = new();

    /// <summary>
    /// 线程安全锁
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// 防止 CheckPrice 重入（触发止盈止损 → 市价单 → 成交回调 → 重新进入）
    /// </summary>
    private volatile bool _isCheckingPrice;

    /// <summary>
    /// 事件流（内部使用 Subject）
    /// </summary>
    private readonly Subject<StopTakeChangedEvent> _changesSubject = new();

    /// <summary>
    /// 事件流（对外暴露为 IObservable）
    /// </summary>
    public IObservable<StopTakeChangedEvent> Changes => _changesSubject;

    public StopTakeManager(ILogger<StopTakeManager> logger)
    {
        _logger = logger;
    }

    public StopTakeResult SetTakeProfit(
        Instrument instrument,
        decimal triggerPrice,
        IPosition position,
        StopTakeExecutionMode mode,
        decimal? currentPrice = null)
    {
        _logger.LogInformation(
            "[StopTake] SetTakeProfit 开始: {Symbol}, 触发价={TriggerPrice}, 仓位={PositionAmt}, 开仓价={EntryPrice}, 当前价={CurrentPrice}, 模式={Mode}",
            instrument.Symbol.Value, triggerPrice, position.PositionAmt, position.EntryPrice, currentPrice, mode);

        // Validation checks only that a position exists and that the trigger price is positive.
        // The trigger is not compared with the entry price or the current price.
        var validationError = ValidateTakeProfit(instrument, triggerPrice, position, currentPrice);
        if (validationError != null)
        {
            _logger.LogWarning(
                "[StopTake] 设置止盈失败（校验不通过）: {Symbol}, 原因={Error}",
                instrument.Symbol.Value, validationError);
            return StopTakeResult.Fail(validationError);
        }

        // 推导出平仓方向（多头平仓=Sell，空头平仓=Buy）
        var isLongPosition = position.PositionAmt > 0;
        // Example: PositionAmt -0.5 gives quantity 0.5 and closing side Buy, and PositionAmt 2
        // gives quantity 2 and closing side Sell.
        var quantity = Math.Abs(position.PositionAmt);
        var closingSide = isLongPosition ? OrderSide.Sell : OrderSide.Buy;

        var order = new StopTakeOrder(
            instrument: instrument,
            type: StopTakeType.TakeProfit,
            triggerPrice: triggerPrice,
            quantity: quantity,
            closingSide: closingSide,
            mode: mode);

        var key = GetKey(instrument, StopTakeType.TakeProfit);
        lock (_lock)
        {
            // The indexer overwrites any take-profit already stored for this key, so a new Set
            // replaces the earlier entry together with any exchange order id or OCO list id it
            // carried.
            _stopTakeList[key] = order;
        }

        _logger.LogInformation(
            "[StopTake] 止盈已保存: {Symbol}, 触发价={TriggerPrice}, 数量={Quantity}, 平仓方向={Side}",
            instrument.Symbol.Value, triggerPrice, quantity, closingSide);

        // 推送变更事件（供调试器显示）
        var savedEvent = new StopTakeChangedEvent(instrument, StopTakeType.TakeProfit,
            StopTakeChangeReason.Set, order);
        // The event is published after the lock is released, so subscribers do not run under _lock
        // here.
        _changesSubject.OnNext(savedEvent);

        return StopTakeResult.Ok(order);
    }

    public StopTakeResult SetStopLoss(
        Instrument instrument,
        decimal triggerPrice,
        IPosition position,
        StopTakeExecutionMode mode,
        decimal? currentPrice = null)
    {
        _logger.LogInformation(
            "[StopTake] SetStopLoss 开始: {Symbol}, 触发价={TriggerPrice}, 仓位={PositionAmt}, 开仓价={EntryPrice}, 当前价={CurrentPrice}, 模式={Mode}",
            instrument.Symbol.Value, triggerPrice, position.PositionAmt, position.EntryPrice, currentPrice, mode);

        // Same flow as SetTakeProfit. Only the type used for validation, the key and the event
        // differ, and a stop-loss overwrites only the stop-loss slot.
        var validationError = ValidateStopLoss(instrument, triggerPrice, position, currentPrice);
        if (validationError != null)
        {
            _logger.LogWarning(
                "[StopTake] 设置止损失败（校验不通过）: {Symbol}, 原因={Error}",
                instrument.Symbol.Value, validationError);
            return StopTakeResult.Fail(validationError);
        }

        // 推导出平仓方向（多头平仓=Sell，空头平仓=Buy）
        var isLongPosition = position.PositionAmt > 0;
        var quantity = Math.Abs(position.PositionAmt);
        var closingSide = isLongPosition ? OrderSide.Sell : OrderSide.Buy;

        var order = new StopTakeOrder(
            instrument: instrument,
            type: StopTakeType.StopLoss,
            triggerPrice: triggerPrice,
            quantity: quantity,
            closingSide: closingSide,
            mode: mode);

        var key = GetKey(instrument, StopTakeType.StopLoss);
        lock (_lock)
        {
            _stopTakeList[key] = order;
        }

        _logger.LogInformation(
            "[StopTake] 止损已保存: {Symbol}, 触发价={TriggerPrice}, 数量={Quantity}, 平仓方向={Side}",
            instrument.Symbol.Value, triggerPrice, quantity, closingSide);

        // 推送变更事件（供调试器显示）
        var savedEvent = new StopTakeChangedEvent(instrument, StopTakeType.StopLoss,
            StopTakeChangeReason.Set, order);
        _changesSubject.OnNext(savedEvent);

        return StopTakeResult.Ok(order);
    }

    public StopTakeResult CancelTakeProfit(Instrument instrument)
    {
        return CancelInternal(instrument, StopTakeType.TakeProfit, StopTakeChangeReason.Cancelled);
    }

    public StopTakeResult CancelStopLoss(Instrument instrument)
    {
        return CancelInternal(instrument, StopTakeType.StopLoss, StopTakeChangeReason.Cancelled);
    }

    public StopTakeOrder? GetTakeProfit(Instrument instrument)
    {
        var key = GetKey(instrument, StopTakeType.TakeProfit);
        lock (_lock)
        {
            _stopTakeList.TryGetValue(key, out var order);
            return order;
        }
    }

    public StopTakeOrder? GetStopLoss(Instrument instrument)
    {
        var key = GetKey(instrument, StopTakeType.StopLoss);
        lock (_lock)
        {
            _stopTakeList.TryGetValue(key, out var order);
            return order;
        }
    }

    /// <summary>
    /// Only Local entries are evaluated here. Orders resting on the exchange are triggered
    /// there. When both conditions hold on the same price, the take-profit wins and the stop-loss
    /// is left in place.
    /// </summary>
    public StopTakeTriggeredEvent? CheckPrice(Instrument instrument, decimal currentPrice)
    {
        // 防止重入：CreateOrderAsync → 成交回调 → ActiveOrderSyncService → CheckPrice
        if (_isCheckingPrice) return null;

        // Both slots are read under the lock and then evaluated outside it. TriggerStopTake checks
        // again under the lock before claiming the entry.
        var takeKey = GetKey(instrument, StopTakeType.TakeProfit);
        var stopKey = GetKey(instrument, StopTakeType.StopLoss);

        StopTakeOrder? takeOrder, stopOrder;
        lock (_lock)
        {
            _stopTakeList.TryGetValue(takeKey, out takeOrder);
            _stopTakeList.TryGetValue(stopKey, out stopOrder);
        }

        // Exchange-mode entries are skipped here even when the price crosses. Both comparisons
        // include equality, so a long take-profit at 110 fires at exactly 110. Example of both
        // holding: long position (closing Sell), take-profit 95, stop-loss 100, price 97 gives 97
        // >= 95 and 97 <= 100, and this branch returns first.
        if (takeOrder != null && takeOrder.Mode == StopTakeExecutionMode.Local &&
            IsTakeProfitTriggered(takeOrder, currentPrice))
        {
            return TriggerStopTake(instrument, StopTakeType.TakeProfit, takeOrder, currentPrice);
        }

        if (stopOrder != null && stopOrder.Mode == StopTakeExecutionMode.Local &&
            IsStopLossTriggered(stopOrder, currentPrice))
        {
            return TriggerStopTake(instrument, StopTakeType.StopLoss, stopOrder, currentPrice);
        }

        // Null covers no condition met, a call during an active trigger, or an entry removed
        // before TriggerStopTake could claim it.
        return null;
    }

    public void UpdateExchangeOrderId(Instrument instrument, StopTakeType type, long orderId, string? clientOrderId)
    {
        var key = GetKey(instrument, type);
        lock (_lock)
        {
            // No event is published here. The stored entry gains the ids that
            // CancelByExchangeOrderId, UpdateTriggerPrice and IsTrackedByExchangeOrderId later
            // match on.
            if (_stopTakeList.TryGetValue(key, out var order))
            {
                var updated = order.WithExchangeOrderId(orderId, clientOrderId);
                _stopTakeList[key] = updated;

                _logger.LogInformation(
                    "[StopTake] 更新交易所订单ID: Type={Type}, Symbol={Symbol}, OrderId={OrderId}, ClientOrderId={ClientOrderId}",
                    type, instrument.Symbol.Value, orderId, clientOrderId);
            }
            else
            {
                _logger.LogWarning(
                    "[StopTake] 更新交易所订单ID失败（未找到止损单）: Type={Type}, Symbol={Symbol}",
                    type, instrument.Symbol.Value);
            }
        }
    }

    /// <summary>
    /// 更新止损单的 OCO 列表 ID（OCO 创建成功后绑定）
    /// </summary>
    public void UpdateOcoListId(Instrument instrument, long ocoOrderListId)
    {
        var takeKey = GetKey(instrument, StopTakeType.TakeProfit);
        var stopKey = GetKey(instrument, StopTakeType.StopLoss);

        lock (_lock)
        {
            // The same list id is written to whichever of the two entries exist. If neither
            // exists, nothing is stored but the bind is still logged, and no change event is
            // published.
            if (_stopTakeList.TryGetValue(takeKey, out var takeOrder))
            {
                _stopTakeList[takeKey] = takeOrder.WithOcoOrderListId(ocoOrderListId);
            }

            if (_stopTakeList.TryGetValue(stopKey, out var stopOrder))
            {
                _stopTakeList[stopKey] = stopOrder.WithOcoOrderListId(ocoOrderListId);
            }
        }

        _logger.LogInformation(
            "[StopTake] OCO 列表 ID 已绑定: Symbol={Symbol}, OcoListId={OcoListId}",
            instrument.Symbol.Value, ocoOrderListId);
    }

    /// <summary>
    /// 清除止损单的 OCO 列表 ID（OCO 被取消或不需要时）
    /// </summary>
    public void ClearOcoListId(Instrument instrument)
    {
        var takeKey = GetKey(instrument, StopTakeType.TakeProfit);
        var stopKey = GetKey(instrument, StopTakeType.StopLoss);

        lock (_lock)
        {
            // Passing null through WithOcoOrderListId removes the list id from each existing entry
            // without publishing an event.
            if (_stopTakeList.TryGetValue(takeKey, out var takeOrder))
            {
                _stopTakeList[takeKey] = takeOrder.WithOcoOrderListId(null);
            }

            if (_stopTakeList.TryGetValue(stopKey, out var stopOrder))
            {
                _stopTakeList[stopKey] = stopOrder.WithOcoOrderListId(null);
            }
        }

        _logger.LogDebug(
            "[StopTake] OCO 列表 ID 已清除: Symbol={Symbol}",
            instrument.Symbol.Value);
    }

    /// <summary>
    /// 标记下一次撤单为路由器自动取消（增加计数）
    /// </summary>
    /// <param name="exchangeOrderId">交易所订单ID</param>
    public void SuppressNextCancel(long exchangeOrderId)
    {
        lock (_lock)
        {
            // TryGetValue leaves count at 0 for an unknown id, so the first call stores 1.
            // Example: two calls for id 7 store 2, and the next two CancelByExchangeOrderId(7)
            // calls are absorbed.
            _suppressedCancelCounts.TryGetValue(exchangeOrderId, out var count);
            _suppressedCancelCounts[exchangeOrderId] = count + 1;
        }
        _logger.LogDebug(
            "[StopTake] 标记路由器自动取消: ExchangeOrderId={ExchangeOrderId}", exchangeOrderId);
    }

    /// <summary>
    /// 通过交易所订单ID撤销止盈止损单
    /// 消费待撤计数（路由器自动取消直接消费，不走跟踪器）
    /// </summary>
    /// <param name="exchangeOrderId">交易所订单ID</param>
    /// <returns>true 如果找到并撤销成功，false 如果已取消或未找到</returns>
    public bool CancelByExchangeOrderId(long exchangeOrderId)
    {
        // 1. 先检查是否为路由器自动取消的订单（优先于跟踪器判断）
        lock (_lock)
        {
            // A pending count is consumed before tracked entries are checked. An absorbed cancel
            // returns true without removing an entry or publishing anything. Example: a count of 2
            // becomes 1 and stays in the map, while a count of 1 is removed.
            if (_suppressedCancelCounts.TryGetValue(exchangeOrderId, out var count) && count > 0)
            {
                if (count == 1)
                    _suppressedCancelCounts.Remove(exchangeOrderId);
                else
                    _suppressedCancelCounts[exchangeOrderId] = count - 1;

                _logger.LogDebug(
                    "[StopTake] 消费路由器自动取消标记: ExchangeOrderId={ExchangeOrderId}, 剩余={Remaining}",
                    exchangeOrderId, count - 1);
                return true;
            }

            // 2. 消费完毕后才走跟踪器状态查询（用于事件分发）
            foreach (var kvp in _stopTakeList)
            {
                if (kvp.Value.ExchangeOrderId == exchangeOrderId)
                {
                    var order = kvp.Value;
                    // The removal inside the foreach is followed directly by return, so the
                    // enumeration is never advanced after the dictionary changes. The Cancelled
                    // event below is published while _lock is held.
                    _stopTakeList.Remove(kvp.Key);
                    _logger.LogInformation(
                        "[StopTake] 止盈止损单已撤销（通过交易所订单ID）: Type={Type}, Symbol={Symbol}, OrderId={OrderId}",
                        order.Type, order.Instrument.Symbol.Value, exchangeOrderId);

                    // 推送取消事件
                    _changesSubject.OnNext(new StopTakeChangedEvent(
                        order.Instrument, order.Type, StopTakeChangeReason.Cancelled));
                    return true;
                }
            }
        }

        // False means no suppression count was pending and no entry carries this exchange order
        // id.
        return false;
    }

    /// <summary>
    /// 检查交易所订单ID是否属于止盈止损单
    /// </summary>
    /// <param name="exchangeOrderId">交易所订单ID</param>
    /// <returns>true 如果属于止盈止损单，false 如果不属于</returns>
    public bool IsTrackedByExchangeOrderId(long exchangeOrderId)
    {
        lock (_lock)
        {
            foreach (var kvp in _stopTakeList)
            {
                // Any Exchange-mode entry still waiting for its id makes this return true for
                // every id asked about. Example: a stop-loss in Exchange mode with no id yet makes
                // an unrelated id 42 report as tracked.
                if (kvp.Value.ExchangeOrderId == exchangeOrderId)
                    return true;

                // 独立模式下，创建中的止盈止损单尚未获得交易所订单ID
                if (kvp.Value.Mode == StopTakeExecutionMode.Exchange && kvp.Value.ExchangeOrderId == null)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 清除订单的交易所订单 ID（用于取消失败时恢复状态）
    /// </summary>
    /// <param name="instrument">合约信息</param>
    /// <param name="type">止盈/止损类型</param>
    public void ClearExchangeOrderId(Instrument instrument, StopTakeType type)
    {
        var key = GetKey(instrument, type);
        lock (_lock)
        {
            if (_stopTakeList.TryGetValue(key, out var order))
            {
                // Only an entry that currently holds an id is rewritten, and no change event is
                // published.
                if (order.ExchangeOrderId.HasValue)
                {
                    _stopTakeList[key] = order.WithoutExchangeOrderId();
                    _logger.LogDebug(
                        "[StopTake] 已清除交易所订单ID（取消可能失败）: Type={Type}, Symbol={Symbol}, OrderId={OrderId}",
                        type, instrument.Symbol.Value, order.ExchangeOrderId);
                }
            }
        }
    }

    /// <summary>
    /// 更新止损单的触发价格（交易所确认改价成功后调用）
    /// </summary>
    /// <param name="exchangeOrderId">交易所订单ID</param>
    /// <param name="newTriggerPrice">新的触发价格</param>
    /// <returns>true 如果找到并更新成功，false 如果未找到</returns>
    public bool UpdateTriggerPrice(long exchangeOrderId, decimal newTriggerPrice)
    {
        lock (_lock)
        {
            foreach (var kvp in _stopTakeList)
            {
                if (kvp.Value.ExchangeOrderId == exchangeOrderId)
                {
                    var order = kvp.Value;
                    var oldPrice = order.TriggerPrice;

                    // An unchanged price still reports success but skips the rewrite, the log and
                    // the event.
                    if (oldPrice == newTriggerPrice)
                        return true; // 价格未变化，无需更新

                    var updated = order.WithTriggerPrice(newTriggerPrice);
                    // Overwriting the existing key inside the foreach is followed by return, so
                    // enumeration never resumes. The Set event carrying the updated entry is
                    // published under _lock.
                    _stopTakeList[kvp.Key] = updated;

                    _logger.LogInformation(
                        "[StopTake] 止损单触发价已更新: Type={Type}, Symbol={Symbol}, 旧价={OldPrice}, 新价={NewPrice}, OrderId={OrderId}",
                        order.Type, order.Instrument.Symbol.Value, oldPrice, newTriggerPrice, exchangeOrderId);

                    // 推送变更事件
                    _changesSubject.OnNext(new StopTakeChangedEvent(
                        order.Instrument, order.Type, StopTakeChangeReason.Set, updated));

                    return true;
                }
            }
        }

        return false;
    }

    public void UpdateQuantity(Instrument instrument, decimal newQuantity)
    {
        var takeKey = GetKey(instrument, StopTakeType.TakeProfit);
        var stopKey = GetKey(instrument, StopTakeType.StopLoss);

        lock (_lock)
        {
            // newQuantity is stored as given on both entries. A missing entry is skipped without a
            // log, and each entry that is updated publishes QuantityUpdated while _lock is held.
            if (_stopTakeList.TryGetValue(takeKey, out var takeOrder))
            {
                var oldQty = takeOrder.Quantity;
                var updated = takeOrder.WithQuantity(newQuantity);
                _stopTakeList[takeKey] = updated;

                _logger.LogInformation(
                    "[StopTake] 止盈数量已更新: {Symbol}, 旧数量={OldQty}, 新数量={NewQty}",
                    instrument.Symbol.Value, oldQty, newQuantity);

                _changesSubject.OnNext(new StopTakeChangedEvent(
                    instrument,
                    StopTakeType.TakeProfit,
                    StopTakeChangeReason.QuantityUpdated,
                    updated));
            }

            if (_stopTakeList.TryGetValue(stopKey, out var stopOrder))
            {
                var oldQty = stopOrder.Quantity;
                var updated = stopOrder.WithQuantity(newQuantity);
                _stopTakeList[stopKey] = updated;

                _logger.LogInformation(
                    "[StopTake] 止损数量已更新: {Symbol}, 旧数量={OldQty}, 新数量={NewQty}",
                    instrument.Symbol.Value, oldQty, newQuantity);

                _changesSubject.OnNext(new StopTakeChangedEvent(
                    instrument,
                    StopTakeType.StopLoss,
                    StopTakeChangeReason.QuantityUpdated,
                    updated));
            }
        }
    }

    /// <summary>
    /// 从交易所委托恢复止盈止损跟踪（启动期/快照期发现已有止盈止损单时调用）
    /// </summary>
    /// <param name="order">交易所委托单</param>
    public void RestoreFromExchangeOrder(ActiveOrder order)
    {
        if (order.Kind != ActiveOrderKind.TakeProfit && order.Kind != ActiveOrderKind.StopLoss)
            return;

        // Only TakeProfit and StopLoss kinds reach here, so anything other than TakeProfit maps to
        // StopLoss.
        var type = order.Kind == ActiveOrderKind.TakeProfit ? StopTakeType.TakeProfit : StopTakeType.StopLoss;

        // 构造临时 Instrument 用于生成 key（实际查询时会用真实 Instrument 覆盖）
        var instrument = new Instrument(
            order.ExchangeId,
            new Symbol(order.Symbol),
            order.MarketType,
            2, 2, "", "", false, 1m);

        // Only exchange id, symbol and market type enter the key. The stored entry keeps this
        // constructed Instrument, so later events and ClearByExchange read its fields.
        var key = GetKey(instrument, type);

        // The exchange order's Price becomes the trigger price and OriginalQuantity the quantity.
        // The entry is marked Exchange mode with its exchange ids already set, so CheckPrice never
        // evaluates it.
        var trackedOrder = new StopTakeOrder(
            instrument: instrument,
            type: type,
            triggerPrice: order.Price,
            quantity: order.OriginalQuantity,
            closingSide: order.Side,
            mode: StopTakeExecutionMode.Exchange,
            exchangeOrderId: order.OrderId,
            exchangeClientOrderId: order.ClientOrderId);

        lock (_lock)
        {
            // An entry already stored under the key is kept even if it holds a different exchange
            // order id, and the restored order is dropped without an event.
            if (_stopTakeList.ContainsKey(key))
            {
                _logger.LogDebug(
                    "[StopTake] 止盈止损单已跟踪，跳过恢复: Type={Type}, Symbol={Symbol}",
                    type, order.Symbol);
                return;
            }

            _stopTakeList[key] = trackedOrder;
        }

        _logger.LogInformation(
            "[StopTake] 已从交易所委托恢复跟踪: Type={Type}, Symbol={Symbol}, TriggerPrice={TriggerPrice}, OrderId={OrderId}, ClientOrderId={ClientOrderId}",
            type, order.Symbol, order.Price, order.OrderId, order.ClientOrderId);

        _changesSubject.OnNext(new StopTakeChangedEvent(
            instrument, type, StopTakeChangeReason.Set, trackedOrder));
    }

    /// <summary>
    /// 清除指定合约的所有止盈止损
    /// </summary>
    public void ClearAll(Instrument instrument)
    {
        _logger.LogInformation(
            "[StopTake] ClearAll 清除止盈止损: {Symbol}",
            instrument.Symbol.Value);

        var takeKey = GetKey(instrument, StopTakeType.TakeProfit);
        var stopKey = GetKey(instrument, StopTakeType.StopLoss);

        bool hadTake, hadStop;
        lock (_lock)
        {
            // Remove reports whether each key existed, so a Cancelled event goes out only for
            // entries that were actually removed, after the lock is released. Suppression counts
            // are left untouched.
            hadTake = _stopTakeList.Remove(takeKey);
            hadStop = _stopTakeList.Remove(stopKey);
        }

        // 推送清除事件（供调试器显示）
        if (hadTake)
        {
            _changesSubject.OnNext(new StopTakeChangedEvent(
                instrument, StopTakeType.TakeProfit, StopTakeChangeReason.Cancelled));
        }
        if (hadStop)
        {
            _changesSubject.OnNext(new StopTakeChangedEvent(
                instrument, StopTakeType.StopLoss, StopTakeChangeReason.Cancelled));
        }
    }

    /// <summary>
    /// 清除指定交易所的全部止盈止损
    /// </summary>
    public int ClearByExchange(string exchangeId)
    {
        // A null or empty id removes nothing and returns 0.
        if (string.IsNullOrEmpty(exchangeId))
            return 0;

        List<(string key, StopTakeOrder order)> removedList = new();
        lock (_lock)
        {
            // Matching uses the exchange id stored on each entry's Instrument, compared ignoring
            // case. Keys are collected first and removed in a second loop so the dictionary is not
            // changed while it is being enumerated.
            foreach (var kvp in _stopTakeList)
            {
                var instrument = kvp.Value.Instrument;
                if (string.Equals(instrument.ExchangeId, exchangeId, StringComparison.OrdinalIgnoreCase))
                {
                    removedList.Add((kvp.Key, kvp.Value));
                }
            }

            foreach (var (key, _) in removedList)
            {
                _stopTakeList.Remove(key);
            }
            // Suppression counts are keyed only by exchange order id, so every pending count is
            // dropped, whichever exchange it belonged to.
            _suppressedCancelCounts.Clear();
        }

        // Cancelled events are published after the lock is released, one per removed entry.
        foreach (var (_, order) in removedList)
        {
            _changesSubject.OnNext(new StopTakeChangedEvent(
                order.Instrument, order.Type, StopTakeChangeReason.Cancelled));
        }

        _logger.LogInformation(
            "[StopTake] 已按交易所清除止盈止损: Exchange={ExchangeId}, Count={Count}",
            exchangeId, removedList.Count);
        return removedList.Count;
    }

    /// <summary>
    /// 连接断开时清除指定交易所的止盈止损跟踪，避免旧订单状态影响重连恢复。
    /// </summary>
    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        // The work runs synchronously. The cancellation token is not consulted and a completed
        // task is returned.
        ClearByExchange(exchangeId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    public void Dispose()
    {
        // After this, the subject no longer delivers to subscribers, so calls that publish changes
        // should not follow disposal.
        _changesSubject.Dispose();
    }

    #region 私有方法

    /// <summary>
    /// 内部取消逻辑
    /// </summary>
    private StopTakeResult CancelInternal(Instrument instrument, StopTakeType type, StopTakeChangeReason reason)
    {
        var key = GetKey(instrument, type);

        StopTakeOrder? order;
        lock (_lock)
        {
            // Lookup and removal share one lock, so of two concurrent cancels for the same key
            // only one sees the entry and the other gets a failure result.
            _stopTakeList.TryGetValue(key, out order);
            _stopTakeList.Remove(key);
        }

        if (order == null)
        {
            _logger.LogWarning(
                "[StopTake] 取消失败（未找到设置）: {Type}, {Symbol}",
                type, instrument.Symbol.Value);
            return StopTakeResult.Fail($"{type} 设置未找到，合约: {instrument.Symbol.Value}");
        }

        _logger.LogInformation(
            "[StopTake] 取消成功: {Type}, {Symbol}, 原因={Reason}",
            type, instrument.Symbol.Value, reason);
        // The reason comes from the caller. Both public cancel methods pass Cancelled, and the
        // event carries no order.
        _changesSubject.OnNext(new StopTakeChangedEvent(instrument, type, reason));

        return StopTakeResult.OkCancelled();
    }

    /// <summary>
    /// 内部触发逻辑
    /// </summary>
    private StopTakeTriggeredEvent? TriggerStopTake(Instrument instrument, StopTakeType type, StopTakeOrder order, decimal currentPrice)
    {
        // While set, any CheckPrice call returns null at once, including one made by a subscriber
        // of the Triggered event below. The finally block resets it even if logging or a
        // subscriber throws.
        _isCheckingPrice = true;
        try
        {
            var key = GetKey(instrument, type);
            lock (_lock)
            {
                // 先删除，防止重入 CheckPrice 再次触发
                if (!_stopTakeList.ContainsKey(key))
                {
                    // 可能已被其他线程/重入调用触发并 removed
                    _logger.LogWarning(
                        "[StopTake] 触发跳过（已被其他路径移除）: {Type}, {Symbol}",
                        type, instrument.Symbol.Value);
                    return null;
                }
                // Removal under the lock claims the trigger. Of two callers that both saw the
                // entry in CheckPrice, only the one that still finds the key here goes on.
                _stopTakeList.Remove(key);
            }

            _logger.LogInformation(
                "[StopTake] 触发成功: {Type}, {Symbol}, 当前价={CurrentPrice}, 触发价={TriggerPrice}, 数量={Quantity}",
                type, instrument.Symbol.Value, currentPrice, order.TriggerPrice, order.Quantity);
            _changesSubject.OnNext(new StopTakeChangedEvent(instrument, type, StopTakeChangeReason.Triggered, order));

            // The caller receives the order snapshot read in CheckPrice together with the crossing
            // price and must act on it. Nothing is sent to an exchange from this class.
            return new StopTakeTriggeredEvent(instrument, type, order, currentPrice);
        }
        finally
        {
            _isCheckingPrice = false;
        }
    }

    /// <summary>
    /// 校验止盈设置
    /// </summary>
    private static string? ValidateTakeProfit(Instrument instrument, decimal triggerPrice, IPosition position, decimal? currentPrice)
    {
        // 无仓位
        if (!position.HasPosition)
            return "当前无仓位，无法设置止盈";

        // 触发价为0或负
        if (triggerPrice <= 0)
            return "止盈触发价格必须大于0";

        // Null means the setting is valid. The instrument and current price arguments play no part
        // in the result.
        return null;
    }

    /// <summary>
    /// 校验止损设置
    /// </summary>
    private static string? ValidateStopLoss(Instrument instrument, decimal triggerPrice, IPosition position, decimal? currentPrice)
    {
        // 无仓位
        if (!position.HasPosition)
            return "当前无仓位，无法设置止损";

        // 触发价为0或负
        if (triggerPrice <= 0)
            return "止损触发价格必须大于0";

        // Same two checks as ValidateTakeProfit, with stop-loss wording in the messages.
        return null;
    }

    /// <summary>
    /// 检查止盈是否触发
    /// </summary>
    private static bool IsTakeProfitTriggered(StopTakeOrder order, decimal currentPrice)
    {
        // 平仓方向=Sell（多头止盈）：当前价 >= 触发价
        // 平仓方向=Buy（空头止盈）：当前价 <= 触发价
        if (order.ClosingSide == OrderSide.Sell)
            return currentPrice >= order.TriggerPrice;
        else
            return currentPrice <= order.TriggerPrice;
    }

    /// <summary>
    /// 检查止损是否触发
    /// </summary>
    private static bool IsStopLossTriggered(StopTakeOrder order, decimal currentPrice)
    {
        // 多头止损（平仓方向=Sell）：当前价 <= 触发价
        // 空头止损（平仓方向=Buy）：当前价 >= 触发价
        if (order.ClosingSide == OrderSide.Sell)
            return currentPrice <= order.TriggerPrice;
        else
            return currentPrice >= order.TriggerPrice;
    }

    /// <summary>
    /// 生成字典 Key
    /// </summary>
    private static string GetKey(Instrument instrument, StopTakeType type)
    {
        // Example: exchange id "X", symbol "ABC" and TakeProfit give "X:{market}:ABC:TakeProfit",
        // with the market type rendered by its string form. Parts are joined case-sensitively,
        // unlike the exchange match in ClearByExchange.
        return $"{instrument.ExchangeId}:{instrument.MarketType}:{instrument.Symbol.Value}:{type}";
    }

    #endregion
}
