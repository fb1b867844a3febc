/*
 * Adapts one Gate.io order or trade event to IExecutionReport. Positional values are renamed onto
 * the interface members. Members Gate.io does not supply return fixed zero, empty, None or null
 * values. The ClientOrderId and CommissionAsset properties replace the record's generated ones, so
 * a null argument becomes an empty string.
 */
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.GateIo.Common.UserData
{
    /// <summary>
    /// Отчёт об исполнении GateIo (каналы <c>*.orders</c>, <c>*.usertrades</c>, условные ордера)
    /// в форме <see cref="IExecutionReport"/>. Поля, которых GateIo не выдаёт, — нейтральные значения.
    /// </summary>
    public sealed record GateIoExecutionReport(
        string EventType,
        long EventTimeMs,
        long TransactionTimeMs,
        long OrderCreateTimeMs,
        string Symbol,
        string? ClientOrderId,
        OrderSide Side,
        OrderType Type,
        TimeInForce TimeInForce,
        decimal OrderQuantity,
        decimal OrderPrice,
        OrderStatus Status,
        ExecutionType ExecutionType,
        long OrderId,
        decimal LastQuantity,
        decimal CumulativeQuantity,
        decimal LastPrice,
        decimal LastQuoteQuantity,
        decimal CommissionAmount,
        string? CommissionAsset,
        bool OrderIsWorking,
        long TradeId,
        bool IsMaker,
        decimal? RealizedProfit,
        string ExecutionMethod,
        decimal StopPrice) : IExecutionReport
    {
        public string ExchangeId => GateIoExchange.Id;
        public long EventTime => EventTimeMs;
        /// <summary>
        /// The initializer reads the constructor parameter, so the property is never null even when
        /// the event had no client order id.
        /// </summary>
        public string ClientOrderId { get; } = ClientOrderId ?? string.Empty;
        public string CommissionAsset { get; } = CommissionAsset ?? string.Empty;

        /// <summary>
        /// Каналы <c>*.usertrades</c> присылают каждую сделку отдельным событием; отчёты каналов
        /// ордеров несут только накопленное состояние ордера и отдельной сделкой не считаются.
        /// </summary>
        public bool IsStandaloneFill => EventType.EndsWith(".usertrades", StringComparison.Ordinal);

        public OrderType OrderType => Type;
        public OrderStatus OrderStatus => Status;
        public decimal OriginalQuantity => OrderQuantity;
        public decimal Price => OrderPrice;
        /// <summary>
        /// Each member from here to RejectReason is a constant and does not depend on the event.
        /// </summary>
        public decimal IcebergQuantity => 0m;
        public long OrderListId => -1;
        public string OriginalClientOrderId => string.Empty;
        public string RejectReason => string.Empty;
        public decimal LastExecutedQuantity => LastQuantity;
        public decimal CumulativeFilledQuantity => CumulativeQuantity;
        public decimal LastExecutedPrice => LastPrice;
        public long TransactionTime => TransactionTimeMs;
        public bool IsOnBook => OrderIsWorking;
        public long OrderCreationTime => OrderCreateTimeMs;
        /// <summary>
        /// Constant zero; it is not built up from LastQuoteQuantity across fills.
        /// </summary>
        public decimal CumulativeQuoteQuantity => 0m;
        public decimal QuoteOrderQuantity => 0m;
        public decimal? RealizedPnl => RealizedProfit;
        /// <summary>
        /// Every member from here down is a constant None or null.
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
    }
}
