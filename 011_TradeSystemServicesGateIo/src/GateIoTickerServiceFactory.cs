using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.GateIo;

/// <summary>
/// Фабрика GATE.IO-сервисов REST-тикеров по рынку, как `ITickerServiceFactory`
/// и прочие (`IInstrumentServiceFactory`, `IAccountInfoServiceFactory`):
/// Spot / USDT-M Futures сервисы.
/// </summary>
public sealed class GateIoTickerServiceFactory : ITickerServiceFactory
{
    private readonly ITickerService _spotService;
    /// <summary>
    /// May be null, in which case Futures is reported as supported but GetService returns null
    /// for it.
    /// </summary>
    private readonly ITickerService? _futuresService;

    public GateIoTickerServiceFactory(ITickerService spotService, ITickerService? futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    public ITickerService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase))
            return null;

        // Futures yields the futures service, which can be null; other markets always yield
        // null.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null,
        };
    }

    public IReadOnlyList<string> GetSupportedExchanges() => [GateIoExchange.Id];

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        // Lists Futures whether or not a futures service was supplied.
        return string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase)
            ? [MarketType.Spot, MarketType.Futures]
            : [];
    }
}
