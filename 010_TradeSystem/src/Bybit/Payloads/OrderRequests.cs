using System.Text.Json.Serialization;

namespace Bybit.Payloads;

/// <summary>
/// Body of <c>POST /v5/order/create</c>. Null fields are left out of the JSON, so a market order
/// carries no price and a plain order no trigger fields.
/// </summary>
internal sealed class CreateOrderRequest
{
    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    [JsonPropertyName("qty")]
    public string? Qty { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("timeInForce")]
    public string? TimeInForce { get; set; }

    [JsonPropertyName("triggerPrice")]
    public string? TriggerPrice { get; set; }

    [JsonPropertyName("triggerBy")]
    public string? TriggerBy { get; set; }

    /// <summary>1 fires when the price rises to the trigger, 2 when it falls to it.</summary>
    [JsonPropertyName("triggerDirection")]
    public int? TriggerDirection { get; set; }

    [JsonPropertyName("orderLinkId")]
    public string? OrderLinkId { get; set; }

    [JsonPropertyName("reduceOnly")]
    public bool? ReduceOnly { get; set; }

    [JsonPropertyName("orderFilter")]
    public string? OrderFilter { get; set; }

    [JsonPropertyName("positionIdx")]
    public int? PositionIdx { get; set; }
}

/// <summary>Body of <c>POST /v5/order/cancel</c>: the order is named by its orderLinkId, or else by its orderId.</summary>
internal sealed class OrderRequest
{
    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("orderLinkId")]
    public string? OrderLinkId { get; set; }
}

/// <summary>Body of <c>POST /v5/order/amend</c>: a new price or a new trigger price.</summary>
internal sealed class AmendOrderRequest
{
    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("orderLinkId")]
    public string? OrderLinkId { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("triggerPrice")]
    public string? TriggerPrice { get; set; }
}
