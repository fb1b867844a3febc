/*
 * Gate.io spot variant of the shared market-data stream base, adding no logic of its own beyond
 * the "spot" channel prefix, the spot flag and the "Spot" label.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.GateIo.Common;

namespace TradeSystem.Services.GateIo.Spot.MarketData;

public sealed class GateIoSpotMarketDataStreamService : BaseGateIoMarketDataStreamService
{
    protected override string ChannelPrefix => "spot";
    protected override bool IsSpot => true;
    protected override string MarketTypeLabel => "Spot";

    public GateIoSpotMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<GateIoSpotMarketDataStreamService> logger)
        : base(coordinator, logger)
    {
    }
}
