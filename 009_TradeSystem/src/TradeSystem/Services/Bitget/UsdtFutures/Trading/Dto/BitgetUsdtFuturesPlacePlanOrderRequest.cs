/*
 * Request body for placing a trigger order. Besides the ordinary order fields it carries
 * TriggerPrice and TriggerType, which set the level and price basis for firing. Plan type, product
 * type, margin coin, trigger type, order type and reduce-only start from StringCache defaults.
 * Symbol, margin mode, size, trigger price and side start empty.
 */
using System.Text.Json.Serialization;
using App.Strings;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

/// <summary>
/// <c>POST /api/v2/mix/order/place-plan-order</c> 请求体（USDT 永续）。
/// </summary>
public sealed class BitgetUsdtFuturesPlacePlanOrderRequest
{
    [JsonPropertyName("planType")]
    public string PlanType { get; set; } = StringCache.GetText44();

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
    /// A string that starts empty, so the caller formats the trigger level; an unset value is
    /// serialized as an empty string.
    /// </summary>
    [JsonPropertyName("triggerPrice")]
    public string TriggerPrice { get; set; } = string.Empty;

    [JsonPropertyName("triggerType")]
    public string TriggerType { get; set; } = StringCache.GetText46();

    [JsonPropertyName("side")]
    public string Side { get; set; } = string.Empty;

    [JsonPropertyName("tradeSide")]
    public string? TradeSide { get; set; }

    /// <summary>
    /// Its default comes from a different StringCache entry than the plain order request's
    /// OrderType.
    /// </summary>
    [JsonPropertyName("orderType")]
    public string OrderType { get; set; } = StringCache.GetText24();

    /// <summary>仅 <c>orderType=limit</c> 时有效。</summary>
    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("force")]
    public string? Force { get; set; }

    /// <summary>
    /// 仅单向持仓时传 <c>YES</c>；其它官方要求见文档。
    /// </summary>
    [JsonPropertyName("reduceOnly")]
    public string? ReduceOnly { get; set; } = StringCache.GetText45();

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }
}
