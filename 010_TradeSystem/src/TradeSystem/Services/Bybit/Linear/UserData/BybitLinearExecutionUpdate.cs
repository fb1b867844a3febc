/*
 * Holds one execution for a linear contract as an IExecutionReport and IUserDataEvent. The
 * constructor sets the fill values, which never change after that. Most other interface members
 * return fixed values, so each update reads as a single complete trade fill. RealizedPnl and
 * ClosedSize are the two nullable values the constructor fills in.
 */
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Bybit.Linear.UserData;

/// <summary>
/// Bybit Linear 체결 업데이트 (IExecutionReport + IUserDataEvent)
/// </summary>
public sealed class BybitLinearExecutionUpdate : IExecutionReport, IUserDataEvent {
    /// <summary>
    /// The event type is a fixed string for every instance, whatever the execution.
    /// </summary>
    public string EventType => "executionReport";
    public long EventTime { get; }
    public string ExchangeId => "bybit";
    public string Symbol { get; }
    public OrderSide Side { get; }
    public decimal LastExecutedPrice { get; }
    public decimal LastExecutedQuantity { get; }
    public decimal CommissionAmount { get; }
    public string CommissionAsset { get; }
    public long TransactionTime { get; }
    public long TradeId { get; }
    public long OrderId { get; }
    public bool IsMaker { get; }
    public OrderType OrderType { get; }

    /// <summary>
    /// Null means no realized profit value was supplied for this fill.
    /// </summary>
    public decimal? RealizedPnl { get; }

    public decimal? ClosedSize { get; }

    /// <summary>
    /// IExecutionReport 구현
    /// </summary>
    public string ClientOrderId => string.Empty;
    /// <summary>
    /// The time in force is always reported as GTC, whatever the order actually used.
    /// </summary>
    public TimeInForce TimeInForce => TimeInForce.GTC;
    /// <summary>
    /// The original quantity echoes the last fill, so the order appears to be this single fill.
    /// </summary>
    public decimal OriginalQuantity => LastExecutedQuantity;
    public decimal Price => LastExecutedPrice;
    public decimal StopPrice => decimal.Zero;
    public decimal IcebergQuantity => decimal.Zero;
    /// <summary>
    /// The value -1 is returned here for every instance.
    /// </summary>
    public long OrderListId => -1;
    public string OriginalClientOrderId => string.Empty;
    public ExecutionType ExecutionType => ExecutionType.Trade;
    /// <summary>
    /// Every instance reports Filled with a Trade execution type, even when the order may be only
    /// partly filled.
    /// </summary>
    public OrderStatus OrderStatus => OrderStatus.Filled;
    public string RejectReason => string.Empty;
    /// <summary>
    /// The cumulative quantity equals the last fill, so totals across several fills of one order
    /// are not kept here.
    /// </summary>
    public decimal CumulativeFilledQuantity => LastExecutedQuantity;
    public bool IsOnBook => false;
    /// <summary>
    /// The order creation time reuses the transaction time, so both report the same moment.
    /// </summary>
    public long OrderCreationTime => TransactionTime;
    /// <summary>
    /// Both quote amounts are price times quantity. For example, price 25000 and quantity 0.002
    /// give 50.
    /// </summary>
    public decimal CumulativeQuoteQuantity => LastExecutedPrice * LastExecutedQuantity;
    public decimal LastQuoteQuantity => LastExecutedPrice * LastExecutedQuantity;
    public decimal QuoteOrderQuantity => decimal.Zero;
    public SelfTradePreventionMode SelfTradePreventionMode => SelfTradePreventionMode.None;
    /// <summary>
    /// The self-trade-prevention, strategy and routing fields have no value for this exchange and
    /// are null.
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
    /// The constructor performs no checks, so the values passed in, including a null realizedPnl or
    /// closedSize, are stored exactly as given.
    /// </summary>
    public BybitLinearExecutionUpdate(
        long eventTime,
        long transactionTime,
        string symbol,
        OrderSide side,
        OrderType orderType,
        decimal lastExecutedPrice,
        decimal lastExecutedQuantity,
        decimal commissionAmount,
        string commissionAsset,
        long orderId,
        long tradeId,
        bool isMaker,
        decimal? realizedPnl,
        decimal? closedSize) {
        EventTime = eventTime;
        TransactionTime = transactionTime;
        Symbol = symbol;
        Side = side;
        OrderType = orderType;
        LastExecutedPrice = lastExecutedPrice;
        LastExecutedQuantity = lastExecutedQuantity;
        CommissionAmount = commissionAmount;
        CommissionAsset = commissionAsset;
        OrderId = orderId;
        TradeId = tradeId;
        IsMaker = isMaker;
        RealizedPnl = realizedPnl;
        ClosedSize = closedSize;
    }
}
