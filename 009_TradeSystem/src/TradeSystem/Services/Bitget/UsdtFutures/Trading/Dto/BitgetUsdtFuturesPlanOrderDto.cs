/*
 * Describes one plan order as it is deserialized from JSON. Every property is nullable, so keys
 * missing from the response become null instead of failing.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

public sealed class BitgetUsdtFuturesPlanOrderDto
{
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>
    /// Size, prices, reduceOnly and both timestamps stay as raw strings, so callers parse them as
    /// needed.
    /// </summary>
    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("triggerPrice")]
    public string? TriggerPrice { get; set; }

    [JsonPropertyName("triggerType")]
    public string? TriggerType { get; set; }

    [JsonPropertyName("executePrice")]
    public string? ExecutePrice { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("tradeSide")]
    public string? TradeSide { get; set; }

    [JsonPropertyName("planType")]
    public string? PlanType { get; set; }

    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    [JsonPropertyName("planStatus")]
    public string? PlanStatus { get; set; }

    [JsonPropertyName("marginMode")]
    public string? MarginMode { get; set; }

    [JsonPropertyName("marginCoin")]
    public string? MarginCoin { get; set; }

    /// <summary>
    /// AllowReadingFromString lets leverage arrive either as a JSON number, such as 10, or as a
    /// quoted string, such as "10". Both read as 10.
    /// </summary>
    [JsonPropertyName("leverage")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? Leverage { get; set; }

    [JsonPropertyName("reduceOnly")]
    public string? ReduceOnly { get; set; }

    [JsonPropertyName("cTime")]
    public string? CTime { get; set; }

    [JsonPropertyName("uTime")]
    public string? UTime { get; set; }
}
