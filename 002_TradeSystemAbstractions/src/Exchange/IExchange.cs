/*
 * Bundles one exchange and market type with its services for market data streams, instruments,
 * account information and user data streams.
 */
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Exchange;

public interface IExchange
{
    // Properties
    string ExchangeId { get; }
    MarketType MarketType { get; }
    
    // Sub-services
    IMarketDataStreamService MarketDataStream { get; }
    IInstrumentService Instruments { get; }
    IAccountInfoService AccountInfo { get; }
    IUserDataStreamService UserDataStream { get; }
}
