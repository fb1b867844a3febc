/*
 * Converts the raw DTOs from the Aster futures user-data stream and trade-history endpoint into
 * core model objects. An order update becomes AsterFuturesOrderTradeUpdate, and an account update
 * becomes AsterFuturesAccountUpdate holding balance and position lists. A sequence of trade DTOs
 * becomes a list of AsterFuturesUserTrade. Numeric fields arrive as strings and go through
 * AsterJson.ParseDecimal; enum-like strings go through the Parse* helpers, which match
 * case-insensitively and return a default for unknown values. The stream service calls both Map
 * overloads for each WebSocket message, and the history service calls MapTrades on REST results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Aster.Common;

namespace TradeSystem.Services.Aster.UsdtFutures.UserData
{
    /// <summary>
    /// Маппинг сырых DTO USER_DATA фьючерсов Aster → типизированные модели ядра.
    /// </summary>
    internal static class AsterFuturesUserDataMapper
    {
        /// <summary>
        /// Flattens the nested order object into one record. It returns null only for a null DTO,
        /// and the caller then drops the message.
        /// </summary>
        public static AsterFuturesOrderTradeUpdate? Map(AsterFuturesOrderUpdateDto dto)
        {
            if (dto == null) return null;
            var o = dto.Order;

            // Price comes from the order's original price, while lastExecutedPrice and
            // averagePrice carry fill prices. Side, type, time in force, execution type and status
            // are normalized to enums; workingType, originalOrderType and positionSide pass
            // through as raw strings.
            return new AsterFuturesOrderTradeUpdate(
                eventTime: dto.EventTime,
                transactionTime: dto.TransactionTime,
                symbol: o.Symbol,
                clientOrderId: o.ClientOrderId,
                side: ParseSide(o.Side),
                orderType: ParseOrderType(o.OrderType),
                timeInForce: ParseTimeInForce(o.TimeInForce),
                originalQuantity: AsterJson.ParseDecimal(o.OriginalQuantity),
                price: AsterJson.ParseDecimal(o.OriginalPrice),
                averagePrice: AsterJson.ParseDecimal(o.AveragePrice),
                stopPrice: AsterJson.ParseDecimal(o.StopPrice),
                executionType: ParseExecutionType(o.ExecutionType),
                orderStatus: ParseOrderStatus(o.OrderStatus),
                orderId: o.OrderId,
                lastExecutedQuantity: AsterJson.ParseDecimal(o.LastFilledQuantity),
                cumulativeFilledQuantity: AsterJson.ParseDecimal(o.FilledAccumulatedQuantity),
                lastExecutedPrice: AsterJson.ParseDecimal(o.LastFilledPrice),
                commissionAsset: o.CommissionAsset,
                commissionAmount: AsterJson.ParseDecimal(o.Commission),
                tradeId: o.TradeId,
                isMaker: o.IsMaker,
                isReduceOnly: o.IsReduceOnly,
                workingType: o.WorkingType,
                originalOrderType: o.OriginalOrderType,
                positionSide: o.PositionSide,
                isCloseAll: o.IsCloseAll,
                realizedProfit: AsterJson.ParseDecimal(o.RealizedProfit));
        }

        /// <summary>
        /// Builds the balance and position lists eagerly with ToList, so the update holds
        /// materialized lists rather than lazy queries over the DTO.
        /// </summary>
        public static AsterFuturesAccountUpdate? Map(AsterFuturesAccountUpdateDto dto)
        {
            if (dto == null) return null;

            // Projects explicitly to IBalance so the list is typed against the core interface that
            // AsterFuturesAccountUpdate receives.
            var balances = dto.Data.Balances
                .Select<AsterFuturesBalanceUpdateDto, IBalance>(b => new AsterFuturesBalanceFromUpdate(
                    asset: b.Asset,
                    walletBalance: AsterJson.ParseDecimal(b.WalletBalance),
                    crossWalletBalance: AsterJson.ParseDecimal(b.CrossWalletBalance),
                    balanceChange: AsterJson.ParseDecimal(b.BalanceChange)))
                .ToList();

            var positions = dto.Data.Positions
                .Select(p => new AsterFuturesPositionUpdate(
                    symbol: p.Symbol,
                    positionAmt: AsterJson.ParseDecimal(p.PositionAmount),
                    entryPrice: AsterJson.ParseDecimal(p.EntryPrice),
                    accumulatedRealized: AsterJson.ParseDecimal(p.AccumulatedRealized),
                    unrealizedProfit: AsterJson.ParseDecimal(p.UnrealizedProfit),
                    marginType: p.MarginType,
                    isolatedWallet: AsterJson.ParseDecimal(p.IsolatedWallet),
                    positionSide: p.PositionSide))
                .ToList();

            // Reason is copied as the raw string from the payload.
            return new AsterFuturesAccountUpdate(
                dto.EventTime, dto.TransactionTime, dto.Data.Reason, balances, positions);
        }

        /// <summary>
        /// Maps trades in the order given; the history service sorts them by trade id before
        /// calling, so its output is ascending by id. When the side string is not BUY or SELL, the
        /// buyer flag decides the side.
        /// </summary>
        public static IReadOnlyList<IUserTrade> MapTrades(IEnumerable<AsterFuturesUserTradeDto> dtos) =>
            dtos.Select(dto => (IUserTrade)new AsterFuturesUserTrade(
                    symbol: dto.Symbol,
                    tradeId: dto.Id,
                    orderId: dto.OrderId,
                    side: ParseSide(dto.Side, dto.Buyer),
                    price: AsterJson.ParseDecimal(dto.Price),
                    quantity: AsterJson.ParseDecimal(dto.Quantity),
                    realizedPnl: AsterJson.ParseDecimal(dto.RealizedPnl),
                    commission: AsterJson.ParseDecimal(dto.Commission),
                    commissionAsset: dto.CommissionAsset,
                    time: dto.Time,
                    isMaker: dto.Maker,
                    positionSide: dto.PositionSide))
                .ToList();

        /// <summary>
        /// Matches BUY or SELL in any letter case; anything else uses the fallback, where false
        /// gives Sell and both true and null give Buy. Examples: ("sell") gives Sell, ("", false)
        /// gives Sell, ("x") gives Buy.
        /// </summary>
        public static OrderSide ParseSide(string value, bool? buyerFallback = null) => value.ToUpperInvariant() switch
        {
            "BUY" => OrderSide.Buy,
            "SELL" => OrderSide.Sell,
            _ => buyerFallback == false ? OrderSide.Sell : OrderSide.Buy,
        };

        /// <summary>
        /// Collapses exchange order types into core categories: STOP and STOP_MARKET both become
        /// StopLoss, and TAKE_PROFIT and TAKE_PROFIT_MARKET both become TakeProfit. An unrecognized
        /// type becomes Limit.
        /// </summary>
        public static OrderType ParseOrderType(string value) => value.ToUpperInvariant() switch
        {
            "LIMIT" => OrderType.Limit,
            "MARKET" => OrderType.Market,
            "STOP" => OrderType.StopLoss,
            "STOP_MARKET" => OrderType.StopLoss,
            "TAKE_PROFIT" => OrderType.TakeProfit,
            "TAKE_PROFIT_MARKET" => OrderType.TakeProfit,
            "TRAILING_STOP_MARKET" => OrderType.TrailingStopMarket,
            "LIQUIDATION" => OrderType.Liquidation,
            _ => OrderType.Limit,
        };

        /// <summary>
        /// Unknown values default to GTC.
        /// </summary>
        public static TimeInForce ParseTimeInForce(string value) => value.ToUpperInvariant() switch
        {
            "GTC" => TimeInForce.GTC,
            "IOC" => TimeInForce.IOC,
            "FOK" => TimeInForce.FOK,
            "GTX" => TimeInForce.GTX,
            _ => TimeInForce.GTC,
        };

        /// <summary>
        /// Unknown execution types default to New.
        /// </summary>
        public static ExecutionType ParseExecutionType(string value) => value.ToUpperInvariant() switch
        {
            "NEW" => ExecutionType.New,
            "CANCELED" => ExecutionType.Canceled,
            "REPLACED" => ExecutionType.Replaced,
            "REJECTED" => ExecutionType.Rejected,
            "TRADE" => ExecutionType.Trade,
            "EXPIRED" => ExecutionType.Expired,
            "AMENDMENT" => ExecutionType.Amendment,
            "CALCULATED" => ExecutionType.Calculated,
            _ => ExecutionType.New,
        };

        /// <summary>
        /// NEW_INSURANCE and NEW_ADL are reported as Filled, so consumers see them as completed
        /// orders; unknown statuses default to New.
        /// </summary>
        public static OrderStatus ParseOrderStatus(string value) => value.ToUpperInvariant() switch
        {
            "NEW" => OrderStatus.New,
            "PARTIALLY_FILLED" => OrderStatus.PartiallyFilled,
            "FILLED" => OrderStatus.Filled,
            "CANCELED" => OrderStatus.Canceled,
            "REJECTED" => OrderStatus.Rejected,
            "EXPIRED" => OrderStatus.Expired,
            "NEW_INSURANCE" => OrderStatus.Filled,
            "NEW_ADL" => OrderStatus.Filled,
            _ => OrderStatus.New,
        };
    }

    /// <summary>
    /// Immutable trade record produced by MapTrades; every value is set once in the constructor.
    /// Ids and Time stay as the raw longs from the DTO.
    /// </summary>
    public sealed class AsterFuturesUserTrade : IUserTrade
    {
        public string     Symbol          { get; }
        public long       TradeId         { get; }
        public long       OrderId         { get; }
        public OrderSide  Side            { get; }
        public decimal    Price           { get; }
        public decimal    Quantity        { get; }
        public decimal    RealizedPnl     { get; }
        public decimal    Commission      { get; }
        public string     CommissionAsset { get; }
        public long       Time            { get; }
        public bool       IsMaker         { get; }
        public string     PositionSide    { get; }

        public AsterFuturesUserTrade(string symbol, long tradeId, long orderId, OrderSide side,
            decimal price, decimal quantity, decimal realizedPnl,
            decimal commission, string commissionAsset, long time, bool isMaker,
            string positionSide)
        {
            Symbol = symbol; TradeId = tradeId; OrderId = orderId; Side = side;
            Price = price; Quantity = quantity; RealizedPnl = realizedPnl;
            Commission = commission; CommissionAsset = commissionAsset;
            Time = time; IsMaker = isMaker; PositionSide = positionSide;
        }
    }
}
