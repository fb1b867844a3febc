using TradeSystem.Abstractions.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.BingX;

/// <summary>
/// Фабрика для создания IKlineRestService для BingX.
/// Использует паттерн Strategy для выбора правильной реализации в зависимости от типа рынка.
/// </summary>
public sealed class BingXKlineRestServiceFactory : IKlineRestServiceFactory
{
    private readonly IKlineRestService _spotService;
    private readonly IKlineRestService _futuresService;

    /// <summary>
    /// Инициализирует новую фабрику BingX Kline REST-сервисов.
    /// </summary>
    /// <param name="spotService">Сервис для Spot рынка.</param>
    /// <param name="futuresService">Сервис для Futures рынка.</param>
    public BingXKlineRestServiceFactory(
        IKlineRestService spotService,
        IKlineRestService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <summary>
    /// Получает IKlineRestService для указанного биржи и типа рынка.
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи.</param>
    /// <param name="marketType">Тип рынка.</param>
    /// <returns>Соответствующий IKlineRestService или null, если не поддерживается.</returns>
    public IKlineRestService? GetService(string exchangeId, MarketType marketType)
    {
        // The exchange id is compared ignoring case. Any other exchange, including a null id, gets
        // null, so the caller must handle an unsupported pair.
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The futures service is returned only for Futures. Every other market type falls
        // through to null instead of throwing.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }
}
