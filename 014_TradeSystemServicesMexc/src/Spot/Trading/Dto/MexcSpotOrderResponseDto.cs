/*
 * Holds the reply to a placed spot order as deserialized by System.Text.Json. Execute reads only
 * OrderId from it, converts that to a long id and registers it for later cancellation. Price and
 * quantity stay unparsed strings, and both long fields are 0 when their keys are absent.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Spot.Trading.Dto;

/// <summary>
/// Ответ на создание ордера.
/// </summary>
public sealed class MexcSpotOrderResponseDto
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    /// <summary>ID связанного списка ордеров.</summary>
    [JsonPropertyName("orderListId")]
    public long OrderListId { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("origQty")]
    public string? OriginalQuantity { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("transactTime")]
    public long TransactTime { get; set; }
}
