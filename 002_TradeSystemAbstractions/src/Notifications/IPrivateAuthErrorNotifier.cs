/*
 * Defines event arguments that carry an exchange id and a reason, and a notifier contract with a
 * Notify method and an AuthErrorOccurred event.
 */
using System;

namespace TradeSystem.Abstractions.Notifications;

public sealed class PrivateAuthErrorEventArgs : EventArgs
{
    public PrivateAuthErrorEventArgs(string exchangeId, string reason)
    {
        // A null exchange id throws ArgumentNullException, while a null reason becomes an empty
        // string, so Reason is never null.
        ExchangeId = exchangeId ?? throw new ArgumentNullException(nameof(exchangeId));
        Reason = reason ?? string.Empty;
    }

    public string ExchangeId { get; }
    public string Reason { get; }
}

public interface IPrivateAuthErrorNotifier
{
    event EventHandler<PrivateAuthErrorEventArgs> AuthErrorOccurred;

    void Notify(string exchangeId, string reason);
}
