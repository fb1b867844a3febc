/*
 * Request body for cancelling trigger orders in one call. The outer object carries the symbol,
 * product type, margin coin and plan type shared by all entries. OrderIdList holds one item per
 * order.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using App.Strings;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

public sealed class BitgetUsdtFuturesCancelPlanOrderRequest
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("productType")]
    public string ProductType { get; set; } = StringCache.GetText42();

    [JsonPropertyName("marginCoin")]
    public string MarginCoin { get; set; } = StringCache.GetText43();

    [JsonPropertyName("planType")]
    public string PlanType { get; set; } = StringCache.GetText44();

    /// <summary>
    /// Starts as an empty list rather than null, so callers can Add items straight away.
    /// </summary>
    [JsonPropertyName("orderIdList")]
    public List<BitgetUsdtFuturesCancelPlanOrderItem> OrderIdList { get; set; } = new();
}

public sealed class BitgetUsdtFuturesCancelPlanOrderItem
{
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }
}
