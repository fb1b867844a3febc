namespace Render.Abstractions.Cluster.Models;

/// <summary>
/// Агрегированный интервал для рендеринга (один столбец хитмапа).
/// </summary>
public sealed class ClusterRenderInterval
{
    /// <summary>
    /// Начало интервала
    /// </summary>
    public DateTimeOffset IntervalStart { get; }

    /// <summary>
    /// Конец интервала
    /// </summary>
    public DateTimeOffset IntervalEnd { get; }

    /// <summary>
    /// Последовательность уровней цены в интервале (отсортированы по убыванию цены).
    /// Рендерер использует фиксированный шаг отображения, поэтому уровни могут отличаться от
    /// 1:1 отображения в OrderBook.
    /// </summary>
    public IReadOnlyList<ClusterRenderLevel> Levels { get; }

    /// <summary>
    /// Направление интервала: бычий, медвежий или нейтральный.
    /// Используется для рендеринга границ.
    /// </summary>
    public ClusterDirection Direction { get; }

    /// <summary>
    /// Суммарный объём покупок в интервале.
    /// Предварительно вычисленный суммарный объём для быстрого доступа.
    /// </summary>
    public decimal TotalBuyVolume { get; }

    /// <summary>
    /// Суммарный объём продаж в интервале.
    /// </summary>
    public decimal TotalSellVolume { get; }

    /// <summary>
    /// Суммарный котировочный объём покупок в интервале.
    /// </summary>
    public decimal TotalBuyQuoteVolume { get; }

    /// <summary>
    /// Суммарный котировочный объём продаж в интервале.
    /// </summary>
    public decimal TotalSellQuoteVolume { get; }

    /// <summary>
    /// Создать интервал для рендеринга
    /// </summary>
    public ClusterRenderInterval(
        DateTimeOffset intervalStart,
        DateTimeOffset intervalEnd,
        IReadOnlyList<ClusterRenderLevel> levels,
        ClusterDirection direction = ClusterDirection.Neutral,
        decimal totalBuyVolume = 0,
        decimal totalSellVolume = 0,
        decimal totalBuyQuoteVolume = 0,
        decimal totalSellQuoteVolume = 0)
    {
        // Start and end are not compared, so an interval whose end precedes its start is accepted
        // as is.
        IntervalStart = intervalStart;
        IntervalEnd = intervalEnd;
        // Levels must not be null, but may be empty; their descending price order is not checked
        // here and is the caller's duty.
        Levels = levels ?? throw new ArgumentNullException(nameof(levels));
        // Direction and all four totals default to Neutral and zero. The totals are taken as
        // passed and never recomputed from Levels, so they can disagree with the sum of the level
        // volumes if the caller builds them separately.
        Direction = direction;
        TotalBuyVolume = totalBuyVolume;
        TotalSellVolume = totalSellVolume;
        TotalBuyQuoteVolume = totalBuyQuoteVolume;
        TotalSellQuoteVolume = totalSellQuoteVolume;
    }
}
