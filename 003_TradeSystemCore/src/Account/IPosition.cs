using TradeSystem.Core.Common;

namespace TradeSystem.Core.Account;

/// <summary>
/// Base position information
/// </summary>
public interface IPosition
{
    /// <summary>
    /// Symbol identifier
    /// </summary>
    string Symbol { get; }

    /// <summary>
    /// Entry price of the position
    /// </summary>
    decimal EntryPrice { get; }

    /// <summary>
    /// Position amount (positive for long, negative for short)
    /// </summary>
    decimal PositionAmt { get; }

    /// <summary>
    /// Unrealized profit/loss
    /// </summary>
    decimal UnrealizedProfit { get; }

    /// <summary>
    /// Whether position is currently open
    /// </summary>
    bool HasPosition { get; }
}
