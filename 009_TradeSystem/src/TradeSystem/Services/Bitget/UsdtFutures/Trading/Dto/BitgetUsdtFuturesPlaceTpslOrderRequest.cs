/*
 * Defines a JSON request body whose wire names are fixed by JsonPropertyName attributes. Margin
 * coin, product type, trigger type and execute price default to cached texts. The other fields
 * stay empty unless the caller sets them.
 */
using System.Text.Json.Serialization;
using App.Strings;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

public sealed class BitgetUsdtFuturesPlaceTpslOrderRequest
{
    [JsonPropertyName("marginCoin")]
    public string MarginCoin { get; set; } = StringCache.GetText43();

    [JsonPropertyName("productType")]
    public string ProductType { get; set; } = StringCache.GetText42();

    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("planType")]
    public string PlanType { get; set; } = string.Empty;

    [JsonPropertyName("holdSide")]
    public string HoldSide { get; set; } = string.Empty;

    /// <summary>
    /// Prices and size are strings, so the caller formats the numbers, for example as "25000.5",
    /// before assigning them.
    /// </summary>
    [JsonPropertyName("triggerPrice")]
    public string TriggerPrice { get; set; } = string.Empty;

    [JsonPropertyName("triggerType")]
    public string TriggerType { get; set; } = StringCache.GetText46();

    [JsonPropertyName("executePrice")]
    public string ExecutePrice { get; set; } = StringCache.GetText47();

    [JsonPropertyName("size")]
    public string Size { get; set; } = string.Empty;

    [JsonPropertyName("clientOid")]
    public string ClientOid { get; set; } = string.Empty;
}
