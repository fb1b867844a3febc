using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Trading;

/// <summary>
/// Фабрика для получения сервисов работы с плечом по биржам и типам рынка
/// </summary>
public interface ILeverageServiceFactory
{
    /// <summary>
    /// Получить сервис для биржи и типа рынка
    /// </summary>
    /// <param name="exchangeId">ID биржи</param>
    /// <param name="marketType">Тип рынка</param>
    /// <returns>Сервис работы с плечом или null, если не найден</returns>
    ILeverageService? GetService(string exchangeId, MarketType marketType);
}
