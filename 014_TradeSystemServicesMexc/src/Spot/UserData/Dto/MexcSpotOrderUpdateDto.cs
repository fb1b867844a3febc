/*
 * Maps one spot order update from the private WebSocket channel, sent under short JSON keys, onto
 * a flat object. Prices and quantities stay strings, so no number parsing happens during
 * deserialization and readers convert them later.
 */
namespace TradeSystem.Services.Mexc.Spot.UserData.Dto;

using System.Text.Json.Serialization;

/// <summary>
/// Спотовое обновление ордера в приватном WS канале.
/// </summary>
public sealed class MexcSpotOrderUpdateDto
{
    [JsonPropertyName("i")]
    public string OrderId { get; set; }

    [JsonPropertyName("c")]
    public string? ClientOrderId { get; set; }

    /// <summary>
    /// Keys here differ only by case from others ('S' and 's', 'V' and 'v', 'O' and 'o'), so this
    /// type depends on case-sensitive name matching.
    /// </summary>
    [JsonPropertyName("S")]
    public int Side { get; set; }

    [JsonPropertyName("o")]
    public int OrderType { get; set; }

    [JsonPropertyName("s")]
    public string Symbol { get; set; }

    [JsonPropertyName("p")]
    public string? Price { get; set; }

    [JsonPropertyName("v")]
    public string OriginalQuantity { get; set; }

    [JsonPropertyName("ap")]
    public string? AvgPrice { get; set; }

    [JsonPropertyName("V")]
    public string CumulativeFilledQuantity { get; set; }

    [JsonPropertyName("A")]
    public string CumulativeQuoteQuantity { get; set; }

    [JsonPropertyName("O")]
    public int Status { get; set; }

    [JsonPropertyName("lv")]
    public string? LastExecutedQuantity { get; set; }

    [JsonPropertyName("cv")]
    public string? LastExecutedPrice { get; set; }

    [JsonPropertyName("T")]
    public long CreateTime { get; set; }
}
