/*
 * Resolves a market data stream service after a case-insensitive check that the id is "Bybit".
 * Spot returns the spot instance, Futures returns the linear instance, and anything else returns
 * null. The two discovery methods report "Bybit" and the same two market types, matching the pairs
 * that GetService resolves.
 */
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Bybit;

/// <summary>
/// Bybit의 마켓 데이터 스트림 서비스 팩토리 구현
/// </summary>
public sealed class BybitMarketDataStreamServiceFactory : IMarketDataStreamServiceFactory
{
    public const string ExchangeId = "Bybit";

    private readonly IMarketDataStreamService _spotService;
    private readonly IMarketDataStreamService _linearService;

    public BybitMarketDataStreamServiceFactory(
        IMarketDataStreamService spotService,
        IMarketDataStreamService linearService)
    {
        _spotService = spotService;
        _linearService = linearService;
    }

    public IMarketDataStreamService? GetService(string exchangeId, MarketType marketType)
    {
        if (!string.Equals(exchangeId, ExchangeId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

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
            // An unknown id yields an empty list rather than null, so callers can iterate the
            // result without a null check.
            return [];
        }

        return [MarketType.Spot, MarketType.Futures];
    }
}
