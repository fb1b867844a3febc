/*
 * Classifies a local order book's freshness from the server time, the time of the last book event
 * and the age of the last trade.
 */
namespace TradeSystem.Core.OrderBook;

/// <summary>TTL staleness policy for a local order book.</summary>
public static class OrderBookStaleness
{
    public const long StaleThresholdMs = 3_000;
    public const long OverlayThresholdMs = 10_000;
    public const long TradesFlowingWindowMs = 10_000;

    public static Result Evaluate(long nowServerMs, long? lastEventTimeMs, long lastTradeAgeMs)
    {
        // With no event seen yet, staleness is -1 and both flags come out false.
        var staleness = lastEventTimeMs.HasValue ? nowServerMs - lastEventTimeMs.Value : -1L;
        var isStale = staleness > StaleThresholdMs;
        // A negative trade age counts as no trades flowing.
        var tradesFlowing = lastTradeAgeMs >= 0 && lastTradeAgeMs < TradesFlowingWindowMs;
        // For example, 12,000 ms since the last event with a trade 2,000 ms ago sets OverlayStale.
        var overlayStale = lastEventTimeMs.HasValue && staleness > OverlayThresholdMs && tradesFlowing;
        return new Result(staleness, isStale, overlayStale);
    }

    public readonly record struct Result(long StalenessMs, bool IsStale, bool OverlayStale);
}
