/*
 * Request body for cancelling one futures order, serialized by System.Text.Json under the
 * JsonPropertyName names; product type and margin coin start from StringCache defaults, while
 * Symbol starts empty.
 */
using System.Text.Json.Serialization;
using App.Strings;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

/// <summary>
/// <c>POST /api/v2/mix/order/cancel-order</c> 请求体。
/// 与 <c>/api/v2/mix/order/orders-pending</c> 响应中的 <c>orderId</c> / <c>clientOid</c> 字段名一致。
/// </summary>
public sealed class BitgetUsdtFuturesCancelOrderRequest
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("productType")]
    public string ProductType { get; set; } = StringCache.GetText42();

    [JsonPropertyName("marginCoin")]
    public string MarginCoin { get; set; } = StringCache.GetText43();

    /// <summary>订单 ID（与 <see cref="ClientOid"/> 至少其一，见官方文档）。</summary>
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    /// <summary>
    /// Both identifiers start null, so nothing names the order until the caller assigns one.
    /// </summary>
    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }
}
