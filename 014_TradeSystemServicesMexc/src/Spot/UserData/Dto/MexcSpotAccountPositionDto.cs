/*
 * JSON shape of one asset balance. The short keys a, f and l bind to Asset, Free and Locked, which
 * stay as unparsed strings.
 */
using System.Text.Json.Serialization;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Mexc.Spot.UserData.Dto;

public sealed class MexcSpotAccountPositionDto
{
    [JsonPropertyName("a")] public string Asset { get; set; } = null!;
    [JsonPropertyName("f")] public string Free { get; set; } = null!;
    [JsonPropertyName("l")] public string Locked { get; set; } = null!;
}
