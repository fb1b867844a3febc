using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.BingX;

/// <summary>
/// Фабрика для создания BingXMarketDataStreamService.
/// Использует паттерн Strategy для выбора правильной реализации в зависимости от типа рынка.
/// Поддерживает Spot и Futures рынки (depth).
/// </summary>
public sealed class BingXMarketDataStreamServiceFactory : IMarketDataStreamServiceFactory
{
    private readonly IMarketDataStreamService _spotService;
    private readonly IMarketDataStreamService _futuresService;

    /// <summary>
    /// Инициализирует новую фабрику BingX MarketData Stream-сервисов.
    /// </summary>
    /// <param name="spotService">Сервис для Spot рынка.</param>
    /// <param name="futuresService">Сервис для Futures рынка.</param>
    public BingXMarketDataStreamServiceFactory(
        IMarketDataStreamService spotService,
        IMarketDataStreamService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <summary>
    /// Получает IMarketDataStreamService для указанного биржи и типа рынка.
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи.</param>
    /// <param name="marketType">Тип рынка.</param>
    /// <returns>Соответствующий IMarketDataStreamService или null, если не поддерживается.</returns>
    public IMarketDataStreamService? GetService(string exchangeId, MarketType marketType)
    {
        // The exchange id is compared ignoring case. Any other exchange, including a null id, gets
        // null rather than an exception.
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Each market type maps to one shared instance passed in at construction. Nothing new is
        // created per call, despite the factory name.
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
        // An unknown exchange gets an empty list rather than null, so callers can enumerate the
        // result without a null check.
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<MarketType>();
        }

        // This must list exactly the market types handled by the switch in GetService, otherwise
        // discovery and lookup disagree.
        return [MarketType.Spot, MarketType.Futures];
    }
}
