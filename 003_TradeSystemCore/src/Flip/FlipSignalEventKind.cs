/*
 * Kinds of change reported for a signal: opened, updated, closed or expired.
 */
namespace TradeSystem.Core.Flip;

public enum FlipSignalEventKind
{
    Opened,
    Updated,
    Closed,
    Expired
}
