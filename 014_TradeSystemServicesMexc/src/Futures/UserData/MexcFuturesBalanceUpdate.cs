/*
 * Holds one asset's futures balance figures as an immutable balance update. The constructor copies
 * in the available, frozen, position margin and equity amounts, and the getters return them
 * unchanged.
 */
using App.Strings;
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Mexc.Futures.UserData;

public sealed class MexcFuturesBalanceUpdate : IBalanceUpdate
{
    private readonly long eventTime;
    private readonly string asset;
    private readonly decimal availableBalance;
    private readonly decimal frozenBalance;
    private readonly decimal positionMargin;
    private readonly decimal equity;

    /// <summary>
    /// The event type text comes from the shared string table, not from the constructor input.
    /// </summary>
    public string EventType => StringTable.GetString251();

    public long EventTime => eventTime;

    public string Asset => asset;

    /// <summary>
    /// This is always zero because the type carries absolute amounts, not a change, so summing
    /// BalanceDelta across updates yields zero.
    /// </summary>
    public decimal BalanceDelta => 0m;

    /// <summary>
    /// The clear time repeats the event time, since no separate clear timestamp is stored.
    /// </summary>
    public long ClearTime => EventTime;

    public decimal AvailableBalance => availableBalance;

    public decimal FrozenBalance => frozenBalance;

    public decimal PositionMargin => positionMargin;

    public decimal Equity => equity;

    public MexcFuturesBalanceUpdate(
        long eventTime,
        string asset,
        decimal availableBalance,
        decimal frozenBalance,
        decimal positionMargin,
        decimal equity)
    {
        this.eventTime = eventTime;
        this.asset = asset;
        this.availableBalance = availableBalance;
        this.frozenBalance = frozenBalance;
        this.positionMargin = positionMargin;
        this.equity = equity;
    }
}
