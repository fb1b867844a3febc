namespace Render.Abstractions.OrderBook;

/// <summary>
/// Интерфейс для расчета опорного значения объема для индикаторов
/// </summary>
public interface IVolumeReferenceCalculator
{
    /// <summary>
    /// Обновить опорное значение объема и получить текущее значение
    /// </summary>
    /// <param name="currentMaxVolume">Текущий максимальный объем</param>
    /// <returns>Опорное значение для расчета процентов</returns>
    decimal UpdateAndGetReference(decimal currentMaxVolume);

    /// <summary>
    /// Сбросить опорное значение (например, при смене торгового инструмента)
    /// </summary>
    void Reset();

    /// <summary>
    /// Текущее опорное значение объема
    /// </summary>
    decimal CurrentReference { get; }

    /// <summary>
    /// Время последнего обновления опорного значения
    /// </summary>
    DateTimeOffset LastUpdateTime { get; }
}
