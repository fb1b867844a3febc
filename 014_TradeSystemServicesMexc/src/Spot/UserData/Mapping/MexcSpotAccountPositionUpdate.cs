using System.Collections.Generic;
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Mexc.Spot.UserData.Mapping;

/// <summary>
/// Spot account position update derived from outbound account position proto messages.
/// </summary>
public sealed class MexcSpotAccountPositionUpdate : IAccountPositionUpdate
{
    /// <inheritdoc />
    public string EventType => "outboundAccountPosition";

    /// <inheritdoc />
    public long EventTime { get; }

    /// <inheritdoc />
    public long LastAccountUpdateTime { get; }

    /// <inheritdoc />
    public IReadOnlyList<IBalance> Balances { get; }

    /// <inheritdoc />
    public string? UpdateReason => null;

    /// <summary>
    /// Creates an account position update.
    /// </summary>
    /// <param name="eventTime">Event time in ms.</param>
    /// <param name="balances">Balance changes.</param>
    public MexcSpotAccountPositionUpdate(long eventTime, IReadOnlyList<IBalance> balances)
    {
        // The spot message has a single time, so it is used for both the event time and the last
        // account update time.
        EventTime = eventTime;
        LastAccountUpdateTime = eventTime;
        Balances = balances;
    }
}
