using System;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;

namespace TradeSystem.Core.Trading;

/// <summary>
/// Represents an order intent that can be submitted to an exchange.
/// Separates the intent from the actual order execution.
/// </summary>
public readonly struct OrderIntent : IEquatable<OrderIntent>
{
    /// <summary>
    /// The instrument to trade.
    /// </summary>
    public Instrument Instrument { get; }

    /// <summary>
    /// The limit price for the order.
    /// </summary>
    public Price Price { get; }

    /// <summary>
    /// The quantity in lots.
    /// </summary>
    public Quantity Quantity { get; }

    /// <summary>
    /// Buy or sell side.
    /// </summary>
    public OrderSide Side { get; }

    /// <summary>
    /// Market, Limit, etc.
    /// </summary>
    public OrderType Type { get; }

    /// <summary>
    /// Time in force (GTC, IOC, FOK, GTD, PostOnly, Day).
    /// </summary>
    public TimeInForce TimeInForce { get; }

    /// <summary>
    /// When the intent was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; }

    /// <summary>
    /// Where this intent originated from.
    /// </summary>
    public OrderIntentSource Source { get; }

    /// <summary>
    /// Optional: Which window created this intent.
    /// Null if created from OrderBook click.
    /// </summary>
    public string? SourceWindowId { get; }

    /// <summary>
    /// Best bid price from marketData (for x-prefix logic).
    /// Optional: When null, x-prefix logic changes.
    /// </summary>
    public decimal? BestBidPrice { get; }

    /// <summary>
    /// Best ask price from marketData (for x-prefix logic).
    /// Optional: When null, x-prefix logic changes.
    /// </summary>
    public decimal? BestAskPrice { get; }
    
    /// <summary>
    /// Optional: The exact requested quote amount entered by the user.
    /// Used for precise execution badge reverse-engineering.
    /// </summary>
    public decimal? IntendedQuoteAmount { get; }

    /// <summary>
    /// Stop price for stop orders.
    /// </summary>
    public decimal? StopPrice { get; }

    /// <summary>
    /// Whether the order is a reduce-only order.
    /// </summary>
    public bool ReduceOnly { get; }

    /// <summary>
    /// The local client order ID reserved before exchange acknowledgement arrives.
    /// </summary>
    public string? PendingClientOrderId { get; }

    /// <summary>
    /// Creates a new OrderIntent.
    /// </summary>
    public OrderIntent(
        Instrument instrument,
        Price price,
        Quantity quantity,
        OrderSide side,
        OrderType type,
        TimeInForce timeInForce,
        OrderIntentSource source,
        string? sourceWindowId = null,
        decimal? bestBidPrice = null,
        decimal? bestAskPrice = null,
        decimal? intendedQuoteAmount = null,
        decimal? stopPrice = null,
        bool reduceOnly = false,
        string? pendingClientOrderId = null)
    {
        // CreatedAt is stamped at construction, so every With copy gets a fresh timestamp.
        Instrument = instrument;
        Price = price;
        Quantity = quantity;
        Side = side;
        Type = type;
        TimeInForce = timeInForce;
        // Taken in UTC so comparisons do not depend on the machine's time zone.
        CreatedAt = DateTimeOffset.UtcNow;
        Source = source;
        SourceWindowId = sourceWindowId;
        BestBidPrice = bestBidPrice;
        BestAskPrice = bestAskPrice;
        IntendedQuoteAmount = intendedQuoteAmount;
        StopPrice = stopPrice;
        ReduceOnly = reduceOnly;
        PendingClientOrderId = pendingClientOrderId;
    }

    /// <summary>
    /// Creates a copy with modified price.
    /// </summary>
    public OrderIntent WithPrice(Price newPrice)
    {
        // Every With method rebuilds through the constructor, carrying all other fields over
        // unchanged, including the pending client order id.
        return new OrderIntent(
            Instrument,
            newPrice,
            Quantity,
            Side,
            Type,
            TimeInForce,
            Source,
            SourceWindowId,
            BestBidPrice,
            BestAskPrice,
            IntendedQuoteAmount,
            StopPrice,
            ReduceOnly,
            PendingClientOrderId);
    }

    /// <summary>
    /// Creates a copy with modified quantity.
    /// </summary>
    public OrderIntent WithQuantity(Quantity newQuantity)
    {
        return new OrderIntent(
            Instrument,
            Price,
            newQuantity,
            Side,
            Type,
            TimeInForce,
            Source,
            SourceWindowId,
            BestBidPrice,
            BestAskPrice,
            IntendedQuoteAmount,
            StopPrice,
            ReduceOnly,
            PendingClientOrderId);
    }

    /// <summary>
    /// Creates a copy with modified side.
    /// </summary>
    public OrderIntent WithSide(OrderSide newSide)
    {
        return new OrderIntent(
            Instrument,
            Price,
            Quantity,
            newSide,
            Type,
            TimeInForce,
            Source,
            SourceWindowId,
            BestBidPrice,
            BestAskPrice,
            IntendedQuoteAmount,
            StopPrice,
            ReduceOnly,
            PendingClientOrderId);
    }

    /// <summary>
    /// Creates a copy with modified type.
    /// </summary>
    public OrderIntent WithType(OrderType newType)
    {
        return new OrderIntent(
            Instrument,
            Price,
            Quantity,
            Side,
            newType,
            TimeInForce,
            Source,
            SourceWindowId,
            BestBidPrice,
            BestAskPrice,
            IntendedQuoteAmount,
            StopPrice,
            ReduceOnly,
            PendingClientOrderId);
    }

    /// <summary>
    /// Creates a copy with modified stop price.
    /// </summary>
    public OrderIntent WithStopPrice(decimal stopPrice)
    {
        // Unlike the nullable stored field, this always sets a stop price; there is no way to
        // clear it through a copy.
        return new OrderIntent(
            Instrument,
            Price,
            Quantity,
            Side,
            Type,
            TimeInForce,
            Source,
            SourceWindowId,
            BestBidPrice,
            BestAskPrice,
            IntendedQuoteAmount,
            stopPrice,
            ReduceOnly,
            PendingClientOrderId);
    }

    /// <summary>
    /// Value equality comparison.
    /// </summary>
    public bool Equals(OrderIntent other)
        => Instrument.Equals(other.Instrument) &&
           Price.Equals(other.Price) &&
           Quantity.Value == other.Quantity.Value &&
           Side == other.Side &&
           Type == other.Type &&
           TimeInForce == other.TimeInForce &&
           Source == other.Source &&
           SourceWindowId == other.SourceWindowId;

    /// <inheritdoc/>
    public override bool Equals(object? obj)
        => obj is OrderIntent other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode()
        => HashCode.Combine(Instrument, Price, Quantity.Value, Side, Type, TimeInForce, Source, SourceWindowId);

    /// <inheritdoc/>
    public override string ToString()
        => $"{Side} {Quantity.Value} {Instrument.Symbol.Value} @ {Price.Value}, {Type}, {TimeInForce})";

    public static bool operator ==(OrderIntent left, OrderIntent right) => left.Equals(right);
    public static bool operator !=(OrderIntent left, OrderIntent right) => !left.Equals(right);
}
