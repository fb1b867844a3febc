/*
 * Three immutable event types carry Hyperliquid user-stream data through the core user-data
 * interfaces: an account and position update, a single fill, and an execution report shaped like a
 * Binance one. Values arrive once through primary constructors. Members with no Hyperliquid
 * counterpart return fixed constants or null rather than stored data. Consumers can read every
 * interface member, but they should not read meaning into those constants.
 */
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>
/// Обновление состояния счёта со стрима <c>clearinghouseState</c>.
/// </summary>
public sealed class HyperliquidAccountUpdate(
    string eventType,
    long eventTime,
    IReadOnlyList<IBalance> balances,
    IReadOnlyList<IPosition> positions) : IAccountPositionUpdate
{
    public string EventType { get; } = eventType;
    public long EventTime { get; } = eventTime;
    /// <summary>
    /// Same value as EventTime; no separate account timestamp is kept.
    /// </summary>
    public long LastAccountUpdateTime => EventTime;
    public IReadOnlyList<IBalance> Balances { get; } = balances;
    public IReadOnlyList<IPosition> Positions { get; } = positions;
    /// <summary>
    /// No reason is carried, so this is always null.
    /// </summary>
    public string? UpdateReason => null;
}

/// <summary>
/// Исполнение ордера со стрима <c>userFills</c>.
/// </summary>
public sealed class HyperliquidUserTrade(
    string symbol,
    long tradeId,
    long orderId,
    OrderSide side,
    decimal price,
    decimal quantity,
    decimal realizedPnl,
    decimal commission,
    string commissionAsset,
    long time,
    bool isMaker,
    string? cloid) : IUserTrade
{
    public string Symbol { get; } = symbol;
    public long TradeId { get; } = tradeId;
    public long OrderId { get; } = orderId;
    public OrderSide Side { get; } = side;
    public decimal Price { get; } = price;
    public decimal Quantity { get; } = quantity;
    public decimal RealizedPnl { get; } = realizedPnl;
    public decimal Commission { get; } = commission;
    public string CommissionAsset { get; } = commissionAsset;
    public long Time { get; } = time;
    public bool IsMaker { get; } = isMaker;
    /// <summary>
    /// Always null, unlike HyperliquidPerpPosition, which reports "BOTH".
    /// </summary>
    public string? PositionSide => null;
    public string? Cloid { get; } = cloid;
}

/// <summary>
/// Отчёт об исполнении Hyperliquid в форме, знакомой потребителям Binance.
/// Поля, которые Hyperliquid не выдаёт, заполнены нейтральными значениями.
/// </summary>
public sealed class HyperliquidExecutionReport(
    string eventType,
    long eventTime,
    string symbol,
    string clientOrderId,
    OrderSide side,
    OrderType orderType,
    TimeInForce timeInForce,
    decimal originalQuantity,
    decimal price,
    decimal stopPrice,
    ExecutionType executionType,
    OrderStatus orderStatus,
    long orderId,
    decimal lastExecutedQuantity,
    decimal cumulativeFilledQuantity,
    decimal lastExecutedPrice,
    decimal commissionAmount,
    string commissionAsset,
    long transactionTime,
    long tradeId,
    bool isMaker,
    bool isStandaloneFill,
    bool isPostTrigger,
    decimal? realizedPnl,
    bool isReduceOnly,
    string? rawStatus) : IExecutionReport
{
    public string EventType { get; } = eventType;
    /// <summary>
    /// A fixed string, identical for every report of this type.
    /// </summary>
    public string ExchangeId => "Hyperliquid";
    public long EventTime { get; } = eventTime;
    public string Symbol { get; } = symbol;
    public string ClientOrderId { get; } = clientOrderId;
    public OrderSide Side { get; } = side;
    public OrderType OrderType { get; } = orderType;
    public TimeInForce TimeInForce { get; } = timeInForce;
    public decimal IcebergQuantity => 0m;
    /// <summary>
    /// Always -1, and OriginalClientOrderId below is always empty; neither value comes from the
    /// constructor.
    /// </summary>
    public long OrderListId => -1;
    public string OriginalClientOrderId => string.Empty;
    public decimal OriginalQuantity { get; } = originalQuantity;
    public decimal Price { get; } = price;
    public decimal StopPrice { get; } = stopPrice;
    public ExecutionType ExecutionType { get; } = executionType;
    public OrderStatus OrderStatus { get; } = orderStatus;

    /// <summary>
    /// Причина отказа: сырое значение статуса Hyperliquid пробрасывается как есть.
    /// </summary>
    public string RejectReason => OrderStatus == OrderStatus.Rejected ? RawStatus! : string.Empty;

    /// <summary>
    /// True only for New and PartiallyFilled; every other status, including Rejected, gives false.
    /// </summary>
    public bool IsOnBook => OrderStatus is OrderStatus.New or OrderStatus.PartiallyFilled;
    public long OrderId { get; } = orderId;
    public decimal LastExecutedQuantity { get; } = lastExecutedQuantity;
    /// <summary>
    /// Running total for the order, while LastExecutedQuantity holds only the latest fill; both
    /// come straight from the constructor.
    /// </summary>
    public decimal CumulativeFilledQuantity { get; } = cumulativeFilledQuantity;
    public decimal LastExecutedPrice { get; } = lastExecutedPrice;
    public decimal CommissionAmount { get; } = commissionAmount;
    public string CommissionAsset { get; } = commissionAsset;
    /// <summary>
    /// Returns TransactionTime, so two reports for the same order can show different creation
    /// times.
    /// </summary>
    public long OrderCreationTime => TransactionTime;
    public long TransactionTime { get; } = transactionTime;
    public long TradeId { get; } = tradeId;
    public bool IsMaker { get; } = isMaker;
    public bool IsStandaloneFill { get; } = isStandaloneFill;
    public bool IsPostTrigger { get; } = isPostTrigger;
    /// <summary>
    /// The three quote-quantity members always return 0.
    /// </summary>
    public decimal CumulativeQuoteQuantity => 0m;
    public decimal LastQuoteQuantity => 0m;
    public decimal QuoteOrderQuantity => 0m;
    /// <summary>
    /// From here through UsedSor, every member is a constant None or null.
    /// </summary>
    public SelfTradePreventionMode SelfTradePreventionMode => SelfTradePreventionMode.None;
    public long? WorkingTime => null;
    public int? TrailingDelta => null;
    public long? TrailingTime => null;
    public long? StrategyId => null;
    public int? StrategyType => null;
    public long? PreventedMatchId => null;
    public decimal? PreventedQuantity => null;
    public decimal? LastPreventedQuantity => null;
    public long? TradeGroupId => null;
    public long? CounterOrderId => null;
    public string? CounterSymbol => null;
    public decimal? PreventedExecutionQuantity => null;
    public decimal? PreventedExecutionPrice => null;
    public decimal? PreventedExecutionQuoteQty => null;
    public string? MatchType => null;
    public long? AllocationId => null;
    public string? WorkingFloor => null;
    public bool? UsedSor => null;
    /// <summary>
    /// Nullable here, whereas HyperliquidUserTrade.RealizedPnl always holds a value.
    /// </summary>
    public decimal? RealizedPnl { get; } = realizedPnl;
    public bool IsReduceOnly { get; } = isReduceOnly;

    /// <summary>Сырое значение <c>status</c> Hyperliquid, из которого получен <see cref="OrderStatus"/>.</summary>
    public string? RawStatus { get; } = rawStatus;
}
