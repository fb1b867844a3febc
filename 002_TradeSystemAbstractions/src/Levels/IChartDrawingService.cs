namespace TradeSystem.Abstractions.Levels;

/// <summary>
/// Сервис управления разметкой графика для каждого инструмента.
/// Хранит JSON-сериализованные рисунки по ключу instrumentKey.
/// </summary>
public interface IChartDrawingService
{
    /// <summary>
    /// Получить JSON разметки графика для инструмента.
    /// Возвращает null, если разметки нет.
    /// </summary>
    string? GetDrawings(string instrumentKey);

    /// <summary>
    /// Установить JSON разметки графика для инструмента.
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента (exchangeId-marketType-symbol)</param>
    /// <param name="drawingsJson">JSON разметки (null или пустая строка = удалить)</param>
    /// <param name="initiator">Инициатор изменения (для исключения рассылки себе)</param>
    Task SetDrawings(string instrumentKey, string drawingsJson, object? initiator);
    
    /// <summary>
    /// Событие изменения разметки графика. Рассылается всем подписчикам, кроме инициатора.
    /// </summary>
    event EventHandler<ChartDrawingsChangedEventArgs>? DrawingsChanged;
}
