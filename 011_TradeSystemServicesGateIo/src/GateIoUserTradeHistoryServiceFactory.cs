using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.GateIo;

/// <summary>
/// Фабрика GATE.IO-сервисов истории сделок по рынку — backfill-источник вкладки
/// «Сделки». Один сервис на рынок (Spot / USDT-M Futures).
/// </summary>
public sealed class GateIoUserTradeHistoryServiceFactory : IUserTradeHistoryServiceFactory
{
    private readonly IUserTradeHistoryService _spotService;
    private readonly IUserTradeHistoryService _usdtFuturesService;

    public GateIoUserTradeHistoryServiceFactory(
        IUserTradeHistoryService spotService,
        IUserTradeHistoryService usdtFuturesService)
    {
        _spotService = spotService;
        _usdtFuturesService = usdtFuturesService;
    }

    /// <summary>
    /// This factory takes no exchange id; other market types return null.
    /// </summary>
    public IUserTradeHistoryService? GetService(MarketType marketType) => marketType switch
    {
        MarketType.Spot => _spotService,
        MarketType.Futures => _usdtFuturesService,
        _ => null,
    };

    /// <summary>
    /// Always both services, in Spot then Futures order.
    /// </summary>
    public IReadOnlyList<IUserTradeHistoryService> GetAvailableServices() => [_spotService, _usdtFuturesService];
}
