/*
 * Deserialization shapes for an order stream message whose data list of OrderItem records is
 * turned into order updates by OrderUpdateMapper.ToOrderUpdate. Numeric and time fields stay
 * strings here and are parsed later with invariant culture, where blank values fall back to
 * defaults.
 */
using System.Text.Json.Serialization;

namespace Bybit.Payloads;

internal sealed class OrderMessage
{
    [JsonPropertyName("topic")]
    public string? Topic { get; set; }

    [JsonPropertyName("data")]
    public List<OrderItem>? Data { get; set; }
}

internal sealed class OrderItem
{
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("orderLinkId")]
    public string? OrderLinkId { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("category")]
    public string? Category { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    [JsonPropertyName("orderStatus")]
    public string? OrderStatus { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("qty")]
    public string? Qty { get; set; }

    /// <summary>
    /// The mapper passes this value on as is, and uses it as the executed quantity only when the
    /// status maps to Filled.
    /// </summary>
    [JsonPropertyName("cumExecQty")]
    public string? CumExecQty { get; set; }

    [JsonPropertyName("avgPrice")]
    public string? AvgPrice { get; set; }

    /// <summary>
    /// When it parses to a value above zero, the mapper uses this instead of Price as the entry
    /// price.
    /// </summary>
    [JsonPropertyName("triggerPrice")]
    public string? TriggerPrice { get; set; }

    [JsonPropertyName("stopOrderType")]
    public string? StopOrderType { get; set; }

    /// <summary>
    /// Nullable, so an absent field stays null rather than false; the mapper does not read this
    /// field.
    /// </summary>
    [JsonPropertyName("reduceOnly")]
    public bool? ReduceOnly { get; set; }

    [JsonPropertyName("leavesQty")]
    public string? LeavesQty { get; set; }

    [JsonPropertyName("cumExecFee")]
    public string? CumExecFee { get; set; }

    [JsonPropertyName("feeCurrency")]
    public string? FeeCurrency { get; set; }

    /// <summary>
    /// The mapper parses this as a long and passes it as the first two time arguments of the
    /// update; a blank value becomes the current UTC time in milliseconds.
    /// </summary>
    [JsonPropertyName("updatedTime")]
    public string? UpdatedTime { get; set; }

    [JsonPropertyName("createdTime")]
    public string? CreatedTime { get; set; }
}
