namespace TradeSystem.Core.UserData;

/// <summary>
/// Represents an account trade execution
/// </summary>
public interface IUserTrade
{
    /// <summary>
    /// Symbol name
    /// </summary>
    string Symbol { get; }

    /// <summary>
    /// Trade ID
    /// </summary>
    long TradeId { get; }

    /// <summary>
    /// Related Order ID
    /// </summary>
    long OrderId { get; }

    /// <summary>
    /// Side of the trade
    /// </summary>
    OrderSide Side { get; }

    /// <summary>
    /// Execution price
    /// </summary>
    decimal Price { get; }

    /// <summary>
    /// Execution quantity
    /// </summary>
    decimal Quantity { get; }

    /// <summary>
    /// Realized profit and loss (Futures only)
    /// </summary>
    decimal RealizedPnl { get; }

    /// <summary>
    /// Commission amount
    /// </summary>
    decimal Commission { get; }

    /// <summary>
    /// Asset used for commission
    /// </summary>
    string CommissionAsset { get; }

    /// <summary>
    /// Trade timestamp in Unix milliseconds
    /// </summary>
    long Time { get; }

    /// <summary>
    /// Whether it was the maker of the trade
    /// </summary>
    bool IsMaker { get; }

    /// <summary>
    /// Position side (BOTH, LONG, SHORT) for Futures
    /// </summary>
    string PositionSide { get; }
}
