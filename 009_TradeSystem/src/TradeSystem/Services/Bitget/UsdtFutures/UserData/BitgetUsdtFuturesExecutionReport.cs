/*
 * Immutable IExecutionReport for Bitget USDT-futures order events. The constructor copies the
 * mapped values into get-only properties, and every member outside that list is a constant or
 * derived on read. Consumers reading through the shared interface therefore always see a zero stop
 * price, GTC time-in-force, an empty reject reason and null extras for these events.
 */
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Bitget.UsdtFutures.UserData;

/// <summary>
/// Immutable execution report for one USDT-futures order event (normal or plan order). Fields the
/// source does not carry are fixed defaults, as in the spot report.
/// </summary>
public sealed class BitgetUsdtFuturesExecutionReport : IExecutionReport
{
    /// <summary>
    /// Fixed for every report; the kind of event lives in ExecutionType and OrderStatus instead.
    /// </summary>
    public string EventType => "ORDER_TRADE_UPDATE";
    public long EventTime { get; }
    public string ExchangeId => ExchangeIds.Bitget;
    public string Symbol { get; }
    public string ClientOrderId { get; }
    public OrderSide Side { get; }
    public OrderType OrderType { get; }
    public decimal OriginalQuantity { get; }
    public decimal Price { get; }
    /// <summary>
    /// Always zero, even for plan orders, so a trigger price is never exposed through this
    /// property.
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
    /// Always GTC, whatever time-in-force the order was placed with.
    /// </summary>
    public TimeInForce TimeInForce => TimeInForce.GTC;
    public string RejectReason => string.Empty;
    public string OriginalClientOrderId => string.Empty;
    public decimal IcebergQuantity => decimal.Zero;
    public long OrderListId => -1;
    /// <summary>
    /// Computed on each read from OrderStatus: New or PartiallyFilled gives true, and any other
    /// status gives false.
    /// </summary>
    public bool IsOnBook => OrderStatus is OrderStatus.New or OrderStatus.PartiallyFilled;
    public SelfTradePreventionMode SelfTradePreventionMode => SelfTradePreventionMode.None;
    /// <summary>
    /// This and every nullable member below are always null; this report fills none of them.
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
    /// Stores values as given, with no range or null checks, so callers must pass
    /// already-normalised data. The notional is the order's quote quantity.
    /// </summary>
    public BitgetUsdtFuturesExecutionReport(
        long eventTimeMs,
        long txTimeMs,
        long orderCreationTimeMs,
        string symbol,
        string clientOrderId,
        OrderSide side,
        OrderType orderType,
        decimal orderQuantity,
        decimal orderPrice,
        OrderStatus orderStatus,
        ExecutionType executionType,
        long exchangeOrderId,
        decimal filledQuantity,
        decimal cumulativeQuoteQuantity,
        decimal lastFilledQuantity,
        decimal lastFilledPrice,
        decimal lastFilledQuoteQuantity,
        decimal notionalQuantity,
        long tradeId,
        bool isMaker,
        decimal commission,
        string? commissionAsset)
    {
        EventTime = eventTimeMs;
        TransactionTime = txTimeMs;
        OrderCreationTime = orderCreationTimeMs;
        Symbol = symbol;
        ClientOrderId = clientOrderId;
        Side = side;
        OrderType = orderType;
        OriginalQuantity = orderQuantity;
        Price = orderPrice;
        OrderStatus = orderStatus;
        ExecutionType = executionType;
        OrderId = exchangeOrderId;
        CumulativeFilledQuantity = filledQuantity;
        // LastExecuted values describe only the latest fill, while CumulativeFilledQuantity is the
        // running total: if the caller passes fills of 2 then 3 with the running total, the second
        // report has LastExecutedQuantity 3 and CumulativeFilledQuantity 5.
        LastExecutedQuantity = lastFilledQuantity;
        LastExecutedPrice = lastFilledPrice;
        CumulativeQuoteQuantity = cumulativeQuoteQuantity;
        LastQuoteQuantity = lastFilledQuoteQuantity;
        // The notional argument becomes QuoteOrderQuantity, the order's overall quote amount, kept
        // apart from CumulativeQuoteQuantity and LastQuoteQuantity, which come from the fill
        // arguments.
        QuoteOrderQuantity = notionalQuantity;
        TradeId = tradeId;
        IsMaker = isMaker;
        CommissionAmount = commission;
        // A null asset becomes an empty string, so CommissionAsset is never null.
        CommissionAsset = commissionAsset ?? string.Empty;
    }
}
