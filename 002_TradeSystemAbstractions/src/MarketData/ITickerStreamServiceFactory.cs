using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Фабрика для создания сервисов потоков тикеров
/// </summary>
public interface ITickerStreamServiceFactory
{
    /// <summary>
    /// Получить сервис потока тикеров для указанной биржи и типа рынка
    /// </summary>
    ITickerStreamService GetService(string exchangeId, MarketType marketType);
}
