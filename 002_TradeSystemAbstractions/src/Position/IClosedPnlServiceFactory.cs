using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Position;

/// <summary>
/// Фабрика для получения сервисов истории закрытых позиций по типу рынка
/// </summary>
public interface IClosedPnlServiceFactory
{
    /// <summary>
    /// Получить сервис истории закрытых позиций для указанного типа рынка
    /// </summary>
    /// <param name="marketType">Тип рынка</param>
    /// <returns>Сервис истории закрытых позиций</returns>
    IClosedPnlService GetService(MarketType marketType);

    /// <summary>
    /// Получить все доступные сервисы
    /// </summary>
    /// <returns>Коллекция всех доступных сервисов истории закрытых позиций</returns>
    IReadOnlyList<IClosedPnlService> GetAvailableServices();
}
