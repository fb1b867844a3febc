using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.BingX;

/// <summary>
/// Фабрика для создания BingX Ticker Stream сервисов.
/// Использует паттерн Strategy для выбора правильной реализации в зависимости от типа рынка.
/// </summary>
public sealed class BingXTickerStreamServiceFactory : ITickerStreamServiceFactory
{
    private readonly ITickerStreamService _spotService;
    private readonly ITickerStreamService _futuresService;

    /// <summary>
    /// Инициализирует новую фабрику BingX Ticker Stream-сервисов.
    /// </summary>
    /// <param name="spotService">Сервис для Spot рынка.</param>
    /// <param name="futuresService">Сервис для Futures рынка.</param>
    public BingXTickerStreamServiceFactory(
        ITickerStreamService spotService,
        ITickerStreamService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <summary>
    /// Получает ITickerStreamService для указанного биржи и типа рынка.
    /// </summary>
    /// <param name="exchangeId">Идентификатор биржи.</param>
    /// <param name="marketType">Тип рынка.</param>
    /// <returns>Соответствующий ITickerStreamService или null, если не поддерживается.</returns>
    public ITickerStreamService? GetService(string exchangeId, MarketType marketType)
    {
        // The exchange id is compared ignoring case. Any other exchange, including a null id, gets
        // null, so callers must handle an unsupported pair.
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
            return null;

        // The same stream service instance is returned on every call for a market type. Market
        // types other than Spot and Futures give null.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null
        };
    }
}
