/*
 * Listener states read through IExternalScreenerListener.Status and announced by its StatusChanged
 * event.
 */
namespace TradeSystem.Abstractions.ExternalScreener;

public enum ExternalScreenerListenerStatus
{
    Stopped,
    Listening,
    PortBusy
}
