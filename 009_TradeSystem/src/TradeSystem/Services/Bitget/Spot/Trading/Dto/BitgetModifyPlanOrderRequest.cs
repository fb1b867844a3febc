/*
 * Holds the new trigger and execution settings for an existing spot plan order, named by orderId
 * or clientOid. Every value, numbers included, is a string, so decimal text goes out exactly as
 * set.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Spot.Trading.Dto;

/// <summary><c>POST /api/v2/spot/trade/modify-plan-order</c> request body.</summary>
public sealed class BitgetModifyPlanOrderRequest
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }

    /// <summary>
    /// Price at which the plan order fires.
    /// </summary>
    [JsonPropertyName("triggerPrice")]
    public string? TriggerPrice { get; set; }

    [JsonPropertyName("triggerType")]
    public string? TriggerType { get; set; }

    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    /// <summary>
    /// Price of the order placed once the trigger fires, kept separate from TriggerPrice.
    /// </summary>
    [JsonPropertyName("executePrice")]
    public string? ExecutePrice { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }
}
