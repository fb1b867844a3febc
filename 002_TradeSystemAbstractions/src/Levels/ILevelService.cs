namespace TradeSystem.Abstractions.Levels;

/// <summary>
/// Сервис управления горизонтальными линиями уровней цен для каждого инструмента
/// </summary>
public interface ILevelService
{
    /// <summary>
    /// Получить уровни цен для инструмента (на основе разметки графика)
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента (exchangeId-marketType-symbol)</param>
    /// <returns>Список уровней цен</returns>
    IReadOnlyList<decimal> GetLevels(string instrumentKey);
    
    /// <summary>
    /// Добавить уровень цены с типом рисунка
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента (exchangeId-marketType-symbol)</param>
    /// <param name="price">Цена уровня</param>
    /// <param name="drawingType">Тип рисунка: "hline" или "hray"</param>
    Task AddLevel(string instrumentKey, decimal price, string drawingType = "hline");
    
    /// <summary>
    /// Получить тип рисунка уровня цены
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента (exchangeId-marketType-symbol)</param>
    /// <param name="price">Цена уровня</param>
    /// <returns>Тип рисунка: "hline" или "hray"</returns>
    string GetLevelDrawingType(string instrumentKey, decimal price);
    
    /// <summary>
    /// Удалить уровень цены
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента (exchangeId-marketType-symbol)</param>
    /// <param name="price">Цена уровня для удаления</param>
    Task RemoveLevel(string instrumentKey, decimal price);
    
    /// <summary>
    /// Обновить уровень цены
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента (exchangeId-marketType-symbol)</param>
    /// <param name="oldPrice">Старая цена</param>
    /// <param name="newPrice">Новая цена</param>
    Task UpdateLevel(string instrumentKey, decimal oldPrice, decimal newPrice);
    
    /// <summary>
    /// Очистить все уровни для инструмента
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента (exchangeId-marketType-symbol)</param>
    Task ClearAllLevels(string instrumentKey);
    
    /// <summary>
    /// Запросить обновление уровней только для указанного инструмента
    /// Используется при открытии окна чужого инструмента
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента (exchangeId-marketType-symbol)</param>
    void NotifyLevelsRefresh(string instrumentKey);
    
    /// <summary>
    /// Событие изменения уровней цен
    /// </summary>
    event EventHandler<LevelsChangedEventArgs>? LevelsChanged;
}
