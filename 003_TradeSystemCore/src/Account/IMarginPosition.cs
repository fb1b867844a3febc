namespace TradeSystem.Core.Account;

/// <summary>
/// Margin position information
/// </summary>
public interface IMarginPosition : IPosition
{
    /// <summary>
    /// Leverage applied to the position
    /// </summary>
    int Leverage { get; }

    /// <summary>
    /// Position side (BOTH, LONG, SHORT)
    /// </summary>
    string PositionSide { get; }

    /// <summary>
    /// Whether position uses isolated margin
    /// </summary>
    bool Isolated { get; }
}
