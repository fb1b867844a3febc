/*
 * Holds one spot fill as an immutable IUserTrade. The constructor copies every argument into a
 * readonly field, and each property returns its field. RealizedPnl and PositionSide are fixed at
 * zero and null, because spot trades have neither.
 */
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace Balances
{
    /// <summary>
    /// MapFill in the trade history service builds these only after it has dropped fills with a
    /// non-positive price or quantity and made the commission non-negative.
    /// </summary>
    internal sealed class SpotUserTrade : IUserTrade
    {
        private readonly string _symbol;
        private readonly long _tradeId;
        private readonly long _orderId;
        private readonly OrderSide _side;
        private readonly decimal _price;
        private readonly decimal _quantity;
        private readonly decimal _commission;
        private readonly string _commissionAsset;
        private readonly long _time;
        private readonly bool _isMaker;

        public string Symbol => _symbol;
        public long TradeId => _tradeId;
        public long OrderId => _orderId;
        public OrderSide Side => _side;
        public decimal Price => _price;
        public decimal Quantity => _quantity;

        // 현물에는 실현손익 개념이 없음
        public decimal RealizedPnl => 0m;

        public decimal Commission => _commission;
        public string CommissionAsset => _commissionAsset;
        public long Time => _time;
        public bool IsMaker => _isMaker;

        // 현물에는 Hedge 포지션 개념이 없음
        public string? PositionSide => null;

        /// <summary>
        /// Nothing is validated here; values are stored exactly as given, so checks such as a
        /// positive price or a non-empty symbol belong to the caller.
        /// </summary>
        public SpotUserTrade(
            string symbol,
            long tradeId,
            long orderId,
            OrderSide side,
            decimal price,
            decimal quantity,
            decimal commission,
            string commissionAsset,
            long time,
            bool isMaker)
        {
            _symbol = symbol;
            _tradeId = tradeId;
            _orderId = orderId;
            _side = side;
            _price = price;
            _quantity = quantity;
            _commission = commission;
            _commissionAsset = commissionAsset;
            _time = time;
            _isMaker = isMaker;
        }
    }
}
