namespace TradeSystem.Abstractions.ExternalScreener;

/// <summary>Listener for external screener requests.</summary>
public interface IExternalScreenerListener : IDisposable
{
    ExternalScreenerListenerStatus Status { get; }

    /// <summary>Port actually bound, or null when not bound.</summary>
    int? BoundPort { get; }

    event Action<ExternalScreenerListenerStatus>? StatusChanged;

    /// <summary>
    /// Status changes are announced through StatusChanged.
    /// </summary>
    void Start();
    void Stop();
}
