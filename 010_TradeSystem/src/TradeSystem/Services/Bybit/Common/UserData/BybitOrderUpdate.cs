/*
 * Holds one order update as an immutable execution report. The constructor copies each supplied
 * value into a readonly field, and the IExecutionReport members either return those fields or
 * fixed values such as a GTC time in force, -1 ids, zero quote quantities and nulls. Only
 * ExecutionType and IsOnBook are derived, and both read the stored fields, so a changed order
 * state has to arrive as a new instance rather than by mutation.
 */
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Bybit.Common.UserData;

/// <summary>
/// Represents an order update received from the exchange.
/// </summary>
public sealed class BybitOrderUpdate : IExecutionReport
{
    /// <summary>
    /// Event and transaction times are stored separately and returned unchanged; no unit conversion
    /// or offset is applied here.
    /// </summary>
    private readonly long _eventTime;
    private readonly string _symbol;
    private readonly string _clientOrderId;
    private readonly OrderSide _side;
    private readonly OrderType _orderType;
    /// <summary>
    /// Quantities and prices are taken from the caller as they are, and no field is computed from
    /// another, so the cumulative and last fill values must already agree with each other when the
    /// instance is built.
    /// </summary>
    private readonly decimal _originalQuantity;
    private readonly decimal _price;
    private readonly decimal _stopPrice;
    /// <summary>
    /// Order status drives two derived members: IsOnBook is true only for New or PartiallyFilled,
    /// and ExecutionType reuses the status name when nothing was just executed.
    /// </summary>
    private readonly OrderStatus _orderStatus;
    private readonly long _orderId;
    private readonly decimal _cumulativeFilledQuantity;
    /// <summary>
    /// A zero here marks a status-only update, and ExecutionType then tries to parse the order
    /// status name as an ExecutionType. For example, status New with 0 executed gives
    /// ExecutionType.New if such a member exists. Any nonzero amount, such as 0.5 on a Filled
    /// order, yields Trade, and so does a status name that has no matching ExecutionType.
    /// </summary>
    private readonly decimal _lastExecutedQuantity;
    private readonly decimal _lastExecutedPrice;
    private readonly long _transactionTime;
    private readonly long _orderCreationTime;
    /// <summary>
    /// Commission defaults to 0 with a null asset when the constructor arguments are omitted, so a
    /// zero amount can also mean the caller supplied no commission at all.
    /// </summary>
    private readonly decimal _commissionAmount;
    private readonly string? _commissionAsset;

    /// <inheritdoc/>
    public string EventType => "executionReport";

    /// <inheritdoc/>
    public long EventTime => _eventTime;

    /// <inheritdoc/>
    public string ExchangeId => "Bybit";

    /// <inheritdoc/>
    public string Symbol => _symbol;

    /// <inheritdoc/>
    public string ClientOrderId => _clientOrderId;

    /// <inheritdoc/>
    public OrderSide Side => _side;

    /// <inheritdoc/>
    public OrderType OrderType => _orderType;

    /// <inheritdoc/>
    public decimal OriginalQuantity => _originalQuantity;

    /// <inheritdoc/>
    public decimal Price => _price;

    /// <inheritdoc/>
    public decimal StopPrice => _stopPrice;

    /// <inheritdoc/>
    public OrderStatus OrderStatus => _orderStatus;

    /// <inheritdoc/>
    public long OrderId => _orderId;

    /// <inheritdoc/>
    public decimal CumulativeFilledQuantity => _cumulativeFilledQuantity;

    /// <inheritdoc/>
    public decimal LastExecutedQuantity => _lastExecutedQuantity;

    /// <inheritdoc/>
    public decimal LastExecutedPrice => _lastExecutedPrice;

    /// <inheritdoc/>
    public long TransactionTime => _transactionTime;

    /// <inheritdoc/>
    public long OrderCreationTime => _orderCreationTime;

    /// <inheritdoc/>
    public TimeInForce TimeInForce => TimeInForce.GTC;

    /// <inheritdoc/>
    public ExecutionType ExecutionType =>
        _lastExecutedQuantity == 0m && System.Enum.TryParse(_orderStatus.ToString(), out ExecutionType executionType)
            ? executionType
            : ExecutionType.Trade;

