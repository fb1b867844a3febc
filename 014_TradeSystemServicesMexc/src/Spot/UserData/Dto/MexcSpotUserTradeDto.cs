/*
 * Represents one account trade with its order link, price, quantity, quote quantity, commission
 * and commission asset, and buyer and maker flags; numeric amounts stay strings.
 */
namespace TradeSystem.Services.Mexc.Spot.UserData.Dto;

using System.Text.Json.Serialization;

public sealed class MexcSpotUserTradeDto
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("orderId")]
    public string OrderId { get; set; }

    [JsonPropertyName("price")]
    public string Price { get; set; }

    [JsonPropertyName("qty")]
    public string Qty { get; set; }

    [JsonPropertyName("quoteQty")]
    public string QuoteQty { get; set; }

    [JsonPropertyName("commission")]
    public string Commission { get; set; }

    [JsonPropertyName("commissionAsset")]
    public string CommissionAsset { get; set; }

    /// <summary>
    /// Unlike the time fields of the private stream types, this one has no string-reading
    /// attribute, so under default options it must arrive as a JSON number.
    /// </summary>
    [JsonPropertyName("time")]
    public long Time { get; set; }

    [JsonPropertyName("isBuyer")]
    public bool IsBuyer { get; set; }

    [JsonPropertyName("isMaker")]
    public bool IsMaker { get; set; }
}
