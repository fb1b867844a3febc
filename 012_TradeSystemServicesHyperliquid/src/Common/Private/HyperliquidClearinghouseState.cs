using System.Collections.Generic;
using System.Linq;

namespace TradeSystem.Services.Hyperliquid.Common.Private;

/// <summary>Clearinghouse state containing account summary and open positions.</summary>
public sealed record HyperliquidClearinghouseState(decimal AccountValue, decimal TotalMarginUsed, decimal TotalNtlPos, decimal TotalRawUsd, decimal Withdrawable, long Time, IReadOnlyList<HyperliquidPerpPosition> Positions)
{
	/// <summary>Gets the total unrealized PnL computed from open positions.</summary>
	public decimal UnrealizedPnl => Positions.Sum(p => p.UnrealizedProfit);
}
