using TradeSystem.Abstractions.Account;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.GateIo;

/// <summary>
/// Фабрика GATE.IO-сервисов аккаунта по рынку, как `IExchangeApiServiceFactory`.
/// Spot и USDT-M Futures отдают свои реализации.
/// </summary>
public sealed class GateIoAccountInfoServiceFactory : IAccountInfoServiceFactory
{
    private readonly IAccountInfoService _spotService;
    private readonly IAccountInfoService _usdtFuturesService;

    public GateIoAccountInfoServiceFactory(
        IAccountInfoService spotService,
        IAccountInfoService usdtFuturesService)
    {
        _spotService = spotService;
        _usdtFuturesService = usdtFuturesService;
    }

    public IAccountInfoService? GetService(string exchangeId, MarketType marketType)
    {
        // Exchange ids are matched case-insensitively, so any casing of the GATE.IO id selects
        // these services; any other id gets null rather than an exception.
        if (!string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase))
            return null;

        // Only Spot and Futures have services here; every other market type yields null, so
        // callers must handle a missing service.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _usdtFuturesService,
            _ => null,
        };
    }

    public IReadOnlyList<string> GetSupportedExchanges() => [GateIoExchange.Id];

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        // Kept in step with GetService: the markets listed here are exactly the ones that return a
        // service.
        return string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase)
            ? [MarketType.Spot, MarketType.Futures]
            : [];
    }
}
