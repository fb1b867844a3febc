namespace TradeSystem.Abstractions.Settings;

/// <summary>
/// Хранилище множителей шага цены для инструментов
/// </summary>
public interface IPriceStepMultiplierStorage
{
    /// <summary>
    /// Получить множитель шага цены для инструмента
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента (exchangeId-marketType-symbol)</param>
    /// <returns>Множитель шага цены</returns>
    Task<int> GetMultiplier(string instrumentKey);
    
    /// <summary>
    /// Сохранить множитель шага цены для инструмента
    /// </summary>
    /// <param name="instrumentKey">Ключ инструмента (exchangeId-marketType-symbol)</param>
    /// <param name="multiplier">Множитель шага цены</param>
    Task SaveMultiplier(string instrumentKey, int multiplier);
}
