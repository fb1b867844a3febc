/*
 * Defines futures user-stream data in two layers. Internal DTO classes bind the event's short JSON
 * keys through System.Text.Json attributes and hold numbers as strings. Public immutable models
 * implement the core account, balance, position and execution-report interfaces from values passed
 * to their constructors. The models fill interface members the futures data lacks with fixed
 * values, and derive others, such as free balance or whether an order is on the book, from the
 * stored fields. A separate DTO holds one user trade record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Aster.UsdtFutures.UserData
{
    /// <summary>
    /// The ACCOUNT_UPDATE event as a read-only model with a fixed EventType. The constructor stores
    /// the balance and position lists it receives by reference.
    /// </summary>
    public sealed class AsterFuturesAccountUpdate : IAccountPositionUpdate
    {
        public string EventType => "ACCOUNT_UPDATE";
        public long EventTime { get; }
        /// <summary>
        /// Has no field of its own and reports TransactionTime.
        /// </summary>
        public long LastAccountUpdateTime => TransactionTime;
        public IReadOnlyList<IBalance> Balances { get; }
        public long TransactionTime { get; }
        public string Reason { get; }
        /// <summary>
        /// Keeps the concrete position type for callers. The explicit interface member below
        /// returns this same list object as IReadOnlyList&lt;IPosition&gt; through covariance, so
        /// no second list is built.
        /// </summary>
        public IReadOnlyList<AsterFuturesPositionUpdate> Positions { get; }
        string IAccountPositionUpdate.UpdateReason => Reason;
        IReadOnlyList<IPosition> IAccountPositionUpdate.Positions => Positions;

        public AsterFuturesAccountUpdate(
            long eventTime,
            long transactionTime,
            string reason,
            IReadOnlyList<IBalance> balances,
            IReadOnlyList<AsterFuturesPositionUpdate> positions)
        {
            EventTime = eventTime;
            TransactionTime = transactionTime;
            Reason = reason;
            Balances = balances;
            Positions = positions;
        }
    }

    /// <summary>
    /// A balance entry from the account update. The interface view treats the whole wallet balance
    /// as free: Free and Total both return WalletBalance and Locked is always 0. A wallet balance
    /// of 250.75 therefore reads as Free 250.75, Locked 0, Total 250.75. CrossWalletBalance and
    /// BalanceChange are carried but feed none of these.
    /// </summary>
    public sealed class AsterFuturesBalanceFromUpdate : IBalance
    {
        public string Asset { get; }
        public decimal WalletBalance { get; }
        public decimal CrossWalletBalance { get; }
        public decimal BalanceChange { get; }
        public decimal Free => WalletBalance;
        public decimal Locked => 0m;
        public decimal Total => WalletBalance;

        public AsterFuturesBalanceFromUpdate(
            string asset,
            decimal walletBalance,
            decimal crossWalletBalance,
            decimal balanceChange)
        {
            Asset = asset;
            WalletBalance = walletBalance;
            CrossWalletBalance = crossWalletBalance;
            BalanceChange = balanceChange;
        }
    }

    public sealed class AsterFuturesPositionUpdate : IMarginPosition
    {
        public string Symbol { get; }
        public decimal PositionAmt { get; }
        public decimal EntryPrice { get; }
        public decimal UnrealizedProfit { get; }
        public string PositionSide { get; }
        /// <summary>
        /// The comparison ignores case, so "ISOLATED" or "Isolated" gives true and "cross" gives
        /// false.
        /// </summary>
        public bool Isolated => MarginType.Equals("isolated", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Any nonzero amount counts, so -0.5 is a position just as 0.5 is; only exactly 0 reads as
        /// flat.
        /// </summary>
        public bool HasPosition => PositionAmt != 0;
        public int Leverage => 0;

        public decimal AccumulatedRealized { get; }
        public string MarginType { get; }
        public decimal IsolatedWallet { get; }

        public AsterFuturesPositionUpdate(
            string symbol,
            decimal positionAmt,
            decimal entryPrice,
            decimal accumulatedRealized,
            decimal unrealizedProfit,
            string marginType,
            decimal isolatedWallet,
            string positionSide)
        {
            Symbol = symbol;
            PositionAmt = positionAmt;
            EntryPrice = entryPrice;
            AccumulatedRealized = accumulatedRealized;
            UnrealizedProfit = unrealizedProfit;
            MarginType = marginType;
            IsolatedWallet = isolatedWallet;
            PositionSide = positionSide;
        }
    }

    /// <summary>
    /// The ORDER_TRADE_UPDATE event as an execution report, with constant ExchangeId and EventType.
    /// Interface members this type has no data for return fixed values: 0 for the iceberg and quote
    /// quantities, and -1 for OrderListId. OriginalClientOrderId and RejectReason are empty strings
    /// and self-trade prevention is None. Every nullable member from WorkingTime to UsedSor is
    /// null.
    /// </summary>
    public sealed class AsterFuturesOrderTradeUpdate : IExecutionReport
    {
        public string EventType => "ORDER_TRADE_UPDATE";
        public string ExchangeId => "Aster";
        public long EventTime { get; }
        public string Symbol { get; }
        public string ClientOrderId { get; }
        public OrderSide Side { get; }
        public OrderType OrderType { get; }
        public TimeInForce TimeInForce { get; }
        public decimal OriginalQuantity { get; }
        public decimal Price { get; }
        public decimal StopPrice { get; }
        public decimal IcebergQuantity => 0m;
        public long OrderListId => -1;
        public string OriginalClientOrderId => string.Empty;
        public ExecutionType ExecutionType { get; }
        public OrderStatus OrderStatus { get; }
        public string RejectReason => string.Empty;
        public long OrderId { get; }
        public decimal LastExecutedQuantity { get; }
        public decimal CumulativeFilledQuantity { get; }
        public decimal LastExecutedPrice { get; }
        public decimal CommissionAmount { get; }
        public string CommissionAsset { get; }
        public long TransactionTime { get; }
        public long TradeId { get; }
        public bool IsMaker { get; }
        /// <summary>
        /// Only New and PartiallyFilled count as resting on the book; any other status gives false.
        /// </summary>
        public bool IsOnBook => OrderStatus is OrderStatus.New or OrderStatus.PartiallyFilled;
        /// <summary>
        /// Returns TransactionTime, the only timestamp besides EventTime that the constructor
        /// takes.
        /// </summary>
        public long OrderCreationTime => TransactionTime;
        public decimal CumulativeQuoteQuantity => 0m;
        public decimal LastQuoteQuantity => 0m;
        public decimal QuoteOrderQuantity => 0m;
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
        public decimal AveragePrice { get; }
        public bool IsReduceOnly { get; }
        public string WorkingType { get; }
        public string OriginalOrderType { get; }
        public string PositionSide { get; }
        public bool IsCloseAll { get; }
        public decimal RealizedProfit { get; }
        /// <summary>
        /// Wraps RealizedProfit in a nullable that is never null.
        /// </summary>
        public decimal? RealizedPnl => RealizedProfit;

        /// <summary>
        /// Arguments are positional and several neighbours share a type. Price, averagePrice and
        /// stopPrice are all decimal, as are lastExecutedQuantity, cumulativeFilledQuantity and
        /// lastExecutedPrice, so a swapped pair still compiles but lands in the wrong property.
        /// Note that averagePrice comes before stopPrice and commissionAsset before
        /// commissionAmount.
        /// </summary>
        public AsterFuturesOrderTradeUpdate(
            long eventTime,
            long transactionTime,
            string symbol,
            string clientOrderId,
            OrderSide side,
            OrderType orderType,
            TimeInForce timeInForce,
            decimal originalQuantity,
            decimal price,
            decimal averagePrice,
            decimal stopPrice,
            ExecutionType executionType,
            OrderStatus orderStatus,
            long orderId,
            decimal lastExecutedQuantity,
            decimal cumulativeFilledQuantity,
            decimal lastExecutedPrice,
            string commissionAsset,
            decimal commissionAmount,
            long tradeId,
            bool isMaker,
            bool isReduceOnly,
            string workingType,
            string originalOrderType,
            string positionSide,
            bool isCloseAll,
            decimal realizedProfit)
        {
            EventTime = eventTime;
            TransactionTime = transactionTime;
            Symbol = symbol;
            ClientOrderId = clientOrderId;
            Side = side;
            OrderType = orderType;
            TimeInForce = timeInForce;
            OriginalQuantity = originalQuantity;
            Price = price;
            AveragePrice = averagePrice;
            StopPrice = stopPrice;
            ExecutionType = executionType;
            OrderStatus = orderStatus;
            OrderId = orderId;
            LastExecutedQuantity = lastExecutedQuantity;
            CumulativeFilledQuantity = cumulativeFilledQuantity;
            LastExecutedPrice = lastExecutedPrice;
            CommissionAsset = commissionAsset;
            CommissionAmount = commissionAmount;
            TradeId = tradeId;
            IsMaker = isMaker;
            IsReduceOnly = isReduceOnly;
            WorkingType = workingType;
            OriginalOrderType = originalOrderType;
            PositionSide = positionSide;
            IsCloseAll = isCloseAll;
            RealizedProfit = realizedProfit;
        }
    }
}

namespace TradeSystem.Services.Aster.UsdtFutures.UserData
{
    /// <summary>
    /// Outer JSON envelope of an order-trade event; the order details sit in the nested object
    /// under "o". "E" binds EventTime and "e" binds EventType, which System.Text.Json keeps apart
    /// under its default case-sensitive matching.
    /// </summary>
    internal sealed class AsterFuturesOrderUpdateDto
    {
        [JsonPropertyName("E")]
        public long EventTime { get; set; }

        [JsonPropertyName("T")]
        public long TransactionTime { get; set; }

        [JsonPropertyName("e")]
        public string EventType { get; set; } = string.Empty;

        /// <summary>
        /// Starts as a new object, so Order is not null when the key is absent.
        /// </summary>
        [JsonPropertyName("o")]
        public AsterFuturesOrderDataDto Order { get; set; } = new();
    }

    /// <summary>
    /// Order fields of the event. Several keys differ only in case and bind different fields
    /// ("s"/"S", "x"/"X", "l"/"L", "n"/"N", "t"/"T"). Here "o" is the order type, not the
    /// envelope's nested object, because each class binds its own keys.
    /// </summary>
    internal sealed class AsterFuturesOrderDataDto
    {
        [JsonPropertyName("s")]
        public string Symbol { get; set; } = string.Empty;

        [JsonPropertyName("c")]
        public string ClientOrderId { get; set; } = string.Empty;

        [JsonPropertyName("S")]
        public string Side { get; set; } = string.Empty;

        [JsonPropertyName("o")]
        public string OrderType { get; set; } = string.Empty;

        [JsonPropertyName("f")]
        public string TimeInForce { get; set; } = string.Empty;

        /// <summary>
        /// Quantities and prices stay as strings, each defaulting to "0", so an absent field still
        /// holds a parseable zero rather than null.
        /// </summary>
        [JsonPropertyName("q")]
        public string OriginalQuantity { get; set; } = "0";

        [JsonPropertyName("p")]
        public string OriginalPrice { get; set; } = "0";

        [JsonPropertyName("ap")]
        public string AveragePrice { get; set; } = "0";

        [JsonPropertyName("sp")]
        public string StopPrice { get; set; } = "0";

        [JsonPropertyName("x")]
        public string ExecutionType { get; set; } = string.Empty;

        [JsonPropertyName("X")]
        public string OrderStatus { get; set; } = string.Empty;

        [JsonPropertyName("i")]
        public long OrderId { get; set; }

        [JsonPropertyName("l")]
        public string LastFilledQuantity { get; set; } = "0";

        [JsonPropertyName("z")]
        public string FilledAccumulatedQuantity { get; set; } = "0";

        [JsonPropertyName("L")]
        public string LastFilledPrice { get; set; } = "0";

        /// <summary>
        /// Unlike the numeric strings, CommissionAsset has no default and stays null when the key
        /// is missing.
        /// </summary>
        [JsonPropertyName("N")]
        public string? CommissionAsset { get; set; }

        [JsonPropertyName("n")]
        public string Commission { get; set; } = "0";

        [JsonPropertyName("T")]
        public long OrderTradeTime { get; set; }

        [JsonPropertyName("t")]
        public long TradeId { get; set; }

        [JsonPropertyName("m")]
        public bool IsMaker { get; set; }

        [JsonPropertyName("R")]
        public bool IsReduceOnly { get; set; }

        [JsonPropertyName("wt")]
        public string WorkingType { get; set; } = string.Empty;

        [JsonPropertyName("ot")]
        public string OriginalOrderType { get; set; } = string.Empty;

        [JsonPropertyName("ps")]
        public string PositionSide { get; set; } = string.Empty;

        [JsonPropertyName("cp")]
        public bool IsCloseAll { get; set; }

        /// <summary>
        /// ActivationPrice and CallbackRate are nullable with no default, so they are null unless
        /// the event carries them. "AP" differs from the "ap" average price only in case.
        /// </summary>
        [JsonPropertyName("AP")]
        public string? ActivationPrice { get; set; }

        [JsonPropertyName("cr")]
        public string? CallbackRate { get; set; }

        [JsonPropertyName("rp")]
        public string RealizedProfit { get; set; } = "0";
    }

    /// <summary>
    /// Envelope of the account-update event. "a" holds the nested reason, balance and position
    /// data, which starts as an empty object so it is not null when absent.
    /// </summary>
    internal sealed class AsterFuturesAccountUpdateDto
    {
        [JsonPropertyName("E")]
        public long EventTime { get; set; }

        [JsonPropertyName("T")]
        public long TransactionTime { get; set; }

        [JsonPropertyName("e")]
        public string EventType { get; set; } = string.Empty;

        [JsonPropertyName("a")]
        public AsterFuturesAccountUpdateDataDto Data { get; set; } = new();
    }

    /// <summary>
    /// Balances and Positions start as empty lists, so an update without "B" or "P" yields no
    /// entries instead of null.
    /// </summary>
    internal sealed class AsterFuturesAccountUpdateDataDto
    {
        [JsonPropertyName("m")]
        public string Reason { get; set; } = string.Empty;

        [JsonPropertyName("B")]
        public List<AsterFuturesBalanceUpdateDto> Balances { get; set; } = [];

        [JsonPropertyName("P")]
        public List<AsterFuturesPositionUpdateDto> Positions { get; set; } = [];
    }

    /// <summary>
    /// One balance entry. Its fields follow the parameter order of the
    /// AsterFuturesBalanceFromUpdate constructor, with the three amounts as strings defaulting to
    /// "0".
    /// </summary>
    internal sealed class AsterFuturesBalanceUpdateDto
    {
        [JsonPropertyName("a")]
        public string Asset { get; set; } = string.Empty;

        [JsonPropertyName("wb")]
        public string WalletBalance { get; set; } = "0";

        [JsonPropertyName("cw")]
        public string CrossWalletBalance { get; set; } = "0";

        [JsonPropertyName("bc")]
        public string BalanceChange { get; set; } = "0";
    }

    /// <summary>
    /// One position entry. Its fields follow the AsterFuturesPositionUpdate constructor's
    /// parameters in the same order. Amounts are strings defaulting to "0", and MarginType defaults
    /// to an empty string, which would make Isolated false.
    /// </summary>
    internal sealed class AsterFuturesPositionUpdateDto
    {
        [JsonPropertyName("s")]
        public string Symbol { get; set; } = string.Empty;

        [JsonPropertyName("pa")]
        public string PositionAmount { get; set; } = "0";

        [JsonPropertyName("ep")]
        public string EntryPrice { get; set; } = "0";

        /// <summary>
        /// Here "cr" binds AccumulatedRealized, while in the order DTO it binds CallbackRate; keys
        /// are resolved per class.
        /// </summary>
        [JsonPropertyName("cr")]
        public string AccumulatedRealized { get; set; } = "0";

        [JsonPropertyName("up")]
        public string UnrealizedProfit { get; set; } = "0";

        [JsonPropertyName("mt")]
        public string MarginType { get; set; } = string.Empty;

        [JsonPropertyName("iw")]
        public string IsolatedWallet { get; set; } = "0";

        [JsonPropertyName("ps")]
        public string PositionSide { get; set; } = string.Empty;
    }

    /// <summary>
    /// One trade record with spelled-out JSON names rather than the short stream keys. Its numbers
    /// are strings defaulting to "0".
    /// </summary>
    internal sealed class AsterFuturesUserTradeDto
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("orderId")]
        public long OrderId { get; set; }

        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = string.Empty;

        [JsonPropertyName("side")]
        public string Side { get; set; } = string.Empty;

        [JsonPropertyName("price")]
        public string Price { get; set; } = "0";

        [JsonPropertyName("qty")]
        public string Quantity { get; set; } = "0";

        [JsonPropertyName("realizedPnl")]
        public string RealizedPnl { get; set; } = "0";

        [JsonPropertyName("quoteQty")]
        public string QuoteQty { get; set; } = "0";

        [JsonPropertyName("commission")]
        public string Commission { get; set; } = "0";

        [JsonPropertyName("commissionAsset")]
        public string CommissionAsset { get; set; } = string.Empty;

        [JsonPropertyName("time")]
        public long Time { get; set; }

        [JsonPropertyName("maker")]
        public bool Maker { get; set; }

        [JsonPropertyName("buyer")]
        public bool Buyer { get; set; }

        /// <summary>
        /// Defaults to "BOTH" when the record omits positionSide, unlike the empty-string defaults
        /// of the stream DTOs.
        /// </summary>
        [JsonPropertyName("positionSide")]
        public string PositionSide { get; set; } = "BOTH";
    }
}
