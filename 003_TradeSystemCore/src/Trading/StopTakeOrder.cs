using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;

namespace TradeSystem.Core.Trading;

/// <summary>
/// Stop or take-profit order (EXCHANGE or VIRTUAL mode).
/// Immutable, with With-methods for creating modified copies.
/// </summary>
public sealed class StopTakeOrder
{
    /// <summary>Instrument for the order</summary>
    public Instrument Instrument { get; }

    /// <summary>Stop or Take-Profit</summary>
    public StopTakeType Type { get; }

    /// <summary>Trigger price</summary>
    public decimal TriggerPrice { get; }

    /// <summary>Quantity to close (up to position quantity)</summary>
    public decimal Quantity { get; }

    /// <summary>Order side for closing (opposite of position side)</summary>
    public OrderSide ClosingSide { get; }

    /// <summary>Execution mode</summary>
    public StopTakeExecutionMode Mode { get; }

    /// <summary>Exchange order ID (only for EXCHANGE mode)</summary>
    public long? ExchangeOrderId { get; }

    /// <summary>Client order ID on the exchange (only for EXCHANGE mode)</summary>
    public string? ExchangeClientOrderId { get; }

    /// <summary>Order list ID of the OCO pair this stop/take belongs to. <c>null</c> when not part of an OCO order list.</summary>
    public long? OcoOrderListId { get; }

    /// <summary>Time of creation</summary>
    public DateTimeOffset CreatedAt { get; }

    /// <summary>
    /// Stamps CreatedAt with the current UTC time. Trigger price, quantity and side are stored as
    /// given, with no checks on sign, range or consistency with the position.
    /// </summary>
    public StopTakeOrder(
        Instrument instrument,
        StopTakeType type,
        decimal triggerPrice,
        decimal quantity,
        OrderSide closingSide,
        StopTakeExecutionMode mode,
        long? exchangeOrderId = null,
        string? exchangeClientOrderId = null,
        long? ocoOrderListId = null)
    {
        Instrument = instrument;
        Type = type;
        TriggerPrice = triggerPrice;
        Quantity = quantity;
        ClosingSide = closingSide;
        Mode = mode;
        ExchangeOrderId = exchangeOrderId;
        ExchangeClientOrderId = exchangeClientOrderId;
        OcoOrderListId = ocoOrderListId;
        // Only this public constructor takes a fresh timestamp. Every With-method goes through the
        // private constructor, so modified copies keep the original creation time.
        CreatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Copy constructor used by the With-methods. It takes createdAt explicitly so that changing
    /// quantity, price or exchange ids never resets the order's age.
    /// </summary>
    private StopTakeOrder(
        Instrument instrument,
        StopTakeType type,
        decimal triggerPrice,
        decimal quantity,
        OrderSide closingSide,
        StopTakeExecutionMode mode,
        long? exchangeOrderId,
        string? exchangeClientOrderId,
        long? ocoOrderListId,
        DateTimeOffset createdAt)
    {
        Instrument = instrument;
        Type = type;
        TriggerPrice = triggerPrice;
        Quantity = quantity;
        ClosingSide = closingSide;
        Mode = mode;
        ExchangeOrderId = exchangeOrderId;
        ExchangeClientOrderId = exchangeClientOrderId;
        OcoOrderListId = ocoOrderListId;
        CreatedAt = createdAt;
    }

    /// <summary>Modified copy with <see cref="Quantity"/> changed.</summary>
    public StopTakeOrder WithQuantity(decimal newQuantity) =>
        new(Instrument, Type, TriggerPrice, newQuantity, ClosingSide, Mode,
            ExchangeOrderId, ExchangeClientOrderId, OcoOrderListId, CreatedAt);

    /// <summary>Modified copy with <see cref="TriggerPrice"/> changed.</summary>
    public StopTakeOrder WithTriggerPrice(decimal newTriggerPrice) =>
        new(Instrument, Type, newTriggerPrice, Quantity, ClosingSide, Mode,
            ExchangeOrderId, ExchangeClientOrderId, OcoOrderListId, CreatedAt);

    /// <summary>Modified copy with the assigned exchange order id + client order id (EXCHANGE-mode only).</summary>
    public StopTakeOrder WithExchangeOrderId(long orderId, string clientOrderId) =>
        new(Instrument, Type, TriggerPrice, Quantity, ClosingSide, Mode,
            orderId, clientOrderId, OcoOrderListId, CreatedAt);

    /// <summary>
    /// Modified copy with the exchange order id and client order id cleared.
    /// </summary>
    public StopTakeOrder WithoutExchangeOrderId() =>
        new(Instrument, Type, TriggerPrice, Quantity, ClosingSide, Mode,
            null, null, OcoOrderListId, CreatedAt);

    /// <summary>Modified copy with the supplied <see cref="OcoOrderListId"/> (or cleared when null).</summary>
    public StopTakeOrder WithOcoOrderListId(long? ocoOrderListId) =>
        new(Instrument, Type, TriggerPrice, Quantity, ClosingSide, Mode,
            ExchangeOrderId, ExchangeClientOrderId, ocoOrderListId, CreatedAt);

    public override string ToString()
    {
        // Example output: "Stop Sell 0.5 @ 41000 (Exchange)". Exchange and OCO ids are left out,
        // so two orders can print the same.
        return $"{Type} {ClosingSide} {Quantity} @ {TriggerPrice} ({Mode})";
    }
}
