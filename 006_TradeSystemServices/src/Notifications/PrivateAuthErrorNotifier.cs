using TradeSystem.Abstractions.Notifications;

namespace TradeSystem.Services.Notifications;

/// <summary>
/// Реализация через .NET event (Reactive не используем — нам не нужны операторы, только прямой доступ к Notify).
/// </summary>
public sealed class PrivateAuthErrorNotifier : IPrivateAuthErrorNotifier
{
    public event EventHandler<PrivateAuthErrorEventArgs>? AuthErrorOccurred;

    public void Notify(string exchangeId, string reason)
    {
        // Handlers run synchronously on the caller's thread. With no subscribers the notice is
        // dropped, and a handler exception reaches Notify's caller.
        AuthErrorOccurred?.Invoke(this, new PrivateAuthErrorEventArgs(exchangeId, reason));
    }
}
