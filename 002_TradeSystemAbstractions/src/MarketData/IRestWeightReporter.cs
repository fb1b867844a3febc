using System;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Optional interface for REST services that report their rolling 1-minute weight usage.
/// </summary>
public interface IRestWeightReporter
{
    /// <summary>Latest rolling-1m weight reported by the exchange, or <see langword="null"/> if none has been seen yet.</summary>
    int? UsedWeightLastMinute { get; }
    /// <summary>UTC instant the latest value was read; <see langword="null"/> when never set.</summary>
    DateTimeOffset? UsedWeightAt { get; }
}
