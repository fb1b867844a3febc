using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.Levels;

/// <summary>
/// Сервис управления сигнальными уровнями цен для каждого инструмента
/// </summary>
public interface ISignalLevelService
{
    /// <summary>
    /// Получить сигнальные уровни для инструмента
    /// </summary>
    IReadOnlyList<SignalLevelEntry> GetSignalLevels(string instrumentKey);
    
    /// <summary>
    /// Добавить сигнальный уровень
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента</param>
    /// <param name="price">Цена</param>
    /// <param name="direction">Направление сигнала</param>
    /// <param name="color">Цвет линии (HEX)</param>
    /// <param name="drawingType">Тип рисунка: "hline" или "hray"</param>
    Task AddSignalLevel(string instrumentKey, decimal price, SignalLevelDirection direction, string? color = null, string drawingType = "hline");
    
    /// <summary>
    /// Удалить сигнальный уровень
    /// </summary>
    Task RemoveSignalLevel(string instrumentKey, decimal price);
    
    /// <summary>
    /// Обновить цену сигнального уровня (сохраняет направление и цвет)
    /// </summary>
    Task UpdateSignalLevel(string instrumentKey, decimal oldPrice, decimal newPrice);
    
    /// <summary>
    /// Очистить все сигнальные уровни для инструмента
    /// </summary>
    Task ClearAllSignalLevels(string instrumentKey);
    
    /// <summary>
    /// Событие изменения сигнальных уровней
    /// </summary>
    event EventHandler<SignalLevelsChangedEventArgs>? SignalLevelsChanged;
}
