namespace TradeSystem.Core.Cluster;

/// <summary>
/// Timeframe for tick aggregation.
/// </summary>
public enum ClusterTimeFrame
{
    /// <summary>
    /// 1 second timeframe
    /// </summary>
    OneSecond = -1,
    
    /// <summary>
    /// 5 seconds timeframe
    /// </summary>
    FiveSeconds = -5,
    
    /// <summary>
    /// 15 seconds timeframe
    /// </summary>
    FifteenSeconds = -15,
    
    /// <summary>
    /// 30 seconds timeframe
    /// </summary>
    ThirtySeconds = -30,
    
    /// <summary>
    /// 1 minute timeframe
    /// </summary>
    OneMinute = 1,
    
    /// <summary>
    /// 5 minutes timeframe
    /// </summary>
    FiveMinutes = 5,
    
    /// <summary>
    /// 10 minutes timeframe
    /// </summary>
    TenMinutes = 10,
    
    /// <summary>
    /// 15 minutes timeframe
    /// </summary>
    FifteenMinutes = 15,

    /// <summary>
    /// 30 minutes timeframe
    /// </summary>
    ThirtyMinutes = 30,
    
    /// <summary>
    /// 60 minutes (1 hour) timeframe
    /// </summary>
    OneHour = 60,
    
    /// <summary>
    /// 1 day timeframe
    /// </summary>
    OneDay = 1440
}
