/*
 * Wraps one spot fill from the myTrades REST response as an immutable core trade. FromDto
 * validates the DTO and parses its text price and quantity into decimals; realized PnL is always
 * zero and position side is always null for spot.
 */
using System;
using System.Globalization;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Common.UserData;
using TradeSystem.Services.BingX.Spot.UserData.Dto;

namespace TradeSystem.Services.BingX.Spot.UserData
{
    /// <summary>
    /// Неизменяемый DTO для элемента истории сделок BingX Spot.
    /// PositionSide — Spot-схема BingX, позиционной стороны нет.
    /// </summary>
    public sealed class BingXSpotUserTrade : IUserTrade
    {
        public string Symbol { get; }
        public long TradeId { get; }
        public long OrderId { get; }
        public OrderSide Side { get; }
        public decimal Price { get; }
        public decimal Quantity { get; }
        public decimal RealizedPnl => 0m;
        public decimal Commission { get; }
        public string CommissionAsset { get; }
        public long Time { get; }
        public bool IsMaker { get; }
        public string? PositionSide => null;

        private BingXSpotUserTrade(
            string symbol, long tradeId, long orderId, OrderSide side,
            decimal price, decimal quantity, decimal commission, string commissionAsset,
            long time, bool isMaker)
        {
            Symbol          = symbol;
            TradeId         = tradeId;
            OrderId         = orderId;
            Side            = side;
            Price           = price;
            Quantity        = quantity;
            Commission      = commission;
            CommissionAsset = commissionAsset;
            Time            = time;
            IsMaker         = isMaker;
        }

        /// <summary>
        /// Создание из DTO. Возвращает null, если обязательные поля отсутствуют.
        /// </summary>
        public static BingXSpotUserTrade? FromDto(BingXSpotFillDto dto)
        {
            // A fill without symbol or with id 0 or below yields null, and the history service
            // skips it.
            if (string.IsNullOrEmpty(dto.Symbol) || dto.Id <= 0)
            {
                return null;
            }

            // isBuyer true gives Buy, false gives Sell; commission is stored as its absolute
            // value, so -0.0012 becomes 0.0012, and a null commission asset becomes an empty
            // string.
            return new BingXSpotUserTrade(
                symbol: dto.Symbol,
                tradeId: dto.Id,
                orderId: dto.OrderId,
                side: dto.IsBuyer ? OrderSide.Buy : OrderSide.Sell,
                price: Parse(dto.Price),
                quantity: Parse(dto.Qty),
                commission: Math.Abs(dto.Commission),
                commissionAsset: dto.CommissionAsset ?? string.Empty,
                time: dto.Time,
                isMaker: dto.IsMaker);
        }

        /// <summary>
        /// Null or unparseable text yields 0 instead of throwing, so a price of "abc" becomes 0;
        /// the invariant culture makes "1234.5" parse the same under any machine locale.
        /// </summary>
        private static decimal Parse(string value)
            => decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }
}
