using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.GateIo;

/// <summary>
/// Фабрика GATE.IO-сервисов WS-тикеров по рынку (Spot и USDT-M Futures).
/// </summary>
public sealed class GateIoTickerStreamServiceFactory : ITickerStreamServiceFactory
{
    private readonly ITickerStreamService _spotService;
    /// <summary>
    /// Nullable: with no futures ticker stream, Futures resolves to null.
    /// </summary>
    private readonly ITickerStreamService? _futuresService;

    public GateIoTickerStreamServiceFactory(
        ITickerStreamService spotService,
        ITickerStreamService? futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    public ITickerStreamService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase))
            return null;

        // Other market types return null; Futures returns null too when no futures service was
        // supplied.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null,
        };
    }
}
