/*
 * Carries the full state of one spot order as sent on the private orders stream under long-form
 * JSON names, including remaining and cumulative quantity and amount, last deal quantity and
 * status. Unlike the short-key order update type, it also reports a maker flag and remaining
 * figures. Money fields are strings, while status, order type and trade type stay raw integers.
 */
namespace TradeSystem.Services.Mexc.Spot.UserData.Dto;

using System.Text.Json.Serialization;

/// <summary>
/// Спотовое обновление ордера (приватный WebSocket канал).
/// </summary>
public sealed class MexcSpotPrivateOrderDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("clientId")]
    public string? ClientId { get; set; }

    [JsonPropertyName("price")]
    public string Price { get; set; }

    [JsonPropertyName("quantity")]
    public string Quantity { get; set; }

    [JsonPropertyName("amount")]
    public string Amount { get; set; }

    [JsonPropertyName("avgPrice")]
    public string? AvgPrice { get; set; }

    [JsonPropertyName("orderType")]
    public int OrderType { get; set; }

    [JsonPropertyName("tradeType")]
    public int TradeType { get; set; }

    [JsonPropertyName("isMaker")]
    public bool IsMaker { get; set; }

    /// <summary>
    /// Remaining and cumulative figures are stored as received; nothing here checks that they add
    /// up to Quantity or Amount.
    /// </summary>
    [JsonPropertyName("remainAmount")]
    public string RemainAmount { get; set; }

    [JsonPropertyName("remainQuantity")]
    public string RemainQuantity { get; set; }

    [JsonPropertyName("lastDealQuantity")]
    public string? LastDealQuantity { get; set; }

    [JsonPropertyName("cumulativeQuantity")]
    public string CumulativeQuantity { get; set; }

    [JsonPropertyName("cumulativeAmount")]
    public string CumulativeAmount { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("createTime")]
    [JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
    public long CreateTime { get; set; }

    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }

    [JsonPropertyName("_eventTime")]
    public long EventTime { get; set; }
}
