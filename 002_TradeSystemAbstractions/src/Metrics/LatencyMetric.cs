using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Metrics;

/// <summary>
/// Метрика латентности для отслеживания времени отклика операций.
/// </summary>
public readonly struct LatencyMetric
{
    /// <summary>Тип операции (создание, редактирование, отмена и т.д.).</summary>
    public LatencyActionType ActionType { get; }

    /// <summary>ID биржи.</summary>
    public string ExchangeId { get; }

    /// <summary>Символ инструмента.</summary>
    public string Symbol { get; }

    /// <summary>Тип рынка.</summary>
    public MarketType MarketType { get; }

    /// <summary>Время операции.</summary>
    public TimeSpan Latency { get; }

    /// <summary>Успешность операции (true = без ошибки).</summary>
    public bool Success { get; }

    /// <summary>Временная метка.</summary>
    public DateTimeOffset Timestamp { get; }

    /// <summary>
    /// All values are taken as given; nothing is validated, so an empty symbol or a negative
    /// latency is stored as is.
    /// </summary>
    public LatencyMetric(
        LatencyActionType actionType,
        string exchangeId,
        string symbol,
        MarketType marketType,
        TimeSpan latency,
        bool success,
        DateTimeOffset timestamp)
    {
        ActionType = actionType;
        ExchangeId = exchangeId;
        Symbol = symbol;
        MarketType = marketType;
        Latency = latency;
        Success = success;
        Timestamp = timestamp;
    }

    public override string ToString()
    {
        // Latency is rounded to whole milliseconds here, so 12.6 ms prints as "13ms"; use Latency
        // itself for finer values.
        return $"[{ActionType}] {ExchangeId} {Symbol} ({MarketType}): {Latency.TotalMilliseconds:F0}ms, Success={Success}";
    }
}
