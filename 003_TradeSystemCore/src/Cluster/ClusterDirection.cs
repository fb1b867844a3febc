namespace TradeSystem.Core.Cluster;

/// <summary>
/// Direction of a cluster bar, indicating dominant buy or sell pressure.
/// </summary>
public enum ClusterDirection
{
    /// <summary>
    /// Sell pressure is dominant (Close &lt; Open)
    /// </summary>
    Bearish = 0,
    
    /// <summary>
    /// Buy pressure is dominant (Close &gt; Open)
    /// </summary>
    Bullish,
    
    /// <summary>
    /// Buy and sell pressure are balanced (Close = Open)
    /// </summary>
    Neutral
}
