using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.PositionStream;

/// <summary>
/// Фабрика сервисов потоков данных о позициях
/// </summary>
public interface IPositionStreamServiceFactory
{
    /// <summary>
    /// Получить сервис потоков позиций для указанной биржи и типа рынка
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи</param>
    /// <param name="marketType">Тип рынка</param>
    /// <returns>Сервис потоков позиций</returns>
    IPositionStreamService GetService(string exchangeId, MarketType marketType);
    
    /// <summary>
    /// Проверить, поддерживает ли указанная биржа и тип рынка позиции
    /// </summary>
    bool SupportsPositions(string exchangeId, MarketType marketType);

    /// <summary>
    /// Получить все доступные потоки позиций по всем биржам и типам рынков
    /// Для системных сервисов, работающих со всеми позициями
    /// </summary>
    /// <returns>Коллекция кортежей (exchangeId, marketType, positionStreamService)</returns>
    IEnumerable<(string exchangeId, MarketType marketType, IPositionStreamService service)> GetAll();
}
