/*
 * Describes one executed deal from the private deals stream, linked to its order through OrderId
 * and ClientOrderId and carrying fee, maker and self-trade flags. Money values are strings, so
 * precision is kept until a caller parses them.
 */
namespace TradeSystem.Services.Mexc.Spot.UserData.Dto;

using System.Text.Json.Serialization;

public sealed class MexcSpotPrivateDealDto
{
    [JsonPropertyName("price")]
    public string Price { get; set; }

    [JsonPropertyName("quantity")]
    public string Quantity { get; set; }

    [JsonPropertyName("amount")]
    public string Amount { get; set; }

    /// <summary>
    /// TradeType is kept as the raw integer from the message; nothing here maps it to a side.
    /// </summary>
    [JsonPropertyName("tradeType")]
    public int TradeType { get; set; }

    [JsonPropertyName("isMaker")]
    public bool IsMaker { get; set; }

    [JsonPropertyName("isSelfTrade")]
    public bool IsSelfTrade { get; set; }

    [JsonPropertyName("tradeId")]
    public string TradeId { get; set; }

    [JsonPropertyName("clientOrderId")]
    public string ClientOrderId { get; set; }

    [JsonPropertyName("orderId")]
    public string OrderId { get; set; }

    [JsonPropertyName("feeAmount")]
    public string FeeAmount { get; set; }

    [JsonPropertyName("feeCurrency")]
    public string FeeCurrency { get; set; }

    /// <summary>
    /// Accepts the time as a number or as a quoted numeric string.
    /// </summary>
    [JsonPropertyName("time")]
    [JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
    public long Time { get; set; }

    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }

    [JsonPropertyName("_eventTime")]
    public long EventTime { get; set; }
}
