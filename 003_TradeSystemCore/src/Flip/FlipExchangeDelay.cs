/*
 * Read-only value type pairing an exchange id with a delay in milliseconds and a
 * messages-per-second rate.
 */
namespace TradeSystem.Core.Flip;

public readonly struct FlipExchangeDelay
{
    public FlipExchangeDelay(string exchangeId, double delayMs, double messagesPerSecond)
    {
        ExchangeId = exchangeId;
        DelayMs = delayMs;
        MessagesPerSecond = messagesPerSecond;
    }

    public string ExchangeId { get; }
    public double DelayMs { get; }
    public double MessagesPerSecond { get; }
}
