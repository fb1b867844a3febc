using TradeSystem.Core.Common;
using System.Collections.Generic;

namespace TradeSystem.Abstractions.UserData;

/// <summary>
/// Фабрика сервисов загрузки истории торговых операций
/// </summary>
public interface IUserTradeHistoryServiceFactory
{
    /// <summary>
    /// Получить сервис для указанного типа рынка
    /// </summary>
    /// <param name="marketType">Тип рынка</param>
    /// <returns>Сервис или null, если не найден</returns>
    IUserTradeHistoryService? GetService(MarketType marketType);
    
    /// <summary>
    /// Получить все доступные сервисы
    /// </summary>
    IReadOnlyList<IUserTradeHistoryService> GetAvailableServices();
}
