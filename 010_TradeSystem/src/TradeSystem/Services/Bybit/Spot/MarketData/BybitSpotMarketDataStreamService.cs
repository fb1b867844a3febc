using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.Bybit.Common;

namespace TradeSystem.Services.Bybit.Spot.MarketData;

/// <summary>
/// Сервис публичного websocket-потока рыночных данных Bybit Spot.
/// Использует общий координатор для устойчивого переподключения.
/// </summary>
public sealed class BybitSpotMarketDataStreamService : BaseBybitMarketDataStreamService
{
    /// <summary>
    /// Only the label is spot-specific; connection handling and reconnects are done by the shared
    /// coordinator passed to the base.
    /// </summary>
    protected override string MarketTypeLabel => ConstBybitSpot.MarketTypeLabel;

    public BybitSpotMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<BybitSpotMarketDataStreamService> logger)
        : base(coordinator, logger)
    {
    }
}
