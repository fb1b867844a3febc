/*
 * Defines the JSON shape of a positions channel push: an envelope with action, subscription
 * argument, item list and timestamp, bound by property name.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.Position.Dto;

/// <summary>
/// Bitget USDT Futures positions channel payload (private WebSocket).
/// Channel: instType=USDT-FUTURES, channel=positions.
/// </summary>
public sealed class BitgetUsdtFuturesPositionWsMessage
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("arg")]
    public BitgetUsdtFuturesPositionWsArg? Arg { get; set; }

    /// <summary>
    /// May be null or empty; OnWsMessage drops such frames without pushing anything.
    /// </summary>
    [JsonPropertyName("data")]
    public List<BitgetUsdtFuturesPositionWsItem>? Data { get; set; }

    [JsonPropertyName("ts")]
    public long Ts { get; set; }
}

/// <summary>
/// Holds the instrument type, channel and instrument id of the subscription the push belongs to.
/// </summary>
public sealed class BitgetUsdtFuturesPositionWsArg
{
    [JsonPropertyName("instType")]
    public string? InstType { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [JsonPropertyName("instId")]
    public string? InstId { get; set; }
}
