/*
 * Holds one order update from the MEXC spot private stream as a read-only IExecutionReport, filled
 * once by the constructor and never changed afterwards. The constructor sets the order identity,
 * parameters, fill amounts, timestamps, execution type and optional trade data. Every other member
 * returns a fixed value: EventType is "executionReport", ExchangeId is the MexcSpot exchange, stop
 * and iceberg amounts are 0, TimeInForce is GTC, OrderListId is -1, and the spot-unused fields are
 * null. IsOnBook is the only derived value and is computed from OrderStatus on each read.
 */
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Mexc.Spot.UserData;

/// <summary>
/// Реализация <see cref="IExecutionReport"/> для обновления ордера от MEXC Spot.
/// Содержит все данные о статусе ордера из WebSocket потока.
/// </summary>
public sealed class MexcSpotOrderUpdate : IExecutionReport
{
    #region IUserDataEvent

    /// <inheritdoc/>
    public string EventType => "executionReport";

    /// <inheritdoc/>
    public long EventTime { get; }

    /// <inheritdoc/>
    public string ExchangeId => Exchanges.MexcSpot;

    #endregion

    #region IExecutionReport — Идентификация

    /// <inheritdoc/>
    public string Symbol { get; }

    /// <inheritdoc/>
    public string ClientOrderId { get; }

    #endregion

    #region IExecutionReport — Параметры ордера

    /// <inheritdoc/>
    public OrderSide Side { get; }

    /// <inheritdoc/>
    public OrderType OrderType { get; }

    /// <inheritdoc/>
    public decimal OriginalQuantity { get; }

    /// <inheritdoc/>
    public decimal Price { get; }

    /// <inheritdoc/>
    public OrderStatus OrderStatus { get; }

    /// <inheritdoc/>
    public long OrderId { get; }

    /// <inheritdoc/>
    public decimal CumulativeFilledQuantity { get; }

    /// <inheritdoc/>
    public decimal LastExecutedQuantity { get; }

    /// <inheritdoc/>
    public decimal LastExecutedPrice { get; }

    #endregion

    #region IExecutionReport — Временные метки и метрики

    /// <inheritdoc/>
    public long TransactionTime { get; }

    /// <inheritdoc/>
    public long OrderCreationTime { get; }

    /// <inheritdoc/>
    public decimal CumulativeQuoteQuantity { get; }

    #endregion

    #region IExecutionReport — Специфичные для биржи поля

    /// <inheritdoc/>
    public decimal StopPrice { get; } = 0;

    /// <inheritdoc/>
    public TimeInForce TimeInForce { get; } = TimeInForce.GTC;

    /// <inheritdoc/>
    public ExecutionType ExecutionType { get; }

    /// <inheritdoc/>
    public string RejectReason { get; } = string.Empty;

    /// <inheritdoc/>
    public string OriginalClientOrderId { get; } = string.Empty;

    /// <inheritdoc/>
    public decimal IcebergQuantity { get; } = 0;

    /// <inheritdoc/>
    public long OrderListId { get; } = -1;

    /// <inheritdoc/>
    public bool IsOnBook => OrderStatus == OrderStatus.New
        || OrderStatus == OrderStatus.PartiallyFilled;

    /// <inheritdoc/>
    public bool IsMaker { get; }

    /// <inheritdoc/>
    public decimal CommissionAmount { get; }

    /// <inheritdoc/>
    public string? CommissionAsset { get; }

    /// <inheritdoc/>
    public long TradeId { get; }

    #endregion

    #region Неиспользуемые поля для Spot

    /// <inheritdoc/>
    public decimal LastQuoteQuantity { get; } = 0;

    /// <inheritdoc/>
    public decimal QuoteOrderQuantity { get; } = 0;

    /// <inheritdoc/>
    public SelfTradePreventionMode SelfTradePreventionMode { get; } = SelfTradePreventionMode.None;

    /// <inheritdoc/>
    public long? WorkingTime { get; } = null;

    /// <inheritdoc/>
    public int? TrailingDelta { get; } = null;

    /// <inheritdoc/>
    public long? TrailingTime { get; } = null;

    /// <inheritdoc/>
    public long? StrategyId { get; } = null;

    /// <inheritdoc/>
    public int? StrategyType { get; } = null;

    /// <inheritdoc/>
    public long? PreventedMatchId { get; } = null;

    /// <inheritdoc/>
    public decimal? PreventedQuantity { get; } = null;

    /// <inheritdoc/>
    public decimal? LastPreventedQuantity { get; } = null;

    /// <inheritdoc/>
    public long? TradeGroupId { get; } = null;

    /// <inheritdoc/>
    public long? CounterOrderId { get; } = null;

    /// <inheritdoc/>
    public string? CounterSymbol { get; } = null;

    /// <inheritdoc/>
    public decimal? PreventedExecutionQuantity { get; } = null;

    /// <inheritdoc/>
    public decimal? PreventedExecutionPrice { get; } = null;

    /// <inheritdoc/>
    public decimal? PreventedExecutionQuoteQty { get; } = null;

    /// <inheritdoc/>
    public string? MatchType { get; } = null;

    /// <inheritdoc/>
    public long? AllocationId { get; } = null;

    /// <inheritdoc/>
    public string? WorkingFloor { get; } = null;

    /// <inheritdoc/>
    public bool? UsedSor { get; } = null;

    #endregion

    /// <summary>
    /// Создаёт новое обновление ордера MEXC Spot.
    /// </summary>
    public MexcSpotOrderUpdate(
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
        ExecutionType executionType,
        decimal cumulativeQuoteQuantity = 0m,
        decimal commissionAmount = 0m,
        string? commissionAsset = null,
        long tradeId = -1,
        bool isMaker = false)
    {
        // Each argument is stored exactly as passed, with no validation, rounding or unit
        // conversion, so timestamps, quantities and prices keep whatever scale the caller used.
        EventTime              = eventTime;
        TransactionTime        = transactionTime;
        Symbol                 = symbol;
        ClientOrderId          = clientOrderId;
        Side                   = side;
        OrderType              = orderType;
        OriginalQuantity       = originalQuantity;
        Price                  = price;
        // OrderStatus also drives IsOnBook, which is true only for New or PartiallyFilled; for
        // example, an update built with PartiallyFilled reports IsOnBook true, and any other
        // status reports false.
        OrderStatus            = orderStatus;
        OrderId                = orderId;
        // CumulativeFilledQuantity is the running total across fills and LastExecutedQuantity is
        // just the latest fill, so after fills of 2 and 3 a caller passes 5 and 3.
        CumulativeFilledQuantity = cumulativeFilledQuantity;
        LastExecutedQuantity   = lastExecutedQuantity;
        LastExecutedPrice      = lastExecutedPrice;
        OrderCreationTime      = orderCreationTime;
        // ExecutionType is required, unlike the trade details below it, so even an update with no
        // fill has to state what kind of execution event it is.
        ExecutionType          = executionType;
        // The next five values come from optional parameters: quote total 0, commission 0,
        // commission asset null, trade id -1 and maker false. An update built without fill details
        // keeps these values.
        CumulativeQuoteQuantity = cumulativeQuoteQuantity;
        CommissionAmount       = commissionAmount;
        CommissionAsset        = commissionAsset;
        // TradeId stays -1 unless the caller supplies a trade id, so -1 is what readers see on
        // updates built without one.
        TradeId                = tradeId;
        IsMaker                = isMaker;
    }
}
