namespace TradeSystem.Abstractions.Exchange;

/// <summary>
/// Supplies request timestamps corrected by the measured server offset, so signed requests are not
/// rejected for clock skew.
/// </summary>
public interface IServerTimeSynchronizer
{
    /// <summary>Timestamp of synchronized time (ms)</summary>
    long GetTimestamp();

    /// <summary>Time offset from server (ms)</summary>
    long OffsetMs { get; }

    /// <summary>Synchronize time with server (ping → measure RTT → adjust offset)</summary>
    Task Synchronize(CancellationToken cancellationToken = default);
}
