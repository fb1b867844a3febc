using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.GateIo;

/// <summary>
/// Фабрика GATE.IO-сервисов WS-свечей по рынку (Spot и USDT-M Futures).
/// </summary>
public sealed class GateIoKlineStreamServiceFactory : IKlineStreamServiceFactory
{
    private readonly IKlineStreamService _spotService;
    /// <summary>
    /// Nullable: the futures stream may be absent, and then Futures also resolves to null.
    /// </summary>
    private readonly IKlineStreamService? _futuresService;

    public GateIoKlineStreamServiceFactory(
        IKlineStreamService spotService,
        IKlineStreamService? futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    public IKlineStreamService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase))
            return null;

        // Futures can return null when no futures service was supplied, the same as an
        // unsupported market.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _futuresService,
            _ => null,
        };
    }
}
