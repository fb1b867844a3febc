/*
 * Maps one BingX Spot order from JSON, keeping prices and quantities as strings so that converting
 * them to numbers is left to the caller. Fields that may come under two spellings are read into
 * separate properties, and computed, non-serialized properties pick one value.
 * BingXSpotOpenOrdersData wraps the list found under the orders key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TradeSystem.Services.BingX.Common;

namespace TradeSystem.Services.BingX.Spot.Trading.Dto;

/// <summary>
/// Ордер BingX Spot из ответов <c>/openOrders</c>.
/// Цена срабатывания может прийти под ключом <c>stopPrice</c> или <c>StopPrice</c>:
/// <see cref="EffectiveStopPrice"/> берёт <c>stopPrice</c>, если он не пуст и не <c>"0"</c>, иначе <c>StopPrice</c>.
/// </summary>
public sealed class BingXSpotOrderDto
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = null!;

    [JsonPropertyName("orderId")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long OrderId { get; set; }

    [JsonPropertyName("price")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? Price { get; set; }

    [JsonPropertyName("stopPrice")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? StopPrice { get; set; }

    [JsonPropertyName("StopPrice")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? StopPriceAlt { get; set; }

    /// <summary>
    /// Example: stopPrice "0" and StopPrice "101.5" give "101.5", while stopPrice "99" always wins;
    /// if both are empty, the result is whatever StopPriceAlt holds, which can be null.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveStopPrice =>
        !string.IsNullOrEmpty(StopPrice) && StopPrice != "0" ? StopPrice : StopPriceAlt;

    [JsonPropertyName("origQty")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? OrigQty { get; set; }

    [JsonPropertyName("executedQty")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? ExecutedQty { get; set; }

    [JsonPropertyName("cummulativeQuoteQty")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? CumulativeQuoteQty { get; set; }

    [JsonPropertyName("origQuoteOrderQty")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? OrigQuoteOrderQty { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = null!;

    [JsonPropertyName("type")]
    public string Type { get; set; } = null!;

    [JsonPropertyName("side")]
    public string Side { get; set; } = null!;

    [JsonPropertyName("clientOrderID")]
    public string? ClientOrderId { get; set; }

    [JsonPropertyName("clientOrderId")]
    public string? ClientOrderIdAlt { get; set; }

    /// <summary>
    /// An empty or null clientOrderID falls back to clientOrderId; unlike the stop price, "0" is
    /// treated as a real value here.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveClientOrderId => string.IsNullOrEmpty(ClientOrderId) ? ClientOrderIdAlt : ClientOrderId;

    [JsonPropertyName("time")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long Time { get; set; }

    [JsonPropertyName("transactTime")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long TransactTime { get; set; }
}

public sealed class BingXSpotOpenOrdersData
{
    /// <summary>
    /// Stays null when the response has no orders key, so callers must handle null separately from
    /// an empty list.
    /// </summary>
    [JsonPropertyName("orders")]
    public List<BingXSpotOrderDto>? Orders { get; set; }
}
