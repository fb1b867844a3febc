using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.BingX;

/// <summary>
/// Фабрика исторических торгов пользователя для BingX.
/// Создает соответствующий сервис исторических торгов в зависимости от типа рынка.
/// </summary>
public sealed class BingXUserTradeHistoryServiceFactory : IUserTradeHistoryServiceFactory
{
    private readonly IUserTradeHistoryService _spotService;
    private readonly IUserTradeHistoryService _usdtFuturesService;

    /// <summary>
    /// Инициализирует новый экземпляр фабрики.
    /// </summary>
    /// <param name="spotService">Сервис исторических торгов для spot рынка BingX.</param>
    /// <param name="usdtFuturesService">Сервис исторических торгов для USDT фьючерсов BingX.</param>
    public BingXUserTradeHistoryServiceFactory(
        IUserTradeHistoryService spotService,
        IUserTradeHistoryService usdtFuturesService)
    {
        _spotService = spotService;
        _usdtFuturesService = usdtFuturesService;
    }

    /// <summary>
    /// Получает сервис для указанного типа рынка BingX.
    /// </summary>
    /// <param name="marketType">Тип рынка.</param>
    /// <returns>Сервис для указанного типа рынка.</returns>
    public IUserTradeHistoryService? GetService(MarketType marketType)
    {
        // Unlike the other factories, there is no exchange id check here. Selection is by market
        // type alone, and anything other than Spot or Futures returns null.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _usdtFuturesService,
            _ => null
        };
    }

    /// <summary>
    /// Получает все доступные сервисы для данной фабрики.
    /// </summary>
    /// <returns>Список доступных сервисов.</returns>
    public IReadOnlyList<IUserTradeHistoryService> GetAvailableServices()
    {
        // The order is always spot first, then USDT futures. Both entries are the instances given
        // at construction.
        return [_spotService, _usdtFuturesService];
    }
}
