/*
 * Binds an order channel push from JSON into an envelope whose data list holds
 * BitgetSpotOrderWsItem entries, the input MapOrderReport converts.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Spot.UserData.Dto;

public sealed class BitgetSpotOrderWsMessage
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("arg")]
    public BitgetSpotOrderWsArg? Arg { get; set; }

    [JsonPropertyName("data")]
    public List<BitgetSpotOrderWsItem>? Data { get; set; }

    [JsonPropertyName("ts")]
    public long Ts { get; set; }
}

public sealed class BitgetSpotOrderWsArg
{
    [JsonPropertyName("instType")]
    public string? InstType { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    /// <summary>
    /// The envelope's instrument id sits in the argument, apart from the InstId each item carries.
    /// </summary>
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }
}
