/*
 * Wraps a single futures position as an account update whose event type and update reason come
 * from the shared string table. It carries exactly one position and no balances, and it reports
 * its event time as the account update time.
 */
using System;
using System.Collections.Generic;
using App.Strings;
using TradeSystem.Core.Account;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Mexc.Futures.UserData;

public sealed class MexcFuturesAccountPositionUpdate : IAccountPositionUpdate
{
    private readonly long eventTime;
    /// <summary>
    /// Balances is always the shared empty array, so callers that iterate it see zero entries
    /// rather than null.
    /// </summary>
    private readonly IReadOnlyList<IBalance> balances = Array.Empty<IBalance>();
    private readonly IReadOnlyList<IPosition> positions;

    public string EventType => StringTable.GetString249();

    public long EventTime => eventTime;

    public long LastAccountUpdateTime => EventTime;

    public IReadOnlyList<IBalance> Balances => balances;

    public IReadOnlyList<IPosition> Positions => positions;

    public string UpdateReason => StringTable.GetString250();

    public MexcFuturesAccountPositionUpdate(long eventTime, IPosition position)
    {
        this.eventTime = eventTime;
        // The position is wrapped in a one-element array, so a null argument gives a list holding
        // one null entry.
        this.positions = new[] { position };
    }
}
