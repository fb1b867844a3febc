/*
 * Shape into which a MEXC spot single-order cancel response is deserialized; each field keeps the
 * JSON value as a string, and JsonPropertyName maps the wire names, for example origQty to
 * OriginalQuantity.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Spot.Trading.Dto;

/// <summary>DTO для ответа отмены одного ордера MEXC Spot.</summary>
public sealed class MexcSpotCancelResponseDto
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string OrderId { get; set; }

    [JsonPropertyName("price")]
    public string Price { get; set; }

    [JsonPropertyName("origQty")]
    public string OriginalQuantity { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("side")]
    public string Side { get; set; }
}
