using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Abstractions.Account;

namespace TradeSystem.Services.Trading;

/// <summary>
/// 活跃订单本地缓存存储。
/// <para>
/// 从UserDataStream接收订单推送后存储活跃订单状态。
/// 使用OrderId为键存储，同时维护ClientOrderId和Symbol的索引。
/// 线程安全，支持高并发访问。
/// </para>
/// </summary>
public sealed class ActiveOrderStore : IActiveOrderStore, IActiveConnectionAwareReset
{
    /// <summary>
    /// Δ 1086: WS 竞态保护 TTL。Remove 后被标记的 orderId 在此窗口内拒绝重新
    /// AddOrUpdate，防止 user stream 推送 New 状态覆盖本地已 Canceled 订单。
    /// 30 秒足够 sync/async window 的常规竞态窗口，过期后自动放行避免长期占用。
    /// </summary>
    private static readonly TimeSpan _recentlyRemovedTtl = TimeSpan.FromSeconds(30);

    private readonly ILogger<ActiveOrderStore> _logger;
    public event Action<ActiveOrderStoreChangedEventArgs>? Changed;
    /// <summary>
    /// 按OrderId索引的订单缓存。键格式：MarketType_Symbol_OrderId，值为ActiveOrder。
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveOrder> _ordersByOrderId = new();

    /// <summary>
    /// 按Symbol索引的OrderId集合（用于快速按Symbol查询）。
    /// 键格式：MarketType_Symbol，值为OrderId集合。
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<long, string>> _orderIdsBySymbol = new();

    /// <summary>
    /// 按ClientOrderId索引的OrderId映射（用于通过客户端订单号查询）。
    /// 键格式：MarketType_Symbol，值为客户端订单号到订单键的映射。
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> _orderKeysByClientOrderId = new();

    /// <summary>
    /// Δ 1086: 按 orderKey（MarketType_Symbol_OrderId）维护最近 Remove 的时间戳。
    /// AddOrUpdate 时若 key 在 TTL 窗口内仍存在 → 跳过（防止竞态覆盖）。
    /// 每次 Remove 顺便惰性清理过期条目，避免长期累积。
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _recentlyRemovedOrderKeys = new();

