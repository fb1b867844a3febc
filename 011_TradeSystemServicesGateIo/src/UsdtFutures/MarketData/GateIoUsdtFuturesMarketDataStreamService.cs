using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Services.GateIo.Common;

namespace TradeSystem.Services.GateIo.UsdtFutures.MarketData;

/// <summary>Публичный <c>GateIo</c> USDT-Futures <c>futures.*</c> поверх
/// <see cref="BaseGateIoMarketDataStreamService"/> — общая база со spot-сервисом,
/// различается префиксом каналов.</summary>
public sealed class GateIoUsdtFuturesMarketDataStreamService : BaseGateIoMarketDataStreamService
{
    /// <inheritdoc />
    protected override string ChannelPrefix => "futures";

    /// <inheritdoc />
    protected override bool IsSpot => false;

    /// <inheritdoc />
    protected override string MarketTypeLabel => "USDT-Futures";

    /// <inheritdoc />
    public GateIoUsdtFuturesMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<GateIoUsdtFuturesMarketDataStreamService> logger)
        : base(coordinator, logger)
    {
    }
}
