/*
 * Timing settings per exchange for connection age, market data timeout, health checks, reconnect
 * delay, listen-key keepalive and subscribe throttling.
 */
namespace TradeSystem.Abstractions.Exchange;

public interface IExchangeConfiguration
{
    string ExchangeId { get; }
    TimeSpan MaxConnectionAge { get; }
    TimeSpan MarketDataTimeout { get; }
    TimeSpan HealthCheckInterval { get; }
    TimeSpan ReconnectDelay { get; }
    TimeSpan ListenKeyKeepaliveInterval { get; }
    TimeSpan SubscribeThrottleInterval { get; }
}
