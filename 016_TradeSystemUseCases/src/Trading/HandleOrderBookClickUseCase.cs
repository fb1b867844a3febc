using Microsoft.Extensions.Logging;
using Render.Abstractions.OrderBook.Models;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.Trading;

/// <summary>
/// Use case for handling order book click events and converting them into order intents.
/// </summary>
public sealed class HandleOrderBookClickUseCase
{
    private readonly ITradingIntentService _tradingIntentService;
    private readonly ILogger<HandleOrderBookClickUseCase> _logger;

    public HandleOrderBookClickUseCase(
        ITradingIntentService tradingIntentService,
        ILogger<HandleOrderBookClickUseCase> logger)
    {
        _tradingIntentService = tradingIntentService;
        _logger = logger;
    }

    /// <summary>
    /// Handles an order book click event, creates an order intent, and publishes it.
    /// </summary>
    /// <param name="clickEventArgs">The click event arguments from the order book.</param>
    /// <param name="instrument">The instrument being traded.</param>
    /// <param name="defaultQuantity">The default quantity to use for the order.</param>
    /// <param name="defaultOrderType">The default order type to use.</param>
    /// <param name="defaultTimeInForce">The default time-in-force to use.</param>
    /// <param name="invertSide">When true, flips buy/sell side (DOM Sell Tab).</param>
    public void HandleClick(
        OrderBookClickEventArgs clickEventArgs,
        Instrument instrument,
        decimal? defaultQuantity = null,
        OrderType defaultOrderType = OrderType.Limit,
        TimeInForce defaultTimeInForce = TimeInForce.GTC,
        bool invertSide = false)
    {
        // Ignore clicks outside the cells (ClickArea None)
        if (clickEventArgs.ClickArea == OrderBookClickArea.None)
        {
            _logger.LogDebug("Ignoring click outside the order book cells");
            return;
        }

        // Map ClickArea to boolean flags for OrderBookClickData
        var data = MapToOrderBookClickData(clickEventArgs);

        // Log the click details
        _logger.LogDebug("Processing order book click: {Data} for instrument {Instrument}", data, instrument.DisplayName);

        // Build the intent from click data
        var builder = new OrderIntentBuilder()
            .WithInstrument(instrument)
            .WithType(defaultOrderType)
            .WithTimeInForce(defaultTimeInForce)
            .FromOrderBookClick(data, invertSide);

        // Use the default quantity when provided, otherwise the clicked quantity
        var effectiveQuantity = defaultQuantity ?? data.Quantity.Value;
        // A default of zero or less, or a clicked size of zero, sets no quantity, leaving the
        // builder to report it missing or fill it from the click data.
        if (effectiveQuantity > 0)
        {
            builder.WithQuantity(effectiveQuantity);
        }

        // Try to build the intent
        var intent = builder.TryBuild();
        // TryBuild returns no value when required fields are absent; the missing ones are logged
        // as a warning and nothing is published.
        if (intent.HasValue)
        {
            _logger.LogInformation("Order intent created from click: {Intent}", intent.Value);
            _tradingIntentService.PublishIntent(intent.Value);
        }
        else
        {
            var missingFields = builder.GetMissingFields();
            _logger.LogWarning("Insufficient data to create order intent. Missing fields: {MissingFields}",
                string.Join(", ", missingFields));
        }
    }

    /// <summary>
    /// Maps ClickArea to OrderBookClickData with boolean flags for price and quantity clicks.
    /// </summary>
    private OrderBookClickData MapToOrderBookClickData(OrderBookClickEventArgs eventArgs)
    {
        // Price and quantity clicks are mutually exclusive here; any other area sets both flags
        // false and only the bid-side flag and raw values reach the builder.
        var isPriceClick = eventArgs.ClickArea == OrderBookClickArea.Price;
        var isQuantityClick = eventArgs.ClickArea == OrderBookClickArea.Quantity;

        return new OrderBookClickData(
            new Price(eventArgs.Price),
            new Quantity(eventArgs.Quantity),
            eventArgs.IsBidSide,
            isPriceClick,
            isQuantityClick);
    }
    /// <summary>
    /// Creates an order intent from an order book click event without publishing it.
    /// Useful for testing or when you need to modify the intent before publishing.
    /// </summary>
    /// <param name="clickEventArgs">The click event arguments.</param>
    /// <param name="instrument">The instrument being traded.</param>
    /// <param name="defaultQuantity">The default quantity to use.</param>
    /// <param name="defaultOrderType">The default order type to use.</param>
    /// <param name="defaultTimeInForce">The default time-in-force to use.</param>
    /// <param name="invertSide">When true, flips buy/sell side (DOM Sell Tab).</param>
    /// <returns>An order intent if created successfully, null otherwise.</returns>
    public OrderIntent? CreateIntentFromClick(
        OrderBookClickEventArgs clickEventArgs,
        Instrument instrument,
        decimal? defaultQuantity = null,
        OrderType defaultOrderType = OrderType.Limit,
        TimeInForce defaultTimeInForce = TimeInForce.GTC,
        bool invertSide = false)
    {
        // Mirrors HandleClick's outside-the-cells filter so both paths reject the same clicks.
        if (clickEventArgs.ClickArea == OrderBookClickArea.None)
        {
            return null;
        }

        var data = MapToOrderBookClickData(clickEventArgs);

        var builder = new OrderIntentBuilder()
            .WithInstrument(instrument)
            .WithType(defaultOrderType)
            .WithTimeInForce(defaultTimeInForce)
            .FromOrderBookClick(data, invertSide);

        // Use the default quantity when provided, otherwise the clicked quantity
        var effectiveQuantity = defaultQuantity ?? data.Quantity.Value;
        if (effectiveQuantity > 0)
        {
            builder.WithQuantity(effectiveQuantity);
        }

        return builder.TryBuild();
    }
}
