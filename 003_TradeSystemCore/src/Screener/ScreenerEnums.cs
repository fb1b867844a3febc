namespace TradeSystem.Core.Screener;

/// <summary>
/// Timeframe for screener statistics
/// </summary>
public enum ScreenerTimeFrame
{
    /// <summary>
    /// 24 hours
    /// </summary>
    H24,
    /// <summary>
    /// 5 minutes
    /// </summary>
    M5,
    /// <summary>
    /// 15 minutes
    /// </summary>
    M15,
    /// <summary>
    /// 1 hour
    /// </summary>
    H1,
    /// <summary>
    /// 4 hours
    /// </summary>
    H4,
    /// <summary>
    /// 1 second
    /// </summary>
    S1,
    /// <summary>
    /// 5 seconds
    /// </summary>
    S5,
    /// <summary>
    /// 15 seconds
    /// </summary>
    S15,
    /// <summary>
    /// 30 seconds
    /// </summary>
    S30,
    /// <summary>
    /// 1 minute
    /// </summary>
    M1
}

/// <summary>
/// Favorite state for a screener row.
/// </summary>
public enum FavoriteState
{
    /// <summary>
    /// Not a favorite or subscription
    /// </summary>
    None = 0,
    /// <summary>
    /// Trading pair
    /// </summary>
    Trading = 1,
    /// <summary>
    /// Watching pair
    /// </summary>
    Watching = 2,
    /// <summary>
    /// Note
    /// </summary>
    Noted = 3
}

/// <summary>
/// Market status filter
/// </summary>
public enum MarketStatusFilter
{
    /// <summary>
    /// All markets
    /// </summary>
    All,
    /// <summary>
    /// Active only
    /// </summary>
    Active,
    /// <summary>
    /// Pre-launch only
    /// </summary>
    PreLaunch
}

/// <summary>
/// Column to sort by in the screener table.
/// </summary>
public enum ScreenerSortField
{
    /// <summary>
    /// Exchange name.
    /// </summary>
    Exchange,

    /// <summary>
    /// Market type.
    /// </summary>
    Market,

    /// <summary>
    /// Trading symbol.
    /// </summary>
    Symbol,

    /// <summary>
    /// Percent price change over the selected timeframe.
    /// </summary>
    PriceChangePercent,

    /// <summary>
    /// Number of trades over the selected timeframe.
    /// </summary>
    TradeCount,

    /// <summary>
    /// Quote asset volume over the selected timeframe.
    /// </summary>
    QuoteVolume,

    /// <summary>
    /// Current bid/ask spread percentage.
    /// </summary>
    SpreadPercent,

    /// <summary>
    /// Normalized ATR percentage over the selected timeframe.
    /// </summary>
    Natr,

    /// <summary>
    /// Favorite state (grouping and sorting in favorites mode).
    /// </summary>
    Favorite
}
