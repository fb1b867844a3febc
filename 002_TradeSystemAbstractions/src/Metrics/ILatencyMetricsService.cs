namespace TradeSystem.Abstractions.Metrics;

/// <summary>
/// Сервис метрик задержки
/// </summary>
public interface ILatencyMetricsService
{
    /// <summary>
    /// Опубликовать метрику задержки
    /// </summary>
    void Publish(LatencyMetric metric);
    
    /// <summary>
    /// Поток метрик задержки
    /// </summary>
    IObservable<LatencyMetric> Metrics { get; }
    
    /// <summary>
    /// Последняя метрика задержки
    /// </summary>
    LatencyMetric? LastMetric { get; }

}
