/*
 * Wraps a private WebSocket message, keeping the payload as raw JSON so it can be parsed after
 * reading Channel.
 */
namespace TradeSystem.Services.Mexc.Spot.UserData.Dto;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class MexcSpotPrivateWsMessageDto
{
    [JsonPropertyName("c")]
    public string Channel { get; set; }

    [JsonPropertyName("d")]
    public JsonElement? Data { get; set; }

    [JsonPropertyName("t")]
    public long Timestamp { get; set; }
}
