/*
 * Carries a read-only notice that a stop or take order for an instrument changed, together with
 * the reason.
 */
using System;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Trading;

public sealed class StopTakeChangedEvent
{
    public Instrument Instrument { get; }
    public StopTakeType Type { get; }
    public StopTakeChangeReason Reason { get; }
    public StopTakeOrder Order { get; }

    public StopTakeChangedEvent(
        Instrument instrument,
        StopTakeType type,
        StopTakeChangeReason reason,
        StopTakeOrder? order = null)
    {
        Instrument = instrument;
        Type = type;
        Reason = reason;
        Order = order;
    }

    /// <summary>
    /// Shows only type, reason and symbol, leaving out the order itself.
    /// </summary>
    public override string ToString() =>
        $"{Type} {Reason} for {Instrument.Symbol.Value}";
}
