/*
 * JSON shape of a BingX futures order-update stream message: an envelope carrying an event type
 * and two times, plus a nested order object that BingXUsdtFuturesOrderWsMapper turns into an
 * execution report.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.BingX.UsdtFutures.UserData.Dto;

public sealed class BingXUsdtFuturesOrderWsMessage
{
    /// <summary>
    /// Keys are single letters, and several differ only in case (e/E here; s/S, x/X, l/L and n/N in
    /// the order data), so they rely on case-sensitive name matching to stay apart.
    /// </summary>
    [JsonPropertyName("e")]
    public string? EventType { get; set; }

    /// <summary>
    /// Times accept numbers or numeric strings. A missing time stays 0, which the mapper treats as
    /// absent when it picks a transaction time.
    /// </summary>
    [JsonPropertyName("E")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long EventTime { get; set; }

    [JsonPropertyName("T")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long UpdateTime { get; set; }

    [JsonPropertyName("o")]
    public BingXUsdtFuturesOrderWsData? Order { get; set; }
}

public sealed class BingXUsdtFuturesOrderWsData
{
    [JsonPropertyName("s")]
    public string? Symbol { get; set; }

    [JsonPropertyName("c")]
    public string? ClientOrderId { get; set; }

    [JsonPropertyName("S")]
    public string? Side { get; set; }

    [JsonPropertyName("o")]
    public string? OrderType { get; set; }

    /// <summary>
    /// Quantities and prices arrive as strings and are parsed by the mapper, which turns unparsable
    /// text into 0.
    /// </summary>
    [JsonPropertyName("q")]
    public string? OriginalQuantity { get; set; }

    [JsonPropertyName("p")]
    public string? Price { get; set; }

    [JsonPropertyName("ap")]
    public string? AveragePrice { get; set; }

    [JsonPropertyName("x")]
    public string? ExecutionType { get; set; }

    [JsonPropertyName("X")]
    public string? OrderStatus { get; set; }

    [JsonPropertyName("i")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long OrderId { get; set; }

    [JsonPropertyName("l")]
    public string? LastExecutedQuantity { get; set; }

    [JsonPropertyName("z")]
    public string? CumulativeFilledQuantity { get; set; }

    [JsonPropertyName("L")]
    public string? LastExecutedPrice { get; set; }

    [JsonPropertyName("n")]
    public string? Commission { get; set; }

    [JsonPropertyName("N")]
    public string? CommissionAsset { get; set; }

    [JsonPropertyName("T")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long TradeTime { get; set; }

    [JsonPropertyName("ps")]
    public string? PositionSide { get; set; }

    [JsonPropertyName("rp")]
    public string? RealizedProfit { get; set; }

    /// <summary>
    /// Becomes the report's StopPrice, which the stop/take rebinder prefers as the trigger price.
    /// </summary>
    [JsonPropertyName("sp")]
    public string? StopPrice { get; set; }
}
