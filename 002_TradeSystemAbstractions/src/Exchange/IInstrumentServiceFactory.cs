/*
 * Returns instrument services per exchange and market type and lists which combinations are
 * supported.
 */
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Exchange;

public interface IInstrumentServiceFactory
{
    IInstrumentService GetService(string exchangeId, MarketType marketType);
    IReadOnlyList<string> GetSupportedExchanges();
    IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId);
}
