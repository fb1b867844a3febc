using System;
using System.Collections.Generic;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;

namespace TradeSystem.Abstractions.Trading;

/// <summary>
/// Типы изменений в хранилище активных ордеров
/// </summary>
public enum ActiveOrderChangeType
{
    /// <summary>Ордер добавлен</summary>
    Added,
    
    /// <summary>Ордер обновлён</summary>
    Updated,
    
    /// <summary>Ордер удалён</summary>
    Removed
}

/// <summary>
/// Хранилище активных ордеров
/// </summary>
public interface IActiveOrderStore
{
    /// <summary>
    /// Добавить или обновить ордер
    /// </summary>
    void AddOrUpdate(ActiveOrder order);
    
    /// <summary>
    /// Удалить ордер
    /// </summary>
    bool Remove(long orderId, string symbol);
    
    /// <summary>
    /// Удалить ордер по ClientOrderId
    /// </summary>
    bool RemoveByClientOrderId(string clientOrderId, string symbol);
    
    /// <summary>
    /// Обновить цену ордера
    /// </summary>
    bool UpdatePrice(long orderId, string symbol, decimal newPrice);
    
    /// <summary>
    /// Получить ордер по ключу
    /// </summary>
    ActiveOrder? Get(long orderId, string symbol);
    
    /// <summary>
    /// Получить ордер по ClientOrderId
    /// </summary>
    /// <param name="clientOrderId">ClientOrderId ордера</param>
    /// <param name="symbol">Символ</param>
    /// <returns>Ордер или null, если не найден</returns>
    ActiveOrder? GetByClientOrderId(string clientOrderId, string symbol);
    
    /// <summary>
    /// Получить все ордера по символу
    /// </summary>
    IReadOnlyList<ActiveOrder> GetBySymbol(string symbol);
    
    /// <summary>
    /// Получить ордера по символу и окну
    /// </summary>
    IReadOnlyList<ActiveOrder> GetBySymbolAndWindow(string symbol, string? windowId);
    
    /// <summary>
    /// Получить ордера по символу, типу рынка и окну
    /// </summary>
    IReadOnlyList<ActiveOrder> GetBySymbolMarketAndWindow(
        string symbol, 
        MarketType marketType, 
        string? windowId,
        string? exchangeId);
    
    /// <summary>
    /// Получить все активные ордера
    /// </summary>
    IReadOnlyList<ActiveOrder> GetAll();
    
    /// <summary>
    /// Очистить хранилище
    /// </summary>
    void Clear();
    
    /// <summary>
    /// Удалить все ордера указанной биржи
    /// </summary>
    /// <param name="exchangeId">ID биржи</param>
    /// <returns>Количество удалённых ордеров</returns>
    int RemoveByExchange(string exchangeId);
    
    /// <summary>
    /// Событие изменения хранилища
    /// </summary>
    event Action<ActiveOrderStoreChangedEventArgs>? Changed;
}
