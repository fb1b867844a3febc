using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Фабрика для создания сервисов тикеров
/// </summary>
public interface ITickerServiceFactory
{
    /// <summary>
    /// Получить сервис тикеров для указанной биржи и типа рынка
    /// </summary>
    ITickerService GetService(string exchangeId, MarketType marketType);

    /// <summary>
    /// Получить список поддерживаемых бирж
    /// </summary>
    IReadOnlyList<string> GetSupportedExchanges();

    /// <summary>
    /// Получить поддерживаемые типы рынков для биржи
    /// </summary>
    IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId);
}
