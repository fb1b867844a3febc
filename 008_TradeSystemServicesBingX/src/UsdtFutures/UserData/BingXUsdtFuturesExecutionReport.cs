using TradeSystem.Core.UserData;

namespace TradeSystem.Services.BingX.UsdtFutures.UserData;

/// <summary>
/// Execution Report для USDT-M Futures BingX, реализующий IExecutionReport.
/// </summary>
public sealed class BingXUsdtFuturesExecutionReport : IExecutionReport
{
    /// <summary>
    /// Every value is fixed at construction, so a report never changes after it is built. Fields
    /// the stream does not carry are served as constants instead: -1 for TradeId and OrderListId, 0
    /// for OrderCreationTime, zero for the quote quantities, and null for the optional fields.
    /// IsOnBook is derived from OrderStatus and is true only for New or PartiallyFilled.
    /// OriginalClientOrderId always mirrors ClientOrderId. TimeInForce is always Gtc, whatever the
    /// order actually used.
    /// </summary>
    public BingXUsdtFuturesExecutionReport(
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
        ExecutionType executionType,
        long orderId,
        decimal cumulativeFilledQuantity,
        decimal lastExecutedQuantity,
        decimal lastExecutedPrice,
        decimal commissionAmount,
        string commissionAsset,
        decimal? realizedPnl,
        string rawOrderType = "")
    {
        // RawOrderType defaults to an empty string when the caller does not pass the exchange's
        // own order type text.
        RawOrderType = rawOrderType;
        EventTime = eventTime;
        TransactionTime = transactionTime;
        Symbol = symbol;
        ClientOrderId = clientOrderId;
        Side = side;
        OrderType = orderType;
        OriginalQuantity = originalQuantity;
        Price = price;
        StopPrice = stopPrice;
        OrderStatus = orderStatus;
        ExecutionType = executionType;
        OrderId = orderId;
        CumulativeFilledQuantity = cumulativeFilledQuantity;
        LastExecutedQuantity = lastExecutedQuantity;
        LastExecutedPrice = lastExecutedPrice;
        CommissionAmount = commissionAmount;
        CommissionAsset = commissionAsset;
        // A null RealizedPnl means no value was given, which is distinct from a realized result of
        // zero.
        RealizedPnl = realizedPnl;
    }

    /// <inheritdoc />
    public string EventType => "ORDER_TRADE_UPDATE";

    /// <inheritdoc />
    public long EventTime { get; }

    /// <inheritdoc />
    public string ExchangeId => "BingX";

    /// <inheritdoc />
    public string RawOrderType { get; }

    /// <inheritdoc />
    public string Symbol { get; }

    /// <inheritdoc />
    public string ClientOrderId { get; }

    /// <summary>
    /// Клиентский идентификатор исходного ордера, который был частично заполнен или отменен.
    /// </summary>
    public string OriginalClientOrderId => ClientOrderId; // Для BingX это то же самое, что ClientOrderId

    /// <inheritdoc />
    public OrderSide Side { get; }

    /// <inheritdoc />
    public OrderType OrderType { get; }

    /// <inheritdoc />
    public TimeInForce TimeInForce => TimeInForce.GTC; // BingX по умолчанию GTC

    /// <inheritdoc />
    public decimal OriginalQuantity { get; }

    /// <inheritdoc />
    public decimal Price { get; }

    /// <inheritdoc />
    public decimal StopPrice { get; }

    /// <inheritdoc />
    public OrderStatus OrderStatus { get; }

    /// <inheritdoc />
    public ExecutionType ExecutionType { get; }

    /// <inheritdoc />
    public string RejectReason => string.Empty; // BingX не предоставляет это напрямую

    /// <inheritdoc />
    public decimal IcebergQuantity => decimal.Zero; // Не поддерживается в BingX

    /// <inheritdoc />
    public long OrderListId => -1; // Не применимо для обычных ордеров

    /// <inheritdoc />
    public long TradeId => -1; // Не применимо для обычных ордеров

    /// <inheritdoc />
    public long OrderId { get; }

    /// <inheritdoc />
    public long OrderCreationTime => 0; // BingX не предоставляет отдельное время создания ордера

    /// <inheritdoc />
    public bool IsMaker => false; // BingX не предоставляет это напрямую

    /// <inheritdoc />
    public decimal CumulativeFilledQuantity { get; }

    /// <inheritdoc />
    public decimal CumulativeQuoteQuantity => decimal.Zero; // BingX не предоставляет это напрямую

    /// <inheritdoc />
    public decimal LastExecutedQuantity { get; }

    /// <inheritdoc />
    public decimal LastExecutedPrice { get; }

    /// <inheritdoc />
    public decimal LastQuoteQuantity => decimal.Zero; // BingX не предоставляет это напрямую

    /// <inheritdoc />
    public decimal QuoteOrderQuantity => decimal.Zero; // BingX не предоставляет это напрямую

    /// <inheritdoc />
    public long TransactionTime { get; }

    /// <inheritdoc />
    public bool IsOnBook => OrderStatus == OrderStatus.New || OrderStatus == OrderStatus.PartiallyFilled;

    /// <inheritdoc />
    public SelfTradePreventionMode SelfTradePreventionMode => SelfTradePreventionMode.None; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public long? WorkingTime => null; // BingX не предоставляет это напрямую

    /// <inheritdoc />
    public int? TrailingDelta => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public long? TrailingTime => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public long? StrategyId => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public int? StrategyType => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public long? PreventedMatchId => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public decimal? PreventedQuantity => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public decimal? LastPreventedQuantity => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public long? TradeGroupId => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public long? CounterOrderId => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public string? CounterSymbol => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public decimal? PreventedExecutionQuantity => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public decimal? PreventedExecutionPrice => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public decimal? PreventedExecutionQuoteQty => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public string? MatchType => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public long? AllocationId => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public string? WorkingFloor => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public bool? UsedSor => null; // BingX не поддерживает это напрямую

    /// <inheritdoc />
    public decimal CommissionAmount { get; }

    /// <inheritdoc />
    public string CommissionAsset { get; }

    /// <inheritdoc />
    public decimal? RealizedPnl { get; }
}
