/*
 * Lifecycle states of a signal; there is no separate updated state.
 */
namespace TradeSystem.Core.Flip;

public enum FlipSignalStatus
{
    Open,
    Closed,
    Expired
}
