namespace TradeSystem.Abstractions.Lk;

/// <summary>
/// Ответ сервера личного кабинета 401 (Unauthorized).
/// Не путать с <see cref="TradeSystem.Abstractions.Notifications.PrivateAuthErrorEventArgs"/>,
/// который относится к приватным биржевым ключам, а не к токену личного кабинета.
/// </summary>
public sealed class LkUnauthorizedException : Exception
{
    /// <summary>
    /// Thrown for a 401 from the personal-account server, so callers can tell an expired token
    /// apart from other errors.
    /// </summary>
    public LkUnauthorizedException(string message) : base(message)
    {
    }
}
