/*
 * Holds one immutable spot order update for BingX that satisfies IExecutionReport. The constructor
 * fills the order's identity, quantities, prices, commission and times. All other interface
 * members return fixed defaults: constants, -1 for identifiers, zero amounts, GTC, or null. Two
 * members are derived rather than stored: IsOnBook comes from OrderStatus, and
 * OriginalClientOrderId repeats ClientOrderId.
 */
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.BingX.Spot.UserData;

/// <summary>
/// Спотовый Execution Report BingX.
/// Заполняются поля, переданные в конструктор; остальные поля интерфейса
/// возвращают значения по умолчанию (null / 0m / -1 / пустая строка).
/// </summary>
public sealed class BingXSpotExecutionReport : IExecutionReport
{
    // --- IUserDataEvent ---
    public string EventType => "executionReport";
    /// <summary>
    /// EventTime and TransactionTime arrive as separate constructor arguments and are stored
    /// unchanged, with no unit conversion or ordering check.
    /// </summary>
    public long EventTime { get; }

    // --- IExecutionReport ---
    public string ExchangeId => "BingX";
    public string Symbol { get; }
    public OrderSide Side { get; }
    public OrderType OrderType { get; }
    public decimal OriginalQuantity { get; }
    public decimal Price { get; }
    public OrderStatus OrderStatus { get; }
    public ExecutionType ExecutionType { get; }
    public long OrderId { get; }
    public decimal CumulativeFilledQuantity { get; }
    public decimal LastExecutedQuantity { get; }
    public decimal LastExecutedPrice { get; }
    public long TransactionTime { get; }
    public decimal CommissionAmount { get; }
    public string CommissionAsset { get; }
    public bool IsMaker { get; }
    public decimal CumulativeQuoteQuantity { get; }
    public decimal QuoteOrderQuantity { get; }
    public string ClientOrderId { get; }
    /// <summary>
    /// Because the constructor coalesces ClientOrderId, this value is never null and always equals
    /// ClientOrderId.
    /// </summary>
    public string OriginalClientOrderId => ClientOrderId;
    /// <summary>
    /// Always GTC, whatever time-in-force the order actually used.
    /// </summary>
    public TimeInForce TimeInForce => TimeInForce.GTC;
    public string RejectReason => string.Empty;
    public decimal StopPrice => 0m;
    public decimal IcebergQuantity => 0m;
    /// <summary>
    /// These use -1 rather than 0, so an unset list or trade id cannot be confused with a zero
    /// identifier.
    /// </summary>
    public long OrderListId => -1;
    public long TradeId => -1;
    public long OrderCreationTime => 0;
    public decimal LastQuoteQuantity => 0m;
    /// <summary>
    /// True only for New and PartiallyFilled. For example, Filled, Canceled or any other status
    /// gives false.
    /// </summary>
    public bool IsOnBook => OrderStatus == OrderStatus.New || OrderStatus == OrderStatus.PartiallyFilled;
    public SelfTradePreventionMode SelfTradePreventionMode => SelfTradePreventionMode.None;
    /// <summary>
    /// Every nullable member from here down returns null, so consumers must handle null for all of
    /// them.
    /// </summary>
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

    public BingXSpotExecutionReport(
        long eventTime,
        long transactionTime,
        string symbol,
        OrderSide side,
        OrderType orderType,
        decimal originalQuantity,
        decimal price,
        OrderStatus orderStatus,
        ExecutionType executionType,
        long orderId,
        decimal cumulativeFilledQuantity,
        decimal lastExecutedQuantity,
        decimal lastExecutedPrice,
        decimal cumulativeQuoteQuantity,
        decimal quoteOrderQuantity,
        bool isMaker,
        decimal commissionAmount,
        string commissionAsset,
        string clientOrderId)
    {
        // A null clientOrderId becomes an empty string. Symbol and commissionAsset get no such
        // coalescing and are stored exactly as passed.
        ClientOrderId = clientOrderId ?? string.Empty;
        EventTime = eventTime;
        TransactionTime = transactionTime;
        Symbol = symbol;
        Side = side;
        OrderType = orderType;
        OriginalQuantity = originalQuantity;
        Price = price;
        OrderStatus = orderStatus;
        ExecutionType = executionType;
        OrderId = orderId;
        CumulativeFilledQuantity = cumulativeFilledQuantity;
        LastExecutedQuantity = lastExecutedQuantity;
        LastExecutedPrice = lastExecutedPrice;
        CumulativeQuoteQuantity = cumulativeQuoteQuantity;
        QuoteOrderQuantity = quoteOrderQuantity;
        IsMaker = isMaker;
        CommissionAmount = commissionAmount;
        CommissionAsset = commissionAsset;
    }
}
