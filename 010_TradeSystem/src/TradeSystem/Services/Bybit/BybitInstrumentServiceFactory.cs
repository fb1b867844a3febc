/*
 * Routes an exchange id and market type to one of two injected instrument services: Spot gets the
 * spot instance and Futures the linear one. Any id other than "Bybit" (case ignored) or any other
 * market type gives null. GetSupportedMarketTypes lists exactly the two types that GetService
 * resolves.
 */
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit;

public sealed class BybitInstrumentServiceFactory : IInstrumentServiceFactory
{
    public const string ExchangeId = "Bybit";

    private readonly IInstrumentService _spotService;
    private readonly IInstrumentService _linearService;

    public BybitInstrumentServiceFactory(
        IInstrumentService spotService,
        IInstrumentService linearService)
    {
        _spotService = spotService;
        _linearService = linearService;
    }

    public IInstrumentService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For example, ("BYBIT", Futures) returns the linear service, while ("Bybit", any other
        // MarketType value) falls to the default arm and returns null.
        return marketType switch
        {
            MarketType.Spot => _spotService,
            MarketType.Futures => _linearService,
            _ => null
        };
    }

    public IReadOnlyList<string> GetSupportedExchanges() => [ExchangeId];

    public IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId)
    {
        if (!string.Equals(exchangeId, ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<MarketType>();
        }

        return [MarketType.Spot, MarketType.Futures];
    }
}
