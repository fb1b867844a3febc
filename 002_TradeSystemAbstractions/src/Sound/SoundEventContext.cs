/*
 * Immutable description of what triggered a sound: the event type plus an optional exchange,
 * market type and symbol. ForOrder requires all four values, while ForConnection leaves the symbol
 * null and makes the market type optional.
 */
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Sound;

public sealed class SoundEventContext
{
    public SoundEventType EventType { get; }
    public string? ExchangeId { get; }
    public MarketType? MarketType { get; }
    public string? Symbol { get; }

    public SoundEventContext(
        SoundEventType eventType,
        string? exchangeId = null,
        MarketType? marketType = null,
        string? symbol = null)
    {
        EventType  = eventType;
        ExchangeId = exchangeId;
        MarketType = marketType;
        Symbol     = symbol;
    }

    public static SoundEventContext ForOrder(
        SoundEventType eventType,
        string exchangeId,
        MarketType marketType,
        string symbol)
        => new(eventType, exchangeId, marketType, symbol);

    /// <summary>
    /// Connection events are tied to an exchange and can be narrowed to one market; this path never
    /// sets a symbol.
    /// </summary>
    public static SoundEventContext ForConnection(
        SoundEventType eventType,
        string exchangeId,
        MarketType? marketType = null)
        => new(eventType, exchangeId, marketType);
}
