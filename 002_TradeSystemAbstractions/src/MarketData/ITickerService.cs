using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Сервис для получения данных о ликвидности (объём за 24 часа) через REST API
/// </summary>
public interface ITickerService
{
    /// <summary>
    /// Идентификатор биржи (например, "binance")
    /// </summary>
    string ExchangeId { get; }

    /// <summary>
    /// Тип рынка
    /// </summary>
    MarketType MarketType { get; }

    /// <summary>
    /// Получить список всех тикеров с объёмом за 24 часа
    /// </summary>
    Task<IReadOnlyList<TickerData>> GetTickers(CancellationToken cancellationToken = default);
}
