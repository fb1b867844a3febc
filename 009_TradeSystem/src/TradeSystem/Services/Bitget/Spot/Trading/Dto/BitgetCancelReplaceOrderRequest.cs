using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Spot.Trading.Dto;

/// <summary><c>POST /api/v2/spot/trade/cancel-replace-order</c> request body: cancels the order and places it again at the new price and size.</summary>
public sealed class BitgetCancelReplaceOrderRequest
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("newClientOid")]
    public string? NewClientOid { get; set; }
}
