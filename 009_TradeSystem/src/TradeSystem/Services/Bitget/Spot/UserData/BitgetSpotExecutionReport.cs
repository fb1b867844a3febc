/*
 * Holds one immutable spot order execution event behind IExecutionReport. The constructor copies
 * the per-event values as given. Members that this source has no value for return fixed results:
 * zero, GTC, empty strings, -1, None or null. IsOnBook is the only member worked out from other
 * state, and it reads OrderStatus.
 */
using TradeSystem.Core.UserData;
using App.Strings;

namespace TradeSystem.Services.Bitget.Spot.UserData;

/// <summary>
/// Every report reads the same fixed values for StopPrice, TimeInForce, OrderListId and the
/// nullable members, so consumers can't tell these apart between reports.
/// </summary>
public sealed class BitgetSpotExecutionReport : IExecutionReport
{
    /// <summary>
    /// EventType and ExchangeId are read from StringCache on each access and are not stored per
    /// instance, so every report returns the same values.
    /// </summary>
    public string EventType => StringCache.GetText4();
    public long EventTime { get; }
    public string ExchangeId => StringCache.GetText2();
    public string Symbol { get; }
    public string ClientOrderId { get; }
    public OrderSide Side { get; }
    public OrderType OrderType { get; }
    public decimal OriginalQuantity { get; }
    public decimal Price { get; }
    /// <summary>
    /// Always zero, including for plan orders, because no trigger price is carried here.
    /// </summary>
    public decimal StopPrice => decimal.Zero;
    public OrderStatus OrderStatus { get; }
    public long OrderId { get; }
    public decimal CumulativeFilledQuantity { get; }
    public decimal LastExecutedQuantity { get; }
    public decimal LastExecutedPrice { get; }
    public long TransactionTime { get; }
    public long OrderCreationTime { get; }
    public decimal CommissionAmount { get; }
    public string CommissionAsset { get; }
    public ExecutionType ExecutionType { get; }
    public long TradeId { get; }
    public bool IsMaker { get; }
    public decimal CumulativeQuoteQuantity { get; }
    public decimal LastQuoteQuantity { get; }
    public decimal QuoteOrderQuantity { get; }
    /// <summary>
    /// Reported as GTC whatever time-in-force the order was actually placed with.
    /// </summary>
    public TimeInForce TimeInForce => TimeInForce.GTC;
    public string RejectReason => string.Empty;
    public string OriginalClientOrderId => string.Empty;
    public decimal IcebergQuantity => decimal.Zero;
    /// <summary>
    /// Fixed at -1 for every report, because no list identifier is supplied by the constructor.
    /// </summary>
    public long OrderListId => -1;
    /// <summary>
    /// True only for New and PartiallyFilled. For example, a Filled, Canceled or Rejected report
    /// gives false.
    /// </summary>
    public bool IsOnBook => OrderStatus is OrderStatus.New or OrderStatus.PartiallyFilled;
    public SelfTradePreventionMode SelfTradePreventionMode => SelfTradePreventionMode.None;
    /// <summary>
    /// Every member from here to UsedSor always returns null, since the constructor has no matching
    /// input.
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

    /// <summary>
    /// Each argument is assigned unchanged with no validation, so null strings, negative quantities
    /// or zero times pass straight through to consumers.
    /// </summary>
    public BitgetSpotExecutionReport(
        long eventTime,
        long transactionTime,
        long orderCreationTime,
        string symbol,
        string clientOrderId,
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
        decimal lastQuoteQuantity,
        decimal quoteOrderQuantity,
        long tradeId,
        bool isMaker,
        decimal commissionAmount,
        string commissionAsset)
    {
        EventTime = eventTime;
        TransactionTime = transactionTime;
        OrderCreationTime = orderCreationTime;
        Symbol = symbol;
        ClientOrderId = clientOrderId;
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
        LastQuoteQuantity = lastQuoteQuantity;
        QuoteOrderQuantity = quoteOrderQuantity;
        TradeId = tradeId;
        IsMaker = isMaker;
        CommissionAmount = commissionAmount;
        CommissionAsset = commissionAsset;
    }
}
