/*
 * Binds one spot order detail record from JSON, keeping identifiers, prices, sizes and timestamps
 * as optional strings, so a missing field deserialises to null instead of failing.
 */
using System.Text.Json.Serialization;

namespace Balances;

internal sealed class BitgetSpotOrderDetail
{
    [JsonPropertyName("userId")]
    public string? UserId { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("tradeId")]
    public string? TradeId { get; set; }

    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("priceAvg")]
    public string? PriceAvg { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("amount")]
    public string? Amount { get; set; }

    /// <summary>
    /// The fee part is a nested object bound to BitgetSpotFeeDetail, and stays null when the JSON
    /// omits it.
    /// </summary>
    [JsonPropertyName("feeDetail")]
    public BitgetSpotFeeDetail? FeeDetail { get; set; }

    [JsonPropertyName("tradeScope")]
    public string? TradeScope { get; set; }

    [JsonPropertyName("cTime")]
    public string? CTime { get; set; }

    [JsonPropertyName("uTime")]
    public string? UTime { get; set; }
}
