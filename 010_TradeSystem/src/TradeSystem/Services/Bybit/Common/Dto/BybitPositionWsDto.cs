/*
 * Deserialization envelope for a position stream message, holding a topic, a type and a list of
 * BybitPositionItemDto entries.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bybit.Common.Dto;

public sealed class BybitPositionWsDto
{
    [JsonPropertyName("topic")]
    public string? Topic { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("data")]
    public List<BybitPositionItemDto>? Data { get; set; }
}
