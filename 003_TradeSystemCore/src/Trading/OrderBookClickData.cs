using System;
using TradeSystem.Core.Common;

namespace TradeSystem.Core.Trading;

/// <summary>
/// Data model for order book click events.
/// Separates price clicks from quantity clicks for proper x-prefix detection.
/// </summary>
public readonly struct OrderBookClickData : IEquatable<OrderBookClickData>
{
    /// <summary>
    /// The price level that was clicked.
    /// </summary>
    public Price Price { get; }

    /// <summary>
    /// The quantity at the clicked level (or zero if clicked on price badge).
    /// </summary>
    public Quantity Quantity { get; }

    /// <summary>
    /// The direction of the click (Bid = sell, Ask = buy).
    /// </summary>
    public bool IsBidSide { get; }

    /// <summary>
    /// Timestamp when the click occurred.
    /// </summary>
    public DateTimeOffset ClickTime { get; }

    /// <summary>
    /// Whether the click was on the price badge (vs quantity cell).
    /// Used to handle the [x{price}] -> [{price}] format change after auto-fill.
    /// </summary>
    public bool IsPriceClick { get; }

    /// <summary>
    /// Whether the click was on the quantity cell (vs price badge).
    /// Used to handle the [x{price}] -> [{price}] format change after auto-fill.
    /// </summary>
    public bool IsQuantityClick { get; }

    /// <summary>
    /// Creates a new OrderBookClickData instance.
    /// </summary>
    public OrderBookClickData(Price price, Quantity quantity, bool isBidSide, bool isPriceClick = true, bool isQuantityClick = false)
    {
        // Price and quantity clicks are passed as separate flags, so both or neither may be set.
        Price = price;
        Quantity = quantity;
        IsBidSide = isBidSide;
        // The click time is taken here; two clicks on the same level still compare equal since
        // ClickTime is left out of equality.
        ClickTime = DateTimeOffset.UtcNow;
        IsPriceClick = isPriceClick;
        IsQuantityClick = isQuantityClick;
    }

    /// <summary>
    /// Creates a click on the bid side (sell intent).
    /// </summary>
    /// <param name="price">The clicked price level.</param>
    /// <param name="quantity">The quantity at that level.</param>
    /// <param name="isPriceClick">Whether click was on price badge (default: true) vs quantity cell.</param>
    public static OrderBookClickData Bid(Price price, Quantity quantity, bool isPriceClick = true)
        => new(price, quantity, isBidSide: true, isPriceClick, isQuantityClick: !isPriceClick);

    /// <summary>
    /// Creates a click on the ask side (buy intent).
    /// </summary>
    /// <param name="price">The clicked price level.</param>
    /// <param name="quantity">The quantity at that level.</param>
    /// <param name="isPriceClick">Whether click was on price badge (default: true) vs quantity cell.</param>
    public static OrderBookClickData Ask(Price price, Quantity quantity, bool isPriceClick = true)
        => new(price, quantity, isBidSide: false, isPriceClick, isQuantityClick: !isPriceClick);

    /// <summary>
    /// Empty click data (for cleared states).
    /// </summary>
    public static OrderBookClickData Empty => new(
        new Price(0m),
        new Quantity(0m),
        isBidSide: false,
        isPriceClick: false,
        isQuantityClick: false);

    /// <summary>
    /// Whether this click data represents an empty/cleared state.
    /// </summary>
    public bool IsEmpty => Price.Value == 0m && Quantity.Value == 0m;

    /// <inheritdoc/>
    public bool Equals(OrderBookClickData other)
        => Price.Equals(other.Price) &&
           Quantity.Value == other.Quantity.Value &&
           IsBidSide == other.IsBidSide &&
           IsPriceClick == other.IsPriceClick &&
           IsQuantityClick == other.IsQuantityClick;

    /// <inheritdoc/>
    public override bool Equals(object? obj)
        => obj is OrderBookClickData other && Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode()
        => HashCode.Combine(Price, Quantity.Value, IsBidSide, IsPriceClick, IsQuantityClick);

    /// <inheritdoc/>
    public override string ToString()
    {
        // Price takes precedence when both click flags are set.
        var side = IsBidSide ? "BID" : "ASK";
        var clickType = IsPriceClick ? "PRICE" : (IsQuantityClick ? "QTY" : "OTHER");
        return $"OrderBookClick({side} @ {Price.Value} qty={Quantity.Value}, click={clickType})";
    }

    public static bool operator ==(OrderBookClickData left, OrderBookClickData right) => left.Equals(right);
    public static bool operator !=(OrderBookClickData left, OrderBookClickData right) => !left.Equals(right);
}
