/*
 * Holds one user trade as an immutable IUserTrade. The constructor copies each value into a
 * readonly field and each property returns it unchanged, apart from RealizedPnl and PositionSide,
 * which return fixed values.
 */
namespace Bybit.Payloads
{
	internal sealed class BybitUserTrade : TradeSystem.Core.UserData.IUserTrade
	{
		private readonly string symbol;

		private readonly long tradeId;

		private readonly long orderId;

		private readonly TradeSystem.Core.UserData.OrderSide side;

		private readonly decimal price;

		private readonly decimal quantity;

		private readonly decimal commission;

		private readonly string commissionAsset;

		private readonly long time;

		private readonly bool isMaker;

		public string Symbol
		{
			get
			{
				return symbol;
			}
		}

		public long TradeId
		{
			get
			{
				return tradeId;
			}
		}

		public long OrderId
		{
			get
			{
				return orderId;
			}
		}

		public TradeSystem.Core.UserData.OrderSide Side
		{
			get
			{
				return side;
			}
		}

		public decimal Price
		{
			get
			{
				return price;
			}
		}

		public decimal Quantity
		{
			get
			{
				return quantity;
			}
		}

		/// <summary>
		/// Always zero, whatever values the trade was built with.
		/// </summary>
		public decimal RealizedPnl
		{
			get
			{
				return decimal.Zero;
			}
		}

		public decimal Commission
		{
			get
			{
				return commission;
			}
		}

		public string CommissionAsset
		{
			get
			{
				return commissionAsset;
			}
		}

		public long Time
		{
			get
			{
				return time;
			}
		}

		public bool IsMaker
		{
			get
			{
				return isMaker;
			}
		}

		/// <summary>
		/// Always null: no position side is recorded for these trades.
		/// </summary>
		public string PositionSide
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Stores the arguments as given, with no validation or parsing, so any checks such as a
		/// positive quantity must happen before construction.
		/// </summary>
		public BybitUserTrade(string symbol, long tradeId, long orderId, TradeSystem.Core.UserData.OrderSide side, decimal price, decimal quantity, decimal commission, string commissionAsset, long time, bool isMaker)
		{
			this.symbol = symbol;
			this.tradeId = tradeId;
			this.orderId = orderId;
			this.side = side;
			this.price = price;
			this.quantity = quantity;
			this.commission = commission;
			this.commissionAsset = commissionAsset;
			this.time = time;
			this.isMaker = isMaker;
		}
	}
}
