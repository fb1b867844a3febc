namespace Render.Abstractions.Cluster.Models;

/// <summary>
/// Данные для рендеринга кластерного хитмапа (последовательность интервалов).
/// </summary>
public sealed class ClusterRenderData
{
    /// <summary>
    /// Последовательность агрегированных интервалов для отображения
    /// </summary>
    public IReadOnlyList<ClusterRenderInterval> Intervals { get; }

    /// <summary>
    /// Максимальный объём в последовательности (для масштабирования цветов)
    /// </summary>
    public decimal MaxVolume { get; }

    /// <summary>
    /// Время данных
    /// </summary>
    public DateTimeOffset Timestamp { get; }

    /// <summary>
    /// Базовый шаг цены
    /// </summary>
    public decimal BaseTickSize { get; }

    /// <summary>
    /// Создать данные для рендеринга
    /// </summary>
    public ClusterRenderData(
        IReadOnlyList<ClusterRenderInterval> intervals,
        decimal maxVolume,
        DateTimeOffset timestamp,
        decimal baseTickSize = 0)
    {
        // Only the interval list is checked for null. MaxVolume and BaseTickSize are stored as
        // given, so zero, as in Empty(), or a negative value reaches the renderer unchanged, and
        // any scaling by MaxVolume must guard against zero.
        Intervals = intervals ?? throw new ArgumentNullException(nameof(intervals));
        MaxVolume = maxVolume;
        Timestamp = timestamp;
        // BaseTickSize defaults to 0 when the caller omits it, so zero here means the step was not
        // supplied.
        BaseTickSize = baseTickSize;
    }

    /// <summary>
    /// Создать пустые данные
    /// </summary>
    public static ClusterRenderData Empty() => new(Array.Empty<ClusterRenderInterval>(), 0, DateTimeOffset.Now, 0);
}
