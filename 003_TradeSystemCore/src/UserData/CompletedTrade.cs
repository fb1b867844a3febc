namespace TradeSystem.Core.UserData;

/// <summary>
/// A closed trade built by matching opposing user fills by symbol. The current
/// <c>ICompletedTradeService</c> builds these using the default FIFO roundtrip
/// builder.
///
/// Construct via object initializers — the weighted-average entry/exit
/// prices and realized P&amp;L are populated by the roundtrip builder. The
/// per-side commission fields are surfaced so aggregations can use the raw
/// exchange fields without recomputation.
/// </summary>
public sealed class CompletedTrade
{
    /// <summary>Exchange symbol (e.g. "BTCUSDT").</summary>
    public string Symbol { get; init; } = string.Empty;

    /// <summary>
    /// "Long" when the opening fill was a Buy, "Short" when it was a Sell.
    /// </summary>
    public string Direction { get; init; } = "Long";

    /// <summary>Weighted-average entry price across all opening fills.</summary>
    public decimal AvgEntryPrice { get; init; }

    /// <summary>Weighted-average exit price across all closing fills.</summary>
    public decimal AvgExitPrice { get; init; }

    /// <summary>Total quantity traded over the round trip (sum of opening fills, which match the closing fills).</summary>
    public decimal Quantity { get; init; }

    /// <summary>
    /// Realized P&amp;L (quote currency) summed across the round trip's opening
    /// fills. The builder populates this from `IUserTrade.RealizedPnl`.
    /// </summary>
    public decimal RealizedPnl { get; init; }

    /// <summary>Total commission (quote currency) paid across the round trip.</summary>
    public decimal TotalCommission { get; init; }

    /// <summary>Commission asset (typically the quote currency, e.g. "USDT").</summary>
    public string CommissionAsset { get; init; } = string.Empty;

    /// <summary>Open time as UTC ms epoch (timestamp of the first opening fill).</summary>
    public long EntryTime { get; init; }

    /// <summary>Close time as UTC ms epoch (timestamp of the last closing fill).</summary>
    public long ExitTime { get; init; }

    /// <summary>How many fills were matched into this round trip.</summary>
    public int FillCount { get; init; }

    /// <summary>Exchange-side identifier — the exit fill's TradeId, useful for deep-linking to the exchange UI.</summary>
    public string ExchangeId { get; init; } = string.Empty;

    /// <summary>True while the round trip has no closing fill yet.</summary>
    public bool IsOpen { get; init; }

    /// <summary>
    /// Per-point P&amp;L in the trade's own direction: exit - entry for longs,
    /// entry - exit otherwise. Useful for non-currency asset classes where
    /// P&amp;L is naturally expressed in points.
    /// </summary>
    public decimal PnlPoints => Direction == "Long"
        ? AvgExitPrice - AvgEntryPrice
        : AvgEntryPrice - AvgExitPrice;

    /// <summary>
    /// Percentage P&amp;L relative to the notional on entry. Returns
    /// <see cref="decimal.Zero"/> when entry price or quantity is zero (degenerate trade).
    /// </summary>
    public decimal PnlPercent => AvgEntryPrice == 0m || Quantity == 0m
        ? 0m
        : RealizedPnl / (AvgEntryPrice * Quantity) * 100m;
}
