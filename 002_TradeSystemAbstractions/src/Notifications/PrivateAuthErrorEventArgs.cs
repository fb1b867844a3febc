/*
 * Event data for an auth error on private exchange keys: the exchange id and a reason text, both
 * read-only.
 */
namespace TradeSystem.Abstractions.Notifications;

public sealed class PrivateAuthErrorEventArgs : EventArgs
{
    public string ExchangeId { get; }
    public string Reason { get; }

    public PrivateAuthErrorEventArgs(string exchangeId, string reason)
    {
        ExchangeId = exchangeId;
        Reason = reason;
    }
}
