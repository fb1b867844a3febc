/*
 * Specializes the shared KuCoin market data stream base for USDT futures, supplying only a market
 * type label and passing the coordinator and logger straight to the base.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.KuCoin.Common;

namespace TradeSystem.Services.KuCoin.UsdtFutures.MarketData;

public sealed class KuCoinUsdtFuturesMarketDataStreamService : BaseKuCoinMarketDataStreamService
{
    protected override string MarketTypeLabel => "USDT-Futures";

    public KuCoinUsdtFuturesMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<KuCoinUsdtFuturesMarketDataStreamService> logger)
        : base(coordinator, logger)
    {
    }
}
