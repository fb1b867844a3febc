namespace Render.Abstractions.Cluster.Models;

/// <summary>
/// Направление кластерного интервала
/// </summary>
public enum ClusterDirection
{
    /// <summary>
    /// Медвежий интервал
    /// </summary>
    Bearish = 0,

    /// <summary>
    /// Бычий интервал
    /// </summary>
    Bullish = 1,

    /// <summary>
    /// Нейтральный интервал
    /// </summary>
    Neutral = 2
}
