using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.WebSocket;
using TradeSystem.Core.Common;
using TradeSystem.Services.Bybit.Common;

namespace TradeSystem.Services.Bybit.Linear.MarketData;

/// <summary>
/// Provides a ticker data stream over Bybit linear perpetual WebSocket connections.
/// </summary>
public sealed class BybitLinearMarketDataStreamService : BaseBybitMarketDataStreamService
{
    /// <summary>
    /// Label the base stream service uses for this market; the type otherwise adds no behaviour
    /// over the base.
    /// </summary>
    protected override string MarketTypeLabel => "linear";

    public BybitLinearMarketDataStreamService(
        IExchangeStreamCoordinator coordinator,
        ILogger<BybitLinearMarketDataStreamService> logger)
        : base(coordinator, logger)
    {
    }
}
