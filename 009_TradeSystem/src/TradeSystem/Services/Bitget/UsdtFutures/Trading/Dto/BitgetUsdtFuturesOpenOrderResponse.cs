/*
 * Deserialization shapes for the pending-orders response: a page object holds a nullable list of
 * order entries plus EndId. Each entry exposes every field as a nullable string, so numbers, times
 * and flags arrive as text that callers must parse themselves.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

/// <summary>
/// <c>GET /api/v2/mix/order/orders-pending</c> data（USDT 永续）。
/// </summary>
public sealed class BitgetUsdtFuturesPendingOrdersResponse
{
    /// <summary>
    /// Has no initializer, so a response without this list leaves it null; check before iterating.
    /// </summary>
    [JsonPropertyName("entrustedList")]
    public List<BitgetUsdtFuturesOpenOrderDto>? EntrustedList { get; set; }

    [JsonPropertyName("endId")]
    public string? EndId { get; set; }
}

/// <summary>
/// 当前可撤单委托单项（REST 字段名，与官方 <c>orders-pending</c> 一致）。
/// </summary>
public sealed class BitgetUsdtFuturesOpenOrderDto
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("baseVolume")]
    public string? BaseVolume { get; set; }

    [JsonPropertyName("force")]
    public string? Force { get; set; }

    [JsonPropertyName("marginMode")]
    public string? MarginMode { get; set; }

    [JsonPropertyName("marginCoin")]
    public string? MarginCoin { get; set; }

    /// <summary>
    /// Kept as text, matching the request bodies, which also send reduceOnly as a string rather
    /// than a bool.
    /// </summary>
    [JsonPropertyName("reduceOnly")]
    public string? ReduceOnly { get; set; }

    /// <summary>
    /// Left as raw text; no conversion to a time value happens here.
    /// </summary>
    [JsonPropertyName("cTime")]
    public string? CTime { get; set; }
}
