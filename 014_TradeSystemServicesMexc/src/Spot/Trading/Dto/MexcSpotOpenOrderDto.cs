/*
 * Describes one open spot order as deserialized by System.Text.Json, with each camelCase JSON key
 * mapped to a property through JsonPropertyName. Price and quantities stay strings, so parsing and
 * culture handling are left to the consumer. Time is the only numeric field and is 0 when the key
 * is absent.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Spot.Trading.Dto;

/// <summary>
/// Открытый ордер.
/// </summary>
public sealed class MexcSpotOpenOrderDto
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOrderId")]
    public string? ClientOrderId { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("origQty")]
    public string? OrigQty { get; set; }

    [JsonPropertyName("executedQty")]
    public string? ExecutedQty { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("time")]
    public long Time { get; set; }
}
