/*
 * Holds one spot order to place: pair, side, type, time-in-force, price and size, all as strings
 * under their JSON wire names.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Spot.Trading.Dto;

/// <summary><c>POST /api/v2/spot/trade/place-order</c> request body.</summary>
public sealed class BitgetPlaceOrderRequest
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    /// <summary>
    /// Time-in-force token, sent as the "force" field.
    /// </summary>
    [JsonPropertyName("force")]
    public string? Force { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    /// <summary>
    /// Caller's own id for the order, usable later in place of orderId.
    /// </summary>
    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }
}
