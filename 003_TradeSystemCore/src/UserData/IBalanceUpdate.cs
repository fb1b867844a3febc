namespace TradeSystem.Core.UserData;

/// <summary>
/// Balance update event from user data stream
/// </summary>
public interface IBalanceUpdate : IUserDataEvent
{
    /// <summary>
    /// Asset name (e.g., BTC, USDT)
    /// </summary>
    string Asset { get; }

    /// <summary>
    /// Balance delta (positive = increase, negative = decrease)
    /// </summary>
    decimal BalanceDelta { get; }

    /// <summary>
    /// Time of balance update clearing (if applicable)
    /// </summary>
    long ClearTime { get; }
}
