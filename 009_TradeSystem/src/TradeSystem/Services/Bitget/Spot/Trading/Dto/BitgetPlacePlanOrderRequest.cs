/*
 * Holds one spot plan order to place: it waits for TriggerPrice and then places an order of
 * OrderType at ExecutePrice for Size. Every value is a string.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Spot.Trading.Dto;

/// <summary><c>POST /api/v2/spot/trade/place-plan-order</c> request body.</summary>
public sealed class BitgetPlacePlanOrderRequest
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("triggerPrice")]
    public string? TriggerPrice { get; set; }

    /// <summary>
    /// Selects which price is compared with TriggerPrice.
    /// </summary>
    [JsonPropertyName("triggerType")]
    public string? TriggerType { get; set; }

    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    /// <summary>
    /// Price of the order placed after the trigger fires, separate from TriggerPrice.
    /// </summary>
    [JsonPropertyName("executePrice")]
    public string? ExecutePrice { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }

    /// <summary>
    /// Time-in-force token of the order placed once the trigger fires.
    /// </summary>
    [JsonPropertyName("force")]
    public string? Force { get; set; }
}
