using TradeSystem.Core.Common;

namespace TradeSystem.Core.Account;

/// <summary>
/// Represents a futures position
/// </summary>
public struct Position
{
    /// <summary>
    /// Symbol identifier
    /// </summary>
    public Symbol Symbol;

    /// <summary>
    /// Position quantity (positive for long, negative for short)
    /// </summary>
    public decimal Quantity;

    /// <summary>
    /// Entry price of the position
    /// </summary>
    public decimal EntryPrice;

    /// <summary>
    /// Unrealized profit/loss
    /// </summary>
    public decimal UnrealizedPnl;

    /// <summary>
    /// Whether the position uses isolated margin
    /// </summary>
    public bool IsIsolated;
}
