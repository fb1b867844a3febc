/*
 * Resolves an exchange by id and market type, listing supported exchanges and market types.
 */
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Exchange;

public interface IExchangeRegistry
{
    IExchange GetExchange(string exchangeId, MarketType marketType);
    IReadOnlyList<string> GetSupportedExchanges();
    IReadOnlyList<MarketType> GetSupportedMarketTypes(string exchangeId);
}
