using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.BingX;

/// <summary>
/// Фабрика для создания BingXKlineStreamService.
/// Использует паттерн Strategy для выбора правильной реализации в зависимости от типа рынка.
/// </summary>
public sealed class BingXKlineStreamServiceFactory : IKlineStreamServiceFactory
{
    private readonly IKlineStreamService _spotService;
    private readonly IKlineStreamService _futuresService;

    /// <summary>
    /// Инициализирует новую фабрику BingX Kline Stream-сервисов.
    /// </summary>
    /// <param name="spotService">Сервис для Spot рынка.</param>
    /// <param name="futuresService">Сервис для Futures рынка.</param>
    public BingXKlineStreamServiceFactory(
        IKlineStreamService spotService,
        IKlineStreamService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <summary>
    /// Получает IKlineStreamService для указанного биржи и типа рынка.
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи.</param>
    /// <param name="marketType">Тип рынка.</param>
    /// <returns>Соответствующий IKlineStreamService или null, если не поддерживается.</returns>
    public IKlineStreamService? GetService(string exchangeId, MarketType marketType)
    {
        // The exchange id is compared ignoring case. Any other exchange, including a null id, gets
        // null, so the caller must handle an unsupported pair.
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The same stream service instance is handed to every caller for a given market. Market
        // types other than Spot and Futures give null.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }
}