    public ActiveOrderStore(ILogger<ActiveOrderStore> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Upserts the order and refreshes both indexes, then logs and raises Changed as Added or
    /// Updated. The order is rejected only while its key sits in the recently-removed set.
    /// </summary>
    public void AddOrUpdate(ActiveOrder order)
    {
        var orderKey = BuildOrderKey(order.OrderId, order.Symbol, order.MarketType);

        // Δ 1086: 最近 30s 内被本地取消/Remove 的 orderKey 拒绝重新添加。
        // 防止 user stream 推送 New 状态时覆盖本地已 Canceled 的订单状态。
        if (_recentlyRemovedOrderKeys.TryGetValue(orderKey, out var removedAt))
        {
            // A key removed 10 seconds ago is skipped, and one removed 31 seconds ago falls
            // through and is pruned. The 30-second TTL is measured against UTC wall-clock time.
            if (DateTimeOffset.UtcNow - removedAt < _recentlyRemovedTtl)
            {
                _logger.LogInformation("[Δ1086-Skip] 跳过已撤销订单重复写入 Exchange={Exchange} MarketType={MarketType} OrderId={OrderId} Symbol={Symbol}",
                    order.ExchangeId,
                    order.MarketType,
                    order.OrderId,
                    order.Symbol);
                return;
            }

            // TTL 过期: 惰性删除，放行后续正常处理
            _recentlyRemovedOrderKeys.TryRemove(orderKey, out _);
        }

        // 存储或更新订单
        bool isNew = false;
        // The factory delegates can run more than once under contention, so isNew only reflects
        // the last delegate that ran. Reassigning order matters because the index and event code
        // below must see the merged value, not the argument.
        order = _ordersByOrderId.AddOrUpdate(
            orderKey,
            _ =>
            {
                isNew = true;
                return order;
            },
            (_, existing) =>
            {
                isNew = false;
                // FTRD-6(2026-05-24) 修复: SyncActiveOrdersService 同步路径构造的 order**不会**继承
                // SourceWindowId（构造时未传）。当本地缓存已有该订单归属到某窗口时，
                // 如果入参 SourceWindowId=null 直接覆盖会把 SyncActiveOrder 创建的归属信息
                // 永久归零 → 转入第二/第三窗口时看不到第一窗口的限价单。
                //
                // 规则：若入参 SourceWindowId=null 且 existing 已有 SourceWindowId，
                // 用 existing 的归属信息，保留 IntendedQuoteAmount/Price 等已知字段。
                if (order.SourceWindowId == null && existing.SourceWindowId != null)
                {
                    // Remaining quantity comes from the update and original quantity from the
                    // cached copy on this path. A price of zero in the update is treated as
                    // unknown and keeps the cached price.
                    return new ActiveOrder(
                        orderId: order.OrderId,
                        clientOrderId: order.ClientOrderId,
                        symbol: order.Symbol,
                        exchangeId: order.ExchangeId,
                        marketType: order.MarketType,
                        price: order.Price != 0 ? order.Price : existing.Price,
                        remainingQuantity: order.RemainingQuantity,
                        originalQuantity: existing.OriginalQuantity,
                        side: order.Side,
                        status: order.Status,
                        sourceWindowId: existing.SourceWindowId,
                        createdAt: order.CreatedAt,
                        intendedQuoteAmount: existing.IntendedQuoteAmount ?? order.IntendedQuoteAmount,
                        kind: existing.Kind != ActiveOrderKind.Regular ? existing.Kind : order.Kind);
                }
                // When the update already has a window id, or the cache has none, the incoming
                // order replaces the cached one wholesale.
                return order;  // 其余情况以入参为准
            });

        // 更新Symbol索引
        var symbolKey = BuildSymbolKey(order.Symbol, order.MarketType);
        var ordersForSymbol = _orderIdsBySymbol.GetOrAdd(symbolKey, _ => new ConcurrentDictionary<long, string>());
        // Updating the indexes is not atomic with the main dictionary. A concurrent Remove can
        // leave an index entry that points at a missing key, and lookups tolerate this by checking
        // the main dictionary again.
        ordersForSymbol[order.OrderId] = orderKey;

        // 更新ClientOrderId索引
        var clientIdMap = _orderKeysByClientOrderId.GetOrAdd(symbolKey, _ => new ConcurrentDictionary<string, string>());
        // If a client id is reused for a different order under the same symbol and market, the
        // newer order key overwrites the older mapping.
        clientIdMap[order.ClientOrderId] = orderKey;

        var changeType = isNew ? ActiveOrderChangeType.Added : ActiveOrderChangeType.Updated;
        _logger.LogInformation("[OrderLifecycle][ActiveOrderStore] Exchange={Exchange} MarketType={MarketType} {ChangeType} OrderId={OrderId} Symbol={Symbol} Side={Side} Price={Price} RemainingQty={Remaining} OriginalQty={Original} Status={Status} Kind={Kind} ClientOrderId={ClientOrderId} SourceWindow={Source}",
            order.ExchangeId, order.MarketType, changeType, order.OrderId, order.Symbol, order.Side, order.Price, order.RemainingQuantity,
            order.OriginalQuantity, order.Status, order.Kind, order.ClientOrderId, order.SourceWindowId ?? "(null)");
        // The handler runs on the caller's thread after the store is already updated. An exception
        // thrown by the handler propagates to whoever called AddOrUpdate.
        Changed?.Invoke(new ActiveOrderStoreChangedEventArgs(changeType, order));
    }

    /// <summary>
    /// 按 (OrderId, Symbol) 删除（兼容入口）。
    /// <para>同时尝试 Spot/Futures 两个市场类型，向后兼容调用方未指定 marketType
    /// 的旧路径。多币种持仓场景推荐调用 <see cref="Remove(long, string, MarketType)"/>
    /// 精确指定市场类型，避免无谓的两次 ConcurrentDictionary 查找。
    /// </para>
    /// </summary>
    public bool Remove(long orderId, string symbol)
    {
        // Both markets are always tried, with no short-circuit, so matching orders in both Spot
        // and Futures are removed together.
        var spotRemoved = RemoveSpecific(orderId, symbol, MarketType.Spot);
        var futuresRemoved = RemoveSpecific(orderId, symbol, MarketType.Futures);
        return spotRemoved || futuresRemoved;
    }

    /// <summary>按 (OrderId, Symbol, MarketType) 删除指定订单（推荐路径）。</summary>
    public bool Remove(long orderId, string symbol, MarketType marketType)
    {
        return RemoveSpecific(orderId, symbol, marketType);
    }

    private bool RemoveSpecific(long orderId, string symbol, MarketType marketType)
    {
        var orderKey = BuildOrderKey(orderId, symbol, marketType);

        // Returns false, and stamps no TTL, when the key was absent. A missing order therefore
        // never blocks a later add.
        if (!_ordersByOrderId.TryRemove(orderKey, out var removedOrder))
            return false;

        // Δ 1086: 记录刚删除的 orderKey，TTL 窗口内 AddOrUpdate 会跳过
        _recentlyRemovedOrderKeys[orderKey] = DateTimeOffset.UtcNow;

        // Δ 1086: 顺便惰性清理过期 entry（每次操作 O(N)，N 通常很小）
        PruneExpiredRecentlyRemoved();

        // 从Symbol索引中移除
        var symbolKey = BuildSymbolKey(symbol, marketType);
        if (_orderIdsBySymbol.TryGetValue(symbolKey, out var ordersForSymbol))
        {
            ordersForSymbol.TryRemove(orderId, out _);
        }

        // 从ClientOrderId索引中移除
        if (_orderKeysByClientOrderId.TryGetValue(symbolKey, out var clientIdMap))
        {
            // The client-id entry is removed only while it still maps to this order, so a
            // remapping to a newer order is kept.
            clientIdMap.TryRemove(new KeyValuePair<string, string>(removedOrder!.ClientOrderId, orderKey));
        }

        // Δ 1086 诊断：记录被 Remove 的订单详情，便于排查"为什么该订单被移除"
        _logger.LogInformation("[ActiveOrderStore.Remove] Exchange={Exchange} MarketType={MarketType} OrderId={OrderId} Symbol={Symbol} Side={Side} Price={Price} Kind={Kind}",
            removedOrder!.ExchangeId, marketType, orderId, symbol, removedOrder.Side, removedOrder.Price, removedOrder.Kind);
        Changed?.Invoke(new ActiveOrderStoreChangedEventArgs(ActiveOrderChangeType.Removed, removedOrder));
        return true;
    }

    /// <summary>
    /// 按ClientOrderId删除。
    /// </summary>
    public bool RemoveByClientOrderId(string clientOrderId, string symbol)
    {
        var spotRemoved = RemoveSpecificByClientOrderId(clientOrderId, symbol, MarketType.Spot);
        var futuresRemoved = RemoveSpecificByClientOrderId(clientOrderId, symbol, MarketType.Futures);
        return spotRemoved || futuresRemoved;
    }

    private bool RemoveSpecificByClientOrderId(string clientOrderId, string symbol, MarketType marketType)
    {
        var symbolKey = BuildSymbolKey(symbol, marketType);

        if (!_orderKeysByClientOrderId.TryGetValue(symbolKey, out var clientIdMap))
            return false;

        // An index entry can exist while its order is already gone from the main dictionary, and
        // that case returns false.
        if (!clientIdMap.TryGetValue(clientOrderId, out var orderKey))
            return false;

        // 从ClientOrderId索引中获取OrderId
        if (_ordersByOrderId.TryGetValue(orderKey, out var order))
        {
            // MEXC-8：防竞态 — 若订单尚未被服务器确认（OrderId == 0），
            // 说明在竞态窗口内 ExecutionReport(New) 已删了乐观条目，
            // 此处执行 REMOVE 会清掉双端都未确认的订单，反而更糟。
            // 仅跳过 OrderId == 0；负数是本地 pending 占位编号，照常清理。
            if (order.OrderId == 0L)
            {
                _logger.LogInformation("[MEXC-8-防竞态] RemoveByClientOrderId 跳过删除非确认订单 Exchange={Exchange} MarketType={Mk} ClientOrderId={CId} Symbol={Sym} OrderId={Oid}（OrderId 为 0，订单可能已被 ExecutionReport(New) 处理）", order.ExchangeId, marketType, clientOrderId, symbol, order.OrderId);
                return false;
            }
            // This goes through Remove, so the order gets the same TTL block as any other removal.
            return Remove(order.OrderId, symbol, marketType);
        }

        return false;
    }

    /// <summary>
    /// 按OrderId更新价格。
    /// </summary>
    public bool UpdatePrice(long orderId, string symbol, decimal newPrice)
    {
        var spotUpdated = UpdateSpecificPrice(orderId, symbol, MarketType.Spot, newPrice);
        var futuresUpdated = UpdateSpecificPrice(orderId, symbol, MarketType.Futures, newPrice);
        return spotUpdated || futuresUpdated;
    }

    private bool UpdateSpecificPrice(long orderId, string symbol, MarketType marketType, decimal newPrice)
    {
        var orderKey = BuildOrderKey(orderId, symbol, marketType);

        if (!_ordersByOrderId.TryGetValue(orderKey, out var existing))
            return false;

        var updated = existing.WithUpdatedPrice(newPrice);

        // Between the TryGetValue and this write, a concurrent AddOrUpdate or Remove can be
        // overwritten, which would re-insert a removed order. This path bypasses the TTL check.
        _ordersByOrderId[orderKey] = updated;
        _logger.LogInformation("[OrderLifecycle][ActiveOrderStore] PriceUpdated Exchange={Exchange} MarketType={MarketType} OrderId={OrderId} Symbol={Symbol} OldPrice={OldPrice} NewPrice={NewPrice}",
            existing.ExchangeId, marketType, orderId, symbol, existing.Price, newPrice);
        Changed?.Invoke(new ActiveOrderStoreChangedEventArgs(ActiveOrderChangeType.Updated, updated));
        return true;
    }

    /// <summary>
    /// 按OrderId查询。
    /// </summary>
    public ActiveOrder? Get(long orderId, string symbol)
    {
        // 先尝试Spot
        var spotOrder = GetSpecific(orderId, symbol, MarketType.Spot);
        // Spot wins when the same id and symbol exist in both markets.
        if (spotOrder != null)
            return spotOrder;

        // 再尝试Futures
        return GetSpecific(orderId, symbol, MarketType.Futures);
    }

    private ActiveOrder? GetSpecific(long orderId, string symbol, MarketType marketType)
    {
        var orderKey = BuildOrderKey(orderId, symbol, marketType);
        return _ordersByOrderId.TryGetValue(orderKey, out var order) ? order : null;
    }

    /// <summary>
    /// 按ClientOrderId查询。
    /// </summary>
    public ActiveOrder? GetByClientOrderId(string clientOrderId, string symbol)
    {
        // 先尝试Spot
        var spotOrder = GetSpecificByClientOrderId(clientOrderId, symbol, MarketType.Spot);
        if (spotOrder != null)
            return spotOrder;

        // 再尝试Futures
        return GetSpecificByClientOrderId(clientOrderId, symbol, MarketType.Futures);
    }

    private ActiveOrder? GetSpecificByClientOrderId(string clientOrderId, string symbol, MarketType marketType)
    {
        var symbolKey = BuildSymbolKey(symbol, marketType);

        if (!_orderKeysByClientOrderId.TryGetValue(symbolKey, out var clientIdMap))
            return null;

        if (!clientIdMap.TryGetValue(clientOrderId, out var orderKey))
            return null;

        return _ordersByOrderId.TryGetValue(orderKey, out var order) ? order : null;
    }

    /// <summary>
    /// 按Symbol查询所有活跃订单（跨所有市场类型）。
    /// </summary>
    public IReadOnlyList<ActiveOrder> GetBySymbol(string symbol)
    {
        var results = new List<ActiveOrder>();

        // 查询所有市场类型
        GetOrdersBySymbolAndMarket(results, symbol, MarketType.Spot);
        GetOrdersBySymbolAndMarket(results, symbol, MarketType.Futures);

        return results;
    }

    /// <summary>
    /// 按Symbol和市场类型查询所有活跃订单。
    /// </summary>
    public IReadOnlyList<ActiveOrder> GetBySymbolAndMarket(string symbol, MarketType marketType)
    {
        var results = new List<ActiveOrder>();
        GetOrdersBySymbolAndMarket(results, symbol, marketType);
        return results;
    }

    private void GetOrdersBySymbolAndMarket(List<ActiveOrder> results, string symbol, MarketType marketType)
    {
        var symbolKey = BuildSymbolKey(symbol, marketType);

        if (!_orderIdsBySymbol.TryGetValue(symbolKey, out var ordersForSymbol))
            return;

        // Orders that are present but not IsActive are left in the cache and excluded from
        // results.
        foreach (var orderKey in ordersForSymbol.Values)
        {
            if (_ordersByOrderId.TryGetValue(orderKey, out var order) && order.IsActive)
            {
                results.Add(order);
            }
        }
    }

    /// <summary>
    /// 按Symbol和SourceWindowId查询活跃订单（SV2-DATA-6）。
    /// <para>当前实现忽略 windowId 过滤 — Δv1.3 简化版。每个 (mt, symbol) 桶
    /// 内通常只有 1-2 笔订单，per-call 的开销可负担。</para>
    /// </summary>
    public IReadOnlyList<ActiveOrder> GetBySymbolAndWindow(string symbol, string windowId)
    {
        // windowId is ignored, so this returns every active order for the symbol in both markets.
        return GetBySymbol(symbol);
    }

    /// <summary>
    /// Δ108 + Δ110: 按 Symbol + MarketType + WindowId + ExchangeId 查询活跃订单。
    /// <para>大窗模式从缓存快照订单薄时使用，确保订单位置与实时数据同源。
    /// 调用方必须同时提供 exchangeId，避免跨交易所订单误归当前窗口。</para>
    /// </summary>
    public IReadOnlyList<ActiveOrder> GetBySymbolMarketAndWindow(string symbol, MarketType marketType, string windowId, string exchangeId)
    {
        var allOrders = GetBySymbolAndMarket(symbol, marketType);
        // A null or empty exchangeId disables the exchange filter and returns every order for the
        // symbol and market. windowId is not used.
        if (string.IsNullOrEmpty(exchangeId))
            return allOrders;

        var result = new List<ActiveOrder>(allOrders.Count);
        for (int i = 0; i < allOrders.Count; i++)
        {
            if (allOrders[i].ExchangeId == exchangeId)
                result.Add(allOrders[i]);
        }
        return result;
    }

    /// <summary>
    /// 获取所有活跃订单。
    /// </summary>
    public IReadOnlyList<ActiveOrder> GetAll()
    {
        var results = new List<ActiveOrder>(_ordersByOrderId.Count);
        foreach (var order in _ordersByOrderId.Values)
        {
            if (order.IsActive)
            {
                results.Add(order);
            }
        }
        return results;
    }

    /// <summary>
    /// 清空所有缓存。
    /// </summary>
    public void Clear()
    {
        // The recently-removed set is not cleared, so keys removed within the last 30 seconds stay
        // blocked after Clear. No Changed event is raised.
        _ordersByOrderId.Clear();
        _orderIdsBySymbol.Clear();
        _orderKeysByClientOrderId.Clear();
        _logger.LogInformation("[OrderLifecycle][ActiveOrderStore] AllCacheCleared");
    }

    public int RemoveByExchange(string exchangeId)
    {
        if (string.IsNullOrEmpty(exchangeId))
            return 0;

        // Candidates are collected before any removal, so removing entries does not mutate the
        // dictionary while it is being enumerated.
        var candidates = new List<(long OrderId, string Symbol, MarketType MarketType)>();
        foreach (var pair in _ordersByOrderId)
        {
            // The exchange id match here is case-insensitive, whereas GetBySymbolMarketAndWindow
            // compares exchange ids exactly.
            if (string.Equals(pair.Value.ExchangeId, exchangeId, StringComparison.OrdinalIgnoreCase))
                candidates.Add((pair.Value.OrderId, pair.Value.Symbol, pair.Value.MarketType));
        }

        var removed = 0;
        foreach (var (orderId, symbol, marketType) in candidates)
        {
            // Each removal raises Removed and its TTL stamp is then dropped, so a resync can
            // re-add orders from a reset exchange at once.
            if (RemoveSpecific(orderId, symbol, marketType))
            {
                _recentlyRemovedOrderKeys.TryRemove(BuildOrderKey(orderId, symbol, marketType), out _);
                removed++;
            }
        }

        _logger.LogInformation("[OrderLifecycle][ActiveOrderStore] RemovedByExchange Exchange={Exchange} Count={Count}", exchangeId, removed);
        return removed;
    }

    public Task ResetForExchangeAsync(string exchangeId, CancellationToken cancellationToken)
    {
        RemoveByExchange(exchangeId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 生成OrderId索引键。
    /// </summary>
    private static string BuildOrderKey(long orderId, string symbol, MarketType marketType)
        => $"{marketType}_{symbol}_{orderId}";

    /// <summary>
    /// 生成Symbol索引键。
    /// </summary>
    private static string BuildSymbolKey(string symbol, MarketType marketType)
        => $"{marketType}_{symbol}";

    /// <summary>
    /// Δ 1086: 清理 TTL 已过期的 recently-removed 条目。
    /// 每次 Remove 顺便调一次，避免在长跑周期累积。条目数量通常很小（≤ N 个近期 Remove 的单）。
    /// </summary>
    private void PruneExpiredRecentlyRemoved()
    {
        // Entries exactly at the cutoff survive until the next pass. The scan costs time
        // proportional to the number of recent removals.
        var cutoff = DateTimeOffset.UtcNow - _recentlyRemovedTtl;
        foreach (var entry in _recentlyRemovedOrderKeys)
        {
            if (entry.Value < cutoff)
                _recentlyRemovedOrderKeys.TryRemove(entry.Key, out _);
        }
    }
}
