namespace TradeSystem.Abstractions.Metrics;

/// <summary>
/// Метрика времени выполнения торгового запроса
/// </summary>
public record struct LatencyMetric(
    LatencyActionType ActionType,
    string ClientOrderId,
    double ElapsedNanoseconds,
    DateTimeOffset Timestamp
)
{
    /// <summary>
    /// Время выполнения в микросекундах
    /// </summary>
    public double ElapsedMicroseconds => ElapsedNanoseconds / 1_000;
    
    /// <summary>
    /// Время выполнения в миллисекундах
    /// </summary>
    public double ElapsedMilliseconds => ElapsedNanoseconds / 1_000_000;
    
    /// <summary>
    /// Форматированное время в миллисекундах
    /// </summary>
    public string FormattedMilliseconds => $"{ElapsedMilliseconds:F3} ms";
    
    /// <summary>
    /// Форматированное время в микросекундах
    /// </summary>
    public string FormattedMicroseconds => $"{ElapsedMicroseconds:F3} μs";
}
