/*
 * Declares a disposable listener that can be started and stopped, whose status is Stopped,
 * Listening or PortBusy, and whose StatusChanged event carries a status value.
 */
using System;

namespace TradeSystem.Abstractions.Lk;

public enum LkKeySyncListenerStatus
{
    Stopped,
    Listening,
    PortBusy
}

public interface ILkKeySyncListener : IDisposable
{
    LkKeySyncListenerStatus Status { get; }
    event Action<LkKeySyncListenerStatus> StatusChanged;
    void Start();
    void Stop();
}
