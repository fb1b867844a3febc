/*
 * A Bitget market data stream that differs from its base only by InstType and MarketTypeLabel,
 * both read from StringCache. Everything else is inherited from BaseBitgetMarketDataStreamService,
 * which receives the coordinator and logger unchanged.
 */
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.Bitget.Common;

namespace TradeSystem.Services.Bitget.UsdtFutures.MarketData;

/// <summary>Realtime market data stream service for Bitget USDT-FUTURES market.</summary>
public sealed class BitgetUsdtFuturesMarketDataStreamService : BaseBitgetMarketDataStreamService
{
    protected override string InstType => StringCache.GetText42();
    protected override string MarketTypeLabel => StringCache.GetText258();

    public BitgetUsdtFuturesMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<BitgetUsdtFuturesMarketDataStreamService> logger)
        : base(coordinator, logger)
    {
    }
}
