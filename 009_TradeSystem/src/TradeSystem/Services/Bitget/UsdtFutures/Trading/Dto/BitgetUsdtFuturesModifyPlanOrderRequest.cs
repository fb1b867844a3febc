/*
 * Request body for changing a trigger order, named by OrderId or ClientOid under a symbol and plan
 * type. It carries new trigger price, trigger type, price and size, each nullable and null until
 * set.
 */
using System.Text.Json.Serialization;
using App.Strings;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

public sealed class BitgetUsdtFuturesModifyPlanOrderRequest
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("productType")]
    public string ProductType { get; set; } = StringCache.GetText42();

    /// <summary>止盈止损 / 追踪委托必传（文档）。</summary>
    [JsonPropertyName("planType")]
    public string PlanType { get; set; } = StringCache.GetText44();

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }

    /// <summary>
    /// Prices and sizes are strings, so the caller chooses the decimal formatting.
    /// </summary>
    [JsonPropertyName("newTriggerPrice")]
    public string? NewTriggerPrice { get; set; }

    [JsonPropertyName("newTriggerType")]
    public string? NewTriggerType { get; set; }

    [JsonPropertyName("newPrice")]
    public string? NewPrice { get; set; }

    [JsonPropertyName("newSize")]
    public string? NewSize { get; set; }
}
