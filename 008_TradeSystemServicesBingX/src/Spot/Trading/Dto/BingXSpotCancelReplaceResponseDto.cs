/*
 * Holds the cancel-replace response: a code, message and success flag for the cancel step and for
 * the open step, plus the order details returned by each step. Any part may be absent, so every
 * property is nullable.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.BingX.Spot.Trading.Dto;

/// <summary>
/// Ответ замены ордера (cancel-replace) BingX Spot: результаты шагов отмены и выставления
/// и соответствующие ордера.
/// </summary>
public sealed class BingXSpotCancelReplaceResponseDto
{
    [JsonPropertyName("cancelResult")]
    public BingXSpotCancelReplaceStepDto? CancelResult { get; set; }

    [JsonPropertyName("openResult")]
    public BingXSpotCancelReplaceStepDto? OpenResult { get; set; }

    [JsonPropertyName("orderOpenResponse")]
    public BingXSpotOrderDto? OrderOpenResponse { get; set; }

    [JsonPropertyName("orderCancelResponse")]
    public BingXSpotOrderDto? OrderCancelResponse { get; set; }
}

public sealed class BingXSpotCancelReplaceStepDto
{
    [JsonPropertyName("code")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int Code { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("result")]
    public bool Result { get; set; }
}
