using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Фабрика для создания сервисов потоков рыночных данных
/// </summary>
public interface IMarketDataStreamServiceFactory
{
    /// <summary>
    /// Получить сервис потоков рыночных данных для указанной биржи и типа рынка
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи (например, "binance")</param>
    /// <param name="marketType">Тип рынка (спот, фьючерсы)</param>
    /// <returns>Сервис потоков рыночных данных</returns>
    IMarketDataStreamService GetService(string exchangeId, MarketType marketType);
    
    /// <summary>
    /// Получить список поддерживаемых бирж
    /// </summary>
    /// <returns>Идентификаторы поддерживаемых бирж</returns>
    IReadOnlyList<string> GetSupportedExchanges();
    
    /// <summary>
    /// Получить поддерживаемые типы рынков для указанной биржи
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи</param>
    /// <returns>Поддерживаемые типы рынков</returns>
    IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId);
}
