/*
 * Points the shared BingX market-data stream base class at the USDT-M futures market: all stream
 * logic is inherited, and this class only answers IsSpot with false and supplies the label
 * "USDT-Futures".
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Services.BingX.Common;

namespace TradeSystem.Services.BingX.UsdtFutures.MarketData;

public sealed class BingXUsdtFuturesMarketDataStreamService : BaseBingXMarketDataStreamService
{
    public BingXUsdtFuturesMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<BingXUsdtFuturesMarketDataStreamService> logger)
        : base(coordinator, logger)
    {
    }

    protected override bool IsSpot => false;
    protected override string MarketTypeLabel => "USDT-Futures";
}
