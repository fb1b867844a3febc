/*
 * Resolves the GATE.IO WebSocket market-data stream service for a market type. GetService matches
 * the exchange id case-insensitively and then picks the Spot or Futures service supplied to the
 * constructor. GetSupportedExchanges and GetSupportedMarketTypes advertise exactly that one
 * exchange and those two markets.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.GateIo;

/// <summary>
/// Фабрика GATE.IO-сервисов WS-потоков данных по рынку, как
/// `IMarketDataStreamServiceFactory`.
/// </summary>
public sealed class GateIoMarketDataStreamServiceFactory : IMarketDataStreamServiceFactory
{
    private readonly IMarketDataStreamService _spotService;
    private readonly IMarketDataStreamService _futuresService;

    public GateIoMarketDataStreamServiceFactory(
        IMarketDataStreamService spotService,
        IMarketDataStreamService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    public IMarketDataStreamService? GetService(string exchangeId, MarketType marketType)
    {
        // Ordinal case-insensitive comparison: an id equal to GateIoExchange.Id apart from letter
        // case passes, anything else returns null.
        if (!string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase))
            return null;

        // Only Spot and Futures map to a stream service; other market types return null.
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
        // Unknown exchanges get an empty list, not null, so callers can enumerate without a null
        // check.
        return string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase)
            ? [MarketType.Spot, MarketType.Futures]
            : [];
    }
}
