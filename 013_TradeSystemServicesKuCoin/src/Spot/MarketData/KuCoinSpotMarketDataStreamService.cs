/*
 * Spot variant of the shared KuCoin market-data stream service: it passes the coordinator and
 * logger to the base class and supplies only the "Spot" market-type label.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.Spot.MarketData;

/// <summary>Public spot market data over the UTA v2 WebSocket.</summary>
public sealed class KuCoinSpotMarketDataStreamService : BaseKuCoinMarketDataStreamService
{
    public KuCoinSpotMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<KuCoinSpotMarketDataStreamService> logger)
        : base(coordinator, logger)
    {
    }

    protected override string MarketTypeLabel => "Spot";
}
