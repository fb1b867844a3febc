/*
 * Impulse events arrive in batches through EventsReceived, connection state through
 * ConnectionChanged and IsConnected, and GetRecent fetches them on demand.
 */
using TradeSystem.Core.Impulses;

namespace TradeSystem.Abstractions.Impulses;

public interface IImpulseEventSource
{
    event Action<IReadOnlyList<ImpulseEvent>>? EventsReceived;

    event Action<bool>? ConnectionChanged;

    bool IsConnected { get; }

    Task<IReadOnlyList<ImpulseEvent>> GetRecent(CancellationToken cancellationToken);

    void Refresh();
}
