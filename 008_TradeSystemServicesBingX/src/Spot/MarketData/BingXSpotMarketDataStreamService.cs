using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.BingX.Common;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.BingX.Spot.MarketData;

/// <summary>
/// Публичный поток рыночных данных BingX Spot.
/// Вся подписочная/маршрутная логика — в базовом классе.
/// </summary>
public sealed class BingXSpotMarketDataStreamService : BaseBingXMarketDataStreamService
{
    public BingXSpotMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<BingXSpotMarketDataStreamService> logger)
        : base(coordinator, logger)
    {
    }

    /// <summary>
    /// Marks this instance for spot channels; subscription and routing live in the base class.
    /// </summary>
    protected override bool IsSpot => true;
    protected override string MarketTypeLabel => "Spot";
}
