/*
 * Pairs an event kind with the signal snapshot it concerns; both are fixed when the event is
 * built.
 */
namespace TradeSystem.Core.Flip;

public readonly struct FlipSignalEvent
{
    public FlipSignalEventKind Kind { get;}
    public FlipSignal Signal { get; }

    public FlipSignalEvent(FlipSignalEventKind kind, FlipSignal signal)
    {
        Kind = kind;
        Signal = signal;
    }
}
