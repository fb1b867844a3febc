using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.BingX;

/// <summary>
/// Фабрика для создания BingX Ticker REST сервисов.
/// </summary>
public sealed class BingXTickerServiceFactory : ITickerServiceFactory
{
    private readonly ITickerService _spotService;
    private readonly ITickerService _futuresService;

    /// <summary>
    /// Инициализирует новый экземпляр фабрики.
    /// </summary>
    /// <param name="spotService">Сервис для Spot рынка.</param>
    /// <param name="futuresService">Сервис для Futures рынка.</param>
    public BingXTickerServiceFactory(
        ITickerService spotService,
        ITickerService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <summary>
    /// Получает ITickerService для указанного биржи и типа рынка.
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи.</param>
    /// <param name="marketType">Тип рынка.</param>
    /// <returns>Соответствующий ITickerService или null, если не поддерживается.</returns>
    public ITickerService? GetService(string exchangeId, MarketType marketType)
    {
        // The exchange id is compared ignoring case. Any other id, including null, returns null,
        // so callers must treat null as unsupported.
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
            return null;

        // Both services are fixed at construction and shared by every caller. Market types other
        // than Spot and Futures yield null.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetSupportedExchanges()
    {
        return ["BingX"];
    }

    /// <inheritdoc />
    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        // An unknown exchange returns an empty list rather than null. The two entries must match
        // the cases handled in GetService.
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<MarketType>();

        return [MarketType.Spot, MarketType.Futures];
    }
}
