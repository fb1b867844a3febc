/*
 * Converts one spot order websocket payload into a BingXSpotExecutionReport for the stream
 * service. Map rejects payloads without a symbol or a positive order id, parses numeric strings
 * through a helper that yields 0 on failure, and translates side, order type, status and execution
 * type strings into core enums, ignoring case and falling back to a default for any unknown value.
 */
using System;
using System.Globalization;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Spot.UserData.Dto;

namespace TradeSystem.Services.BingX.Spot.UserData.Mapping
{
    internal static class BingXSpotOrderWsMapper
    {
        public static BingXSpotExecutionReport? Map(BingXSpotOrderWsData data)
        {
            // Returning null makes the stream service drop the frame.
            if (string.IsNullOrEmpty(data.Symbol) || data.OrderId <= 0)
            {
                return null;
            }

            // Only "SELL", in any case, gives Sell; "BUY", null or any other value gives Buy.
            var side = string.Equals(data.Side, "SELL", StringComparison.OrdinalIgnoreCase)
                ? OrderSide.Sell
                : OrderSide.Buy;

            var originalQuantity = Parse(data.OriginalQuantity);
            var cumulativeQuantity = Parse(data.CumulativeFilledQuantity);

            // Если исходный объём пришёл нулевым, а исполненный (`cumQty`) больше нуля,
            // берём cumQty как оценку объёма ордера.
            if (originalQuantity == 0m && cumulativeQuantity > 0m)
            {
                // For example, origQty "0" with cumQty "0.5" reports an original quantity of 0.5;
                // an unparseable origQty also counts as 0 here.
                originalQuantity = cumulativeQuantity;
            }

            // Transaction time falls back to event time when the trade time is 0 or less, IsMaker
            // defaults to false when absent, commission is made non-negative, and an empty
            // commission asset becomes null.
            return new BingXSpotExecutionReport(
                eventTime: data.EventTime,
                transactionTime: data.TradeTime > 0 ? data.TradeTime : data.EventTime,
                symbol: data.Symbol,
                side: side,
                orderType: MapOrderType(data.OrderType),
                originalQuantity: originalQuantity,
                price: Parse(data.Price),
                orderStatus: MapOrderStatus(data.OrderStatus),
                executionType: MapExecutionType(data.ExecutionType),
                orderId: data.OrderId,
                cumulativeFilledQuantity: cumulativeQuantity,
                lastExecutedQuantity: Parse(data.LastExecutedQuantity),
                lastExecutedPrice: Parse(data.LastExecutedPrice),
                cumulativeQuoteQuantity: Parse(data.CumulativeQuoteQuantity),
                quoteOrderQuantity: Parse(data.QuoteOrderQuantity),
                isMaker: data.IsMaker ?? false,
                commissionAmount: Math.Abs(Parse(data.Commission)),
                commissionAsset: string.IsNullOrEmpty(data.CommissionAsset) ? null : data.CommissionAsset,
                clientOrderId: data.ClientOrderId);
        }

        /// <summary>
        /// Null or unknown types map to Limit; the TAKE_STOP_* and TRIGGER_* names map to the same
        /// stop-loss pair, split into market and limit.
        /// </summary>
        private static OrderType MapOrderType(string? type)
        {
            return type?.ToUpperInvariant() switch
            {
                "MARKET"              => OrderType.Market,
                "LIMIT"               => OrderType.Limit,
                "TAKE_STOP_MARKET"    => OrderType.StopLoss,
                "TAKE_STOP_LIMIT"     => OrderType.StopLossLimit,
                // BingX Spot пишет STOP-семейство как TRIGGER_*; классифицируем в общие типы ядра.
                "TRIGGER_MARKET"      => OrderType.StopLoss,
                "TRIGGER_LIMIT"       => OrderType.StopLossLimit,
                _                     => OrderType.Limit
            };
        }

        /// <summary>
        /// PENDING counts as New, and any null or unknown status also becomes New.
        /// </summary>
        private static OrderStatus MapOrderStatus(string? status)
        {
            return status?.ToUpperInvariant() switch
            {
                "NEW"                => OrderStatus.New,
                "PENDING"            => OrderStatus.New,
                "PARTIALLY_FILLED"   => OrderStatus.PartiallyFilled,
                "FILLED"             => OrderStatus.Filled,
                "CANCELED"           => OrderStatus.Canceled,
                "EXPIRED"            => OrderStatus.Expired,
                // BingX Spot описывает отказ как "FAILED" — классифицируем как отказ биржи.
                "FAILED"             => OrderStatus.Rejected,
                _                    => OrderStatus.New
            };
        }

        /// <summary>
        /// Only four execution types are recognized; anything else, including null, is reported as
        /// New.
        /// </summary>
        private static ExecutionType MapExecutionType(string? type)
        {
            return type?.ToUpperInvariant() switch
            {
                "NEW"      => ExecutionType.New,
                "TRADE"    => ExecutionType.Trade,
                "CANCELED" => ExecutionType.Canceled,
                "EXPIRED"  => ExecutionType.Expired,
                _          => ExecutionType.New
            };
        }

        /// <summary>
        /// NumberStyles.Any with the invariant culture accepts forms such as "1,000.5" or "1e-3";
        /// null or unparseable text yields 0m.
        /// </summary>
        private static decimal Parse(string? value) =>
            decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }
}
