/*
 * Holds one KuCoin order event as an IExecutionReport. Values arrive through the constructor and
 * stay fixed, and members that KuCoin events don't carry return fixed defaults. RawEvent and
 * IsMatch let consumers tell a standalone trade (match) from status events that repeat fills
 * already reported.
 */
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.KuCoin.Common.UserData;

/// <summary>
/// Событие ордера из приватных топиков KuCoin (tradeOrdersV2, advancedOrders, contractMarket/tradeOrders).
/// <see cref="RawEvent"/> — исходный тип события биржи (для логов); событие match — отдельная сделка.
/// </summary>
public sealed class KuCoinExecutionReport : IExecutionReport
{
    /// <summary>
    /// Arguments are positional and many share a type, so swapping two decimals or longs compiles
    /// silently. rawEvent, stopPrice and isMatch are optional and default to the event type, 0 and
    /// false.
    /// </summary>
    public KuCoinExecutionReport(
        string eventType,
        long eventTime,
        long transactionTime,
        long orderCreationTime,
        string symbol,
        string clientOrderId,
        OrderSide side,
        OrderType orderType,
        TimeInForce timeInForce,
        decimal originalQuantity,
        decimal price,
        OrderStatus orderStatus,
        ExecutionType executionType,
        long orderId,
        decimal cumulativeFilledQuantity,
        decimal lastExecutedQuantity,
        decimal lastExecutedPrice,
        decimal lastQuoteQuantity,
        decimal commissionAmount,
        string? commissionAsset,
        bool isMaker,
        long tradeId,
        decimal? realizedPnl,
        string? rawEvent = null,
        decimal stopPrice = 0m,
        bool isMatch = false)
    {
        EventType = eventType;
        EventTime = eventTime;
        TransactionTime = transactionTime;
        OrderCreationTime = orderCreationTime;
        Symbol = symbol;
        ClientOrderId = clientOrderId;
        Side = side;
        OrderType = orderType;
        TimeInForce = timeInForce;
        OriginalQuantity = originalQuantity;
        Price = price;
        OrderStatus = orderStatus;
        ExecutionType = executionType;
        OrderId = orderId;
        CumulativeFilledQuantity = cumulativeFilledQuantity;
        LastExecutedQuantity = lastExecutedQuantity;
        LastExecutedPrice = lastExecutedPrice;
        LastQuoteQuantity = lastQuoteQuantity;
        CommissionAmount = commissionAmount;
        // A null commission asset becomes an empty string, so the property is never null.
        CommissionAsset = commissionAsset ?? string.Empty;
        IsMaker = isMaker;
        TradeId = tradeId;
        RealizedPnl = realizedPnl;
        // When no raw event is given, RawEvent repeats the event type.
        RawEvent = rawEvent ?? eventType;
        StopPrice = stopPrice;
        // Consumers should count fill quantities only where this flag is true, through
        // IsStandaloneFill.
        IsMatch = isMatch;
    }

    /// <summary>
    /// The exchange id comes from KuCoinExchange.Id rather than from a constructor argument.
    /// </summary>
    public string ExchangeId => KuCoinExchange.Id;
    public string EventType { get; }
    public long EventTime { get; }
    public long TransactionTime { get; }
    public long OrderCreationTime { get; }
    public string Symbol { get; }
    public string ClientOrderId { get; }
    public OrderSide Side { get; }
    public OrderType OrderType { get; }
    public TimeInForce TimeInForce { get; }
    public decimal OriginalQuantity { get; }
    public decimal Price { get; }
    public decimal StopPrice { get; }
    public OrderStatus OrderStatus { get; }
    public ExecutionType ExecutionType { get; }
    public long OrderId { get; }
    public decimal CumulativeFilledQuantity { get; }
    public decimal LastExecutedQuantity { get; }
    public decimal LastExecutedPrice { get; }
    public decimal LastQuoteQuantity { get; }
    public decimal CommissionAmount { get; }
    public string CommissionAsset { get; }
    public bool IsMaker { get; }
    public long TradeId { get; }
    public decimal? RealizedPnl { get; }

    /// <summary>Исходный тип события биржи, например "match/open" или "stop/open".</summary>
    public string RawEvent { get; }

    /// <summary>Событие match: сделка, о которой биржа сообщает один раз.</summary>
    public bool IsMatch { get; }

    /// <summary>Только match — отдельная сделка; filled/canceled повторяют уже сообщённое.</summary>
    public bool IsStandaloneFill => IsMatch;

    /// <summary>Ордер стоит в стакане, пока он новый или исполнен частично.</summary>
    public bool IsOnBook => OrderStatus is OrderStatus.New or OrderStatus.PartiallyFilled;

    /// <summary>
    /// KuCoin order events give none of the values below. They return 0, -1, an empty string, None
    /// or null so the interface is fully implemented.
    /// </summary>
    public decimal CumulativeQuoteQuantity => 0m;
    public decimal QuoteOrderQuantity => 0m;
    public decimal IcebergQuantity => 0m;
    public long OrderListId => -1;
    public string OriginalClientOrderId => string.Empty;
    public string RejectReason => string.Empty;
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
}
