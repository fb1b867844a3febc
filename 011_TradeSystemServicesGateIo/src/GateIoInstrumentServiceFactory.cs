/*
 * Resolves the GATE.IO instrument service for a market type: GetService first checks the exchange
 * id, then maps Spot and Futures to the two injected services. GetSupportedMarketTypes reports
 * those same two markets, so the advertised list matches what GetService can return.
 */
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.GateIo;

/// <summary>
/// Фабрика GATE.IO-сервисов инструментов по рынку, как `IExchangeApiServiceFactory`
/// и `IAccountInfoServiceFactory`.
/// </summary>
public sealed class GateIoInstrumentServiceFactory : IInstrumentServiceFactory
{
    private readonly IInstrumentService _spotService;
    private readonly IInstrumentService _futuresService;

    public GateIoInstrumentServiceFactory(IInstrumentService spotService, IInstrumentService futuresService)
    {
        _spotService = spotService;
        _futuresService = futuresService;
    }

    public IInstrumentService? GetService(string exchangeId, MarketType marketType)
    {
        // The comparison ignores letter case, so an id differing from GateIoExchange.Id only in
        // case still resolves; any other id returns null before the market is examined.
        if (!string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase))
            return null;

        // Any market type other than Spot or Futures has no instrument service and returns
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
        // A foreign exchange id yields an empty list rather than null.
        return string.Equals(exchangeId, GateIoExchange.Id, StringComparison.OrdinalIgnoreCase)
            ? [MarketType.Spot, MarketType.Futures]
            : [];
    }
}
