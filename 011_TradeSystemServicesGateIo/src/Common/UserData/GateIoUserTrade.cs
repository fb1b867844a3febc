/*
 * Holds one GateIo user trade as read-only values passed to the constructor. RealizedPnl is fixed
 * at zero and PositionSide at null, whatever the input.
 */
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.GateIo.Common.UserData
{
    /// <summary>
    /// Неизменяемое значение сделки пользователя GateIo.
    /// </summary>
    public sealed class GateIoUserTrade : IUserTrade
    {
        /// <summary>
        /// Every argument is stored as given, with no checks. commissionAsset may be null.
        /// </summary>
        public GateIoUserTrade(string symbol, long tradeId, long orderId, OrderSide side, decimal price,
            decimal quantity, decimal commission, string? commissionAsset, long time, bool isMaker)
        {
            Symbol = symbol;
            TradeId = tradeId;
            OrderId = orderId;
            Side = side;
            Price = price;
            Quantity = quantity;
            Commission = commission;
            CommissionAsset = commissionAsset;
            Time = time;
            IsMaker = isMaker;
        }

        public string Symbol { get; }
        public long TradeId { get; }
        public long OrderId { get; }
        public OrderSide Side { get; }
        public decimal Price { get; }
        public decimal Quantity { get; }
        /// <summary>
        /// There is no constructor parameter for this value, so it is always zero.
        /// </summary>
        public decimal RealizedPnl => decimal.Zero;
        public decimal Commission { get; }
        public string? CommissionAsset { get; }
        public long Time { get; }
        public bool IsMaker { get; }
        /// <summary>Сторона позиции у сделок GateIo не задаётся.</summary>
        public string? PositionSide => null;
    }
}
