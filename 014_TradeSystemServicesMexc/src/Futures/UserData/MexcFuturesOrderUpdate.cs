/*
 * Carries one futures order event as an execution report. The constructor copies in the order
 * fields it is given, and the remaining report members return fixed defaults: time in force is
 * always GTC, the execution type is always Trade, and the list, trade and prevention fields are
 * constants. Only IsOnBook is derived, and it comes from the stored order status.
 */
using App.Strings;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Mexc.Futures.UserData;

public sealed class MexcFuturesOrderUpdate : IExecutionReport
{
    private readonly long eventTime;
    private readonly string symbol;
    private readonly string clientOrderId;
    private readonly OrderSide side;
    private readonly OrderType orderType;
    private readonly decimal originalQuantity;
    private readonly decimal price;
    private readonly OrderStatus orderStatus;
    private readonly long orderId;
    private readonly decimal cumulativeFilledQuantity;
    private readonly decimal lastExecutedQuantity;
    private readonly decimal lastExecutedPrice;
    private readonly long transactionTime;
    private readonly long orderCreationTime;
    private readonly decimal commissionAmount;
    private readonly string? commissionAsset;
    private readonly decimal stopPrice;
    private readonly decimal? realizedPnl;

    public string EventType => StringTable.GetString171();

    public long EventTime => eventTime;

    /// <summary>
    /// The exchange id comes from the shared string table and is the same for every instance.
    /// </summary>
    public string ExchangeId => StringTable.GetString1();

    public string Symbol => symbol;

    public string ClientOrderId => clientOrderId;

    public OrderSide Side => side;

    public OrderType OrderType => orderType;

    public TimeInForce TimeInForce => TimeInForce.GTC;

    public ExecutionType ExecutionType => ExecutionType.Trade;

    public string RejectReason => string.Empty;

    public string OriginalClientOrderId => string.Empty;

    public decimal OriginalQuantity => originalQuantity;

    public decimal IcebergQuantity => 0m;

    public decimal Price => price;

    public decimal StopPrice => stopPrice;

    /// <summary>
    /// The order list id is fixed at -1 for every instance and is never taken from the input.
    /// </summary>
    public long OrderListId => -1;

    public OrderStatus OrderStatus => orderStatus;

    /// <summary>
    /// Only New and PartiallyFilled count as on the book, and every other status gives false.
    /// </summary>
    public bool IsOnBook => orderStatus is OrderStatus.New or OrderStatus.PartiallyFilled;

    public long OrderId => orderId;

    public bool IsMaker => false;

    /// <summary>
    /// The trade id is fixed at -1, so it cannot identify individual fills of the same order.
    /// </summary>
    public long TradeId => -1;

    public decimal CumulativeFilledQuantity => cumulativeFilledQuantity;

    /// <summary>
    /// The quote quantities are fixed at zero rather than derived. A caller needing one can
    /// multiply quantity by price; for example, a last fill of 2 at 100 gives 200.
    /// </summary>
    public decimal CumulativeQuoteQuantity => 0m;

    public decimal LastExecutedQuantity => lastExecutedQuantity;

    public decimal LastQuoteQuantity => 0m;

    public decimal QuoteOrderQuantity => 0m;

    public decimal LastExecutedPrice => lastExecutedPrice;

    public decimal CommissionAmount => commissionAmount;

    public string? CommissionAsset => commissionAsset;

    public long TransactionTime => transactionTime;

    public long OrderCreationTime => orderCreationTime;

    public SelfTradePreventionMode SelfTradePreventionMode => SelfTradePreventionMode.None;

    /// <summary>
    /// Each nullable member from WorkingTime through UsedSor is fixed at null, and RealizedPnl is
    /// the only nullable member taken from the constructor.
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

    public decimal? RealizedPnl => realizedPnl;

    /// <summary>
    /// The last four parameters are optional. Commission defaults to zero with no asset, the stop
    /// price defaults to zero, and realized profit and loss defaults to null.
    /// </summary>
    public MexcFuturesOrderUpdate(
        long eventTime,
        long transactionTime,
        string symbol,
        string clientOrderId,
        OrderSide side,
        OrderType orderType,
        decimal originalQuantity,
        decimal price,
        OrderStatus orderStatus,
        long orderId,
        decimal cumulativeFilledQuantity,
        decimal lastExecutedQuantity,
        decimal lastExecutedPrice,
        long orderCreationTime,
        decimal commissionAmount = 0m,
        string? commissionAsset = null,
        decimal stopPrice = 0m,
        decimal? realizedPnl = null)
    {
        this.eventTime = eventTime;
        // The transaction time is the second argument, right after the event time, while the order
        // creation time comes near the end. Because all three are long values, passing them in the
        // wrong order still compiles.
        this.transactionTime = transactionTime;
        this.symbol = symbol;
        this.clientOrderId = clientOrderId;
        this.side = side;
        this.orderType = orderType;
        this.originalQuantity = originalQuantity;
        this.price = price;
        this.orderStatus = orderStatus;
        this.orderId = orderId;
        this.cumulativeFilledQuantity = cumulativeFilledQuantity;
        this.lastExecutedQuantity = lastExecutedQuantity;
        this.lastExecutedPrice = lastExecutedPrice;
        this.orderCreationTime = orderCreationTime;
        this.commissionAmount = commissionAmount;
        this.commissionAsset = commissionAsset;
        this.stopPrice = stopPrice;
        this.realizedPnl = realizedPnl;
    }
}
