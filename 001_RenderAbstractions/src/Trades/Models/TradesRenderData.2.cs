namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Данные для рендеринга ленты сделок.
/// Абстрагирует данные для передачи в рендер без привязки к конкретной реализации.
/// </summary>
public sealed class TradesRenderData
{
    /// <summary>
    /// Последовательность тиков для отображения (новые в начале)
    /// </summary>
    public IReadOnlyList<TradeRenderTick> Ticks { get; }

    /// <summary>
    /// Текущий максимальный объём в последовательности (для масштабирования цветов)
    /// </summary>
    public decimal MaxVolume { get; }

    /// <summary>
    /// Время последнего обновления
    /// </summary>
    public DateTimeOffset LastUpdateTime { get; }

    /// <summary>
    /// Создать данные для рендеринга
    /// </summary>
    /// <param name="ticks">Последовательность тиков</param>
    /// <param name="maxVolume">Максимальный объём</param>
    /// <param name="lastUpdateTime">Время последнего обновления</param>
    public TradesRenderData(IReadOnlyList<TradeRenderTick> ticks, decimal maxVolume, DateTimeOffset lastUpdateTime)
    {
        // Ticks must not be null but may be empty; their newest-first order is the caller's duty.
        // MaxVolume may be zero, as Empty() passes, so any division by it needs a guard.
        Ticks = ticks ?? throw new ArgumentNullException(nameof(ticks));
        MaxVolume = maxVolume;
        // Empty() stamps DateTimeOffset.Now, so two empty instances made at different moments
        // carry different LastUpdateTime values.
        LastUpdateTime = lastUpdateTime;
    }

    /// <summary>
    /// Создать пустые данные
    /// </summary>
    public static TradesRenderData Empty() => new(Array.Empty<TradeRenderTick>(), 0, DateTimeOffset.Now);
}
