using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.BingX;

/// <summary>
/// Фабрика сервисов инструментов для BingX биржи.
/// </summary>
public sealed class BingXInstrumentServiceFactory : IInstrumentServiceFactory
{
    private readonly IInstrumentService _spotService;
    private readonly IInstrumentService _futuresService;

    /// <summary>
    /// Инициализирует новый экземпляр фабрики.
    /// </summary>
    public BingXInstrumentServiceFactory(
        IInstrumentService spotService,
        IInstrumentService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    /// <inheritdoc />
    public IInstrumentService? GetService(string exchangeId, MarketType marketType)
    {
        // The comparison ignores case. A null or different exchange id yields null, so callers can
        // try several factories in turn.
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
            return null;

        // Only Spot and Futures map to a service. Every other market type returns null.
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
        if (!string.Equals(exchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<MarketType>();

        // Keep this list matching the switch in GetService, or callers will be offered a market
        // type that then resolves to null.
        return [MarketType.Spot, MarketType.Futures];
    }
}
