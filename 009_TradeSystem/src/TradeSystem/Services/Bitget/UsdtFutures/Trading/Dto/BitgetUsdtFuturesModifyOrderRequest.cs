/*
 * Request body for changing an existing order, named by OrderId or ClientOid, where each change
 * field is nullable and starts null.
 */
using System.Text.Json.Serialization;
using App.Strings;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

/// <summary>
/// <c>POST /api/v2/mix/order/modify-order</c> 请求体。
/// </summary>
public sealed class BitgetUsdtFuturesModifyOrderRequest
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("productType")]
    public string ProductType { get; set; } = StringCache.GetText42();

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }

    /// <summary>
    /// Separate from ClientOid: ClientOid names the order being changed, while this carries the new
    /// client id to assign.
    /// </summary>
    [JsonPropertyName("newClientOid")]
    public string? NewClientOid { get; set; }

    /// <summary>委托价；市价委托（<c>marketOf*</c>）时必须为空字符串。</summary>
    [JsonPropertyName("newPrice")]
    public string? NewPrice { get; set; }

    [JsonPropertyName("newSize")]
    public string? NewSize { get; set; }
}
