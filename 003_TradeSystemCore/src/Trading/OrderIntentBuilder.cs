using System;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;

namespace TradeSystem.Core.Trading;

/// <summary>
/// Fluent builder for OrderIntent with x-prefix logic support.
/// </summary>
public sealed class OrderIntentBuilder
{
    /// <summary>
    /// Required fields are nullable so Build can tell unset from a default value.
    /// </summary>
    private Instrument? _instrument;
    private Price? _price;
    private Quantity? _quantity;
    private OrderSide? _side;
    /// <summary>
    /// Type, time in force and source have defaults and are never reported missing.
    /// </summary>
    private OrderType _type = OrderType.Limit;
    private TimeInForce _timeInForce = TimeInForce.GTC;
    private OrderIntentSource _source = OrderIntentSource.Unknown;
    private string? _sourceWindowId;
    private decimal? _bestBidPrice;
    private decimal? _bestAskPrice;
    private decimal? _intendedQuoteAmount;
    private decimal? _stopPrice;
    private bool _reduceOnly;
    private string? _pendingClientOrderId;

    /// <summary>
    /// Sets the instrument.
    /// </summary>
    public OrderIntentBuilder WithInstrument(Instrument instrument)
    {
        _instrument = instrument;
        return this;
    }

    /// <summary>
    /// Sets the limit price.
    /// </summary>
    public OrderIntentBuilder WithPrice(Price price)
    {
        _price = price;
        return this;
    }

    /// <summary>
    /// Sets the limit price from decimal.
    /// </summary>
    public OrderIntentBuilder WithPrice(decimal price)
    {
        _price = new Price(price);
        return this;
    }

    /// <summary>
    /// Sets the quantity in lots.
    /// </summary>
    public OrderIntentBuilder WithQuantity(Quantity quantity)
    {
        _quantity = quantity;
        return this;
    }

    /// <summary>
    /// Sets the quantity from decimal.
    /// </summary>
    public OrderIntentBuilder WithQuantity(decimal quantity)
    {
        _quantity = new Quantity(quantity);
        return this;
    }

    /// <summary>
    /// Sets the side.
    /// </summary>
    public OrderIntentBuilder WithSide(OrderSide side)
    {
        _side = side;
        return this;
    }

    /// <summary>
    /// Sets the order type.
    /// </summary>
    public OrderIntentBuilder WithType(OrderType type)
    {
        _type = type;
        return this;
    }

    /// <summary>
    /// Sets the time in force.
    /// </summary>
    public OrderIntentBuilder WithTimeInForce(TimeInForce timeInForce)
    {
        _timeInForce = timeInForce;
        return this;
    }

    /// <summary>
    /// Sets the source.
    /// </summary>
    public OrderIntentBuilder WithSource(OrderIntentSource source)
    {
        _source = source;
        return this;
    }

    /// <summary>
    /// Sets the source window ID.
    /// </summary>
    public OrderIntentBuilder WithSourceWindowId(string windowId)
    {
        _sourceWindowId = windowId;
        return this;
    }

    /// <summary>
    /// Sets best bid/ask prices for x-prefix logic.
    /// </summary>
    public OrderIntentBuilder WithBestPrices(decimal? bestBidPrice, decimal? bestAskPrice)
    {
        _bestBidPrice = bestBidPrice;
        _bestAskPrice = bestAskPrice;
        return this;
    }

    /// <summary>
    /// Sets the optional requested quote amount for precise execution badges.
    /// </summary>
    public OrderIntentBuilder WithIntendedQuoteAmount(decimal? intendedQuoteAmount)
    {
        _intendedQuoteAmount = intendedQuoteAmount;
        return this;
    }

    /// <summary>
    /// A non-null value here cannot be undone except by Reset.
    /// </summary>
    public OrderIntentBuilder WithStopPrice(decimal stopPrice)
    {
        _stopPrice = stopPrice;
        return this;
    }

    public OrderIntentBuilder WithReduceOnly(bool reduceOnly)
    {
        _reduceOnly = reduceOnly;
        return this;
    }

    public OrderIntentBuilder WithPendingClientOrderId(string? pendingClientOrderId)
    {
        _pendingClientOrderId = pendingClientOrderId;
        return this;
    }

    /// <summary>
    /// Sets price, side and source from an order book click event.
    /// </summary>
    public OrderIntentBuilder FromOrderBookClick(OrderBookClickData clickData, bool invertSide = false)
    {
        // Only price, side and source are taken from the click; the clicked quantity is ignored.
        _price = clickData.Price;
        _source = OrderIntentSource.OrderBook;
        
        // Inverted, a bid-side click yields a Sell order and an ask-side click a Buy order.
        if (invertSide)
        {
            _side = clickData.IsBidSide ? OrderSide.Sell : OrderSide.Buy;
        }
        else
        {
            _side = clickData.IsBidSide ? OrderSide.Buy : OrderSide.Sell;
        }
        
        return this;
    }

    /// <summary>
    /// Validates that all required fields are set.
    /// </summary>
    public bool IsValid()
        => _instrument.HasValue &&
           _price.HasValue &&
           _quantity.HasValue &&
           _side.HasValue;

    /// <summary>
    /// Gets a list of any missing required fields.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> GetMissingFields()
    {
        var missing = new System.Collections.Generic.List<string>();
        
        if (!_instrument.HasValue)
            missing.Add("Instrument");
        if (!_price.HasValue)
            missing.Add("Price");
        if (!_quantity.HasValue)
            missing.Add("Quantity");
        if (!_side.HasValue)
            missing.Add("Side");
            
        return missing;
    }

    /// <summary>
    /// Builds the OrderIntent.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if required fields are missing.</exception>
    public OrderIntent Build()
    {
        if (!IsValid())
        {
            var missing = GetMissingFields();
            // Lists every missing field at once, e.g. "missing Price, Side".
            throw new InvalidOperationException($"Cannot build OrderIntent: missing {string.Join(", ", missing)}");
        }

        return new OrderIntent(
            _instrument!.Value,
            _price!.Value,
            _quantity!.Value,
            _side!.Value,
            _type,
            _timeInForce,
            _source,
            _sourceWindowId,
            _bestBidPrice,
            _bestAskPrice,
            _intendedQuoteAmount,
            _stopPrice,
            _reduceOnly,
            _pendingClientOrderId);
    }

    /// <summary>
    /// Attempts to build the OrderIntent without throwing.
    /// </summary>
    /// <returns>The built intent, or null if invalid.</returns>
    public OrderIntent? TryBuild()
    {
        // The validity check here keeps Build from throwing, so this never throws for missing
        // fields.
        if (!IsValid())
        {
            return null;
        }
        
        return Build();
    }

    /// <summary>
    /// Resets the builder to initial state.
    /// </summary>
    public OrderIntentBuilder Reset()
    {
        _instrument = null;
        _price = null;
        _quantity = null;
        _side = null;
        // Restores the same defaults the field initializers set.
        _type = OrderType.Limit;
        _timeInForce = TimeInForce.GTC;
        _source = OrderIntentSource.Unknown;
        _sourceWindowId = null;
        _bestBidPrice = null;
        _bestAskPrice = null;
        _intendedQuoteAmount = null;
        _stopPrice = null;
        _reduceOnly = false;
        _pendingClientOrderId = null;
        return this;
    }
}
