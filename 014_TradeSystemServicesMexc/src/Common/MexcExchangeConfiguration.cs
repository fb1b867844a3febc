using TradeSystem.Abstractions.Exchange;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Mexc;

/// <summary>
/// MEXC connection timings: the <see cref="IExchangeConfiguration"/> values plus the futures
/// private WebSocket's ping interval.
/// </summary>
public sealed class MexcExchangeConfiguration : IExchangeConfiguration
{
    public string ExchangeId => ExchangeIds.Mexc;

    /// <summary>MEXC closes a WebSocket after 24 hours.</summary>
    public TimeSpan MaxConnectionAge { get; init; } = TimeSpan.FromHours(23);

    public TimeSpan MarketDataTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan HealthCheckInterval { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan ReconnectDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>A spot listen key lives 60 minutes; it is extended every 30.</summary>
    public TimeSpan ListenKeyKeepaliveInterval { get; init; } = TimeSpan.FromMinutes(30);

    public TimeSpan SubscribeThrottleInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>The futures WebSocket drops a connection that sends no ping for a minute.</summary>
    public TimeSpan FuturesPingInterval { get; init; } = TimeSpan.FromSeconds(15);
}
