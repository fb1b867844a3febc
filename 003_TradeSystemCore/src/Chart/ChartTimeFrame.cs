namespace TradeSystem.Core.Chart;

/// <summary>
/// Timeframe for chart candlesticks (OHLC)
/// </summary>
public enum ChartTimeFrame
{
    /// <summary>
    /// 1 minute timeframe
    /// </summary>
    OneMinute,

    /// <summary>
    /// 3 minutes timeframe
    /// </summary>
    ThreeMinutes,

    /// <summary>
    /// 5 minutes timeframe
    /// </summary>
    FiveMinutes,

    /// <summary>
    /// 15 minutes timeframe
    /// </summary>
    FifteenMinutes,

    /// <summary>
    /// 30 minutes timeframe
    /// </summary>
    ThirtyMinutes,

    /// <summary>
    /// 1 hour timeframe
    /// </summary>
    OneHour,

    /// <summary>
    /// 2 hours timeframe
    /// </summary>
    TwoHours,

    /// <summary>
    /// 4 hours timeframe
    /// </summary>
    FourHours,

    /// <summary>
    /// 1 day timeframe
    /// </summary>
    OneDay,

    /// <summary>
    /// 1 week timeframe
    /// </summary>
    OneWeek,

    /// <summary>
    /// 1 month timeframe
    /// </summary>
    OneMonth
}
