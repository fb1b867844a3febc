/*
 * Holds the fields of a spot order cancel as nullable strings, written to JSON under the wire
 * names given by JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Spot.Trading.Dto;

/// <summary><c>POST /api/v2/spot/trade/cancel-order</c> request body (orderId or clientOid).</summary>
public sealed class BitgetCancelOrderRequest
{
    /// <summary>
    /// Trading pair of the order to cancel.
    /// </summary>
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }
}
