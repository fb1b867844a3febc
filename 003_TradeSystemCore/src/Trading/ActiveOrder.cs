/*
 * Holds an immutable snapshot of one exchange order: its identity, price, quantities, side, status
 * and bookkeeping tags. The constructor rejects null identity strings and stamps a creation time,
 * and the two WithUpdated methods return modified copies that carry every other field across
 * unchanged. Equality and hashing use only the identity fields, so a snapshot and any copy derived
 * from it compare equal even after price or status changes.
 */
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;

namespace TradeSystem.Core.Trading;

/// <summary>
/// 活跃订单快照：订单在交易所的当前状态副本
/// </summary>
public readonly struct ActiveOrder : IEquatable<ActiveOrder>
{
    /// <summary>交易所订单 ID。</summary>
    public long OrderId { get; }

    /// <summary>客户端订单 ID。</summary>
    public string ClientOrderId { get; }

    /// <summary>交易对符号。</summary>
    public string Symbol { get; }

    /// <summary>交易所标识。</summary>
    public string ExchangeId { get; }

    /// <summary>市场类型。</summary>
    public MarketType MarketType { get; }

    /// <summary>当前订单价格。</summary>
    public decimal Price { get; }

    /// <summary>当前剩余数量。</summary>
    public decimal RemainingQuantity { get; }

    /// <summary>原始订单数量。</summary>
    public decimal OriginalQuantity { get; }

    /// <summary>买卖方向。</summary>
    public OrderSide Side { get; }

    /// <summary>当前订单状态。</summary>
    public OrderStatus Status { get; }

    /// <summary>产生该订单的业务窗口标识。</summary>
    public string? SourceWindowId { get; }

    /// <summary>本地订单登记时间。</summary>
    public DateTimeOffset CreatedAt { get; }

    /// <summary>下单意图金额（仅现货收集链路使用，计划消费时使用此金额而非 Price × Qty）</summary>
    public decimal? IntendedQuoteAmount { get; }

    /// <summary>订单类别（Regular / CollectSpot）。由发布方在登记时打标，订单压力量化器等横切监测据此精确区分普通挂单与撤换差价中的收集单。</summary>
    public ActiveOrderKind Kind { get; }

    /// <param name="orderId">交易所订单 ID。</param>
    /// <param name="clientOrderId">客户端订单 ID。</param>
    /// <param name="symbol">交易对符号。</param>
    /// <param name="exchangeId">交易所标识。</param>
    /// <param name="marketType">市场类型。</param>
    /// <param name="price">当前订单价格。</param>
    /// <param name="remainingQuantity">当前剩余数量。</param>
    /// <param name="originalQuantity">原始订单数量。</param>
    /// <param name="side">买卖方向。</param>
    /// <param name="status">当前订单状态。</param>
    /// <param name="sourceWindowId">产生该订单的业务窗口标识。</param>
    /// <param name="createdAt">本地订单登记时间；未指定时取当前 UTC 时间。</param>
    /// <param name="intendedQuoteAmount">下单意图金额。</param>
    /// <param name="kind">订单类别。</param>
    public ActiveOrder(
        long orderId,
        string clientOrderId,
        string symbol,
        string exchangeId,
        MarketType marketType,
        decimal price,
        decimal remainingQuantity,
        decimal originalQuantity,
        OrderSide side,
        OrderStatus status,
        string? sourceWindowId = null,
        DateTimeOffset? createdAt = null,
        decimal? intendedQuoteAmount = null,
        ActiveOrderKind kind = ActiveOrderKind.Regular)
    {
        OrderId = orderId;
        // The client order ID, symbol and exchange ID must be non-null or construction throws. The
        // source window ID and intended quote amount may stay null.
        ClientOrderId = clientOrderId ?? throw new ArgumentNullException(nameof(clientOrderId));
        Symbol = symbol ?? throw new ArgumentNullException(nameof(symbol));
        ExchangeId = exchangeId ?? throw new ArgumentNullException(nameof(exchangeId));
        MarketType = marketType;
        Price = price;
        RemainingQuantity = remainingQuantity;
        OriginalQuantity = originalQuantity;
        Side = side;
        Status = status;
        SourceWindowId = sourceWindowId;
        // The default time is taken at construction. Both WithUpdated methods pass CreatedAt back
        // in, so the first registration time survives every later update.
        CreatedAt = createdAt ?? DateTimeOffset.UtcNow;
        IntendedQuoteAmount = intendedQuoteAmount;
        Kind = kind;
    }

    /// <summary>
    /// 用成交回报文本同步当前剩余数量与状态
    /// </summary>
    public ActiveOrder WithUpdatedStatus(OrderStatus newStatus, decimal filledQuantity)
    {
        // Remaining quantity is recomputed from the original quantity rather than from the current
        // remainder, so filledQuantity is treated as the cumulative fill. For example, original 10
        // and filled 4 give 6; a filled value of 12 is clamped to 0 instead of going negative.
        return new ActiveOrder(OrderId, ClientOrderId, Symbol, ExchangeId, MarketType, Price,
            Math.Max(0, OriginalQuantity - filledQuantity), OriginalQuantity, Side, newStatus,
            SourceWindowId, CreatedAt, IntendedQuoteAmount, Kind);
    }

    /// <summary>
    /// 用改价文本同步当前价格
    /// </summary>
    public ActiveOrder WithUpdatedPrice(decimal newPrice)
    {
        // Only the price changes; quantities and status are copied from this snapshot.
        return new ActiveOrder(OrderId, ClientOrderId, Symbol, ExchangeId, MarketType, newPrice,
            RemainingQuantity, OriginalQuantity, Side, Status,
            SourceWindowId, CreatedAt, IntendedQuoteAmount, Kind);
    }

    /// <summary>
    /// 是否仍处于活跃状态（业务状态判断：订单在交易所是否仍在活动中）
    /// </summary>
    public bool IsActive => Status == OrderStatus.Pending ||
                            Status == OrderStatus.New ||
                            Status == OrderStatus.PartiallyFilled ||
                            Status == OrderStatus.PendingCancel;

    /// <summary>
    /// 是否处于等待上线的规划状态
    /// </summary>
    public bool IsPending => Status == OrderStatus.Pending;

    /// <summary>
    /// 是否为买入方向
    /// </summary>
    public bool IsBuy => Side == OrderSide.Buy;

    /// <summary>
    /// 订单身份相等：按订单 ID、客户端订单 ID、交易对、交易所与市场类型比较
    /// </summary>
    public bool Equals(ActiveOrder other)
    {
        // Price, quantities, status, side and kind are ignored, so a snapshot and a status- or
        // price-updated copy of the same order are equal.
        return OrderId == other.OrderId &&
               ClientOrderId == other.ClientOrderId &&
               Symbol == other.Symbol &&
               ExchangeId == other.ExchangeId &&
               MarketType == other.MarketType;
    }

    /// <summary>
    /// Boxed comparisons route to the typed Equals, so only another ActiveOrder can be equal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is ActiveOrder other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Hashes exactly the five fields that Equals compares, keeping equal values in the same
        // hash bucket.
        return HashCode.Combine(OrderId, ClientOrderId, Symbol, ExchangeId, MarketType);
    }

    public override string ToString()
    {
        // Produces text such as "[ex] Buy 6/10 SYM @ 1.5 (PartiallyFilled)", showing remaining
        // over original quantity.
        return $"[{ExchangeId}] {Side} {RemainingQuantity}/{OriginalQuantity} {Symbol} @ {Price} ({Status})";
    }

    /// <summary>
    /// Both operators defer to the identity-based Equals.
    /// </summary>
    public static bool operator ==(ActiveOrder left, ActiveOrder right) => left.Equals(right);

    public static bool operator !=(ActiveOrder left, ActiveOrder right) => !left.Equals(right);
}
