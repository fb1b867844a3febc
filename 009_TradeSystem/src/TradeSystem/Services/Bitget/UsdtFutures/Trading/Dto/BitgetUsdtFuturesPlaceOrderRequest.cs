/*
 * Request body for placing one futures order, serialized under the JsonPropertyName names. Sizes
 * and prices are strings, so decimal formatting is the caller's job. Product type, margin coin,
 * order type and reduce-only start from StringCache defaults, while symbol, margin mode, size and
 * side start empty and need filling.
 */
using System.Text.Json.Serialization;
using App.Strings;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

/// <summary>
/// <c>POST /api/v2/mix/order/place-order</c> 请求体（USDT 永续）。
/// </summary>
public sealed class BitgetUsdtFuturesPlaceOrderRequest
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("productType")]
    public string ProductType { get; set; } = StringCache.GetText42();

    [JsonPropertyName("marginMode")]
    public string MarginMode { get; set; } = string.Empty;

    [JsonPropertyName("marginCoin")]
    public string MarginCoin { get; set; } = StringCache.GetText43();

    [JsonPropertyName("size")]
    public string Size { get; set; } = string.Empty;

    /// <summary>
    /// Unlike Size, Price starts null.
    /// </summary>
    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("side")]
    public string Side { get; set; } = string.Empty;

    /// <summary>
    /// Starts null, and nothing in this class sets it.
    /// </summary>
    [JsonPropertyName("tradeSide")]
    public string? TradeSide { get; set; }

    [JsonPropertyName("orderType")]
    public string OrderType { get; set; } = StringCache.GetText23();

    [JsonPropertyName("force")]
    public string? Force { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }

    /// <summary>
    /// 仅单向功能持仓时传 <c>"YES"</c>；双向持仓上官方不支持该字段。
    /// </summary>
    [JsonPropertyName("reduceOnly")]
    public string? ReduceOnly { get; set; } = StringCache.GetText45();
}