    /// <inheritdoc/>
    public string RejectReason => string.Empty;

    /// <inheritdoc/>
    public string OriginalClientOrderId => string.Empty;

    /// <inheritdoc/>
    public decimal IcebergQuantity => 0m;

    /// <inheritdoc/>
    public long OrderListId => -1;

    /// <inheritdoc/>
    public bool IsOnBook => _orderStatus == OrderStatus.New || _orderStatus == OrderStatus.PartiallyFilled;

    /// <inheritdoc/>
    public bool IsMaker => false;

    /// <inheritdoc/>
    public decimal CommissionAmount => _commissionAmount;

    /// <inheritdoc/>
    public string? CommissionAsset => _commissionAsset;

    /// <inheritdoc/>
    public long TradeId => -1;

    /// <inheritdoc/>
    public decimal CumulativeQuoteQuantity => decimal.Zero;

    /// <inheritdoc/>
    public decimal LastQuoteQuantity => decimal.Zero;

    /// <inheritdoc/>
    public decimal QuoteOrderQuantity => decimal.Zero;

    /// <inheritdoc/>
    public SelfTradePreventionMode SelfTradePreventionMode => SelfTradePreventionMode.None;

    /// <inheritdoc/>
    public long? WorkingTime => null;

    /// <inheritdoc/>
    public int? TrailingDelta => null;

    /// <inheritdoc/>
    public long? TrailingTime => null;

    /// <inheritdoc/>
    public long? StrategyId => null;

    /// <inheritdoc/>
    public int? StrategyType => null;

    /// <inheritdoc/>
    public long? PreventedMatchId => null;

    /// <inheritdoc/>
    public decimal? PreventedQuantity => null;

    /// <inheritdoc/>
    public decimal? LastPreventedQuantity => null;

    /// <inheritdoc/>
    public long? TradeGroupId => null;

    /// <inheritdoc/>
    public long? CounterOrderId => null;

    /// <inheritdoc/>
    public string? CounterSymbol => null;

    /// <inheritdoc/>
    public decimal? PreventedExecutionQuantity => null;

    /// <inheritdoc/>
    public decimal? PreventedExecutionPrice => null;

    /// <inheritdoc/>
    public decimal? PreventedExecutionQuoteQty => null;

    /// <inheritdoc/>
    public string? MatchType => null;

    /// <inheritdoc/>
    public long? AllocationId => null;

    /// <inheritdoc/>
    public string? WorkingFloor => null;

    /// <inheritdoc/>
    public bool? UsedSor => null;

    /// <summary>
    /// Initializes a new instance of the <see cref="BybitOrderUpdate"/> class.
    /// </summary>
    public BybitOrderUpdate(
        long eventTime,
        long transactionTime,
        string symbol,
        string clientOrderId,
        OrderSide side,
        OrderType orderType,
        decimal originalQuantity,
        decimal price,
        decimal stopPrice,
        OrderStatus orderStatus,
        long orderId,
        decimal cumulativeFilledQuantity,
        decimal lastExecutedQuantity,
        decimal lastExecutedPrice,
        long orderCreationTime,
        decimal commissionAmount = 0m,
        string? commissionAsset = null)
    {
        // Values are stored exactly as given, with no validation or null checks. The constructor
        // takes transactionTime second, before symbol, which differs from the field order, so
        // positional callers must follow the parameter list rather than the field layout.
        _eventTime = eventTime;
        _transactionTime = transactionTime;
        _symbol = symbol;
        _clientOrderId = clientOrderId;
        _side = side;
        _orderType = orderType;
        _originalQuantity = originalQuantity;
        _price = price;
        _stopPrice = stopPrice;
        _orderStatus = orderStatus;
        _orderId = orderId;
        _cumulativeFilledQuantity = cumulativeFilledQuantity;
        _lastExecutedQuantity = lastExecutedQuantity;
        _lastExecutedPrice = lastExecutedPrice;
        _orderCreationTime = orderCreationTime;
        _commissionAmount = commissionAmount;
        _commissionAsset = commissionAsset;
    }
}
