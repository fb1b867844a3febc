using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Spot.UserData.Dto;

/// <summary>
/// One push of the private spot "orders-algo" (plan order) channel; each data item is mapped on its own.
/// </summary>
public sealed class BitgetSpotPlanOrderWsMessage
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("arg")]
    public BitgetSpotOrderWsArg? Arg { get; set; }

    [JsonPropertyName("data")]
    public List<BitgetSpotPlanOrderWsItem>? Data { get; set; }

    [JsonPropertyName("ts")]
    public long Ts { get; set; }
}

/// <summary>
/// One spot plan (trigger) order. Every number arrives as a string.
/// </summary>
public sealed class BitgetSpotPlanOrderWsItem
{
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    [JsonPropertyName("triggerPrice")]
    public string? TriggerPrice { get; set; }

    [JsonPropertyName("triggerType")]
    public string? TriggerType { get; set; }

    [JsonPropertyName("executePrice")]
    public string? ExecutePrice { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("cTime")]
    public string? CTime { get; set; }

    [JsonPropertyName("uTime")]
    public string? UTime { get; set; }
}
