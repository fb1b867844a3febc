/*
 * Holds the arg object of a Bitget WebSocket push, mapped by System.Text.Json through the exact
 * key names shown.
 */
using System.Text.Json.Serialization;

namespace Balances;

/// <summary>Bitget WebSocket 푸시의 arg: instType, channel, instId.</summary>
internal sealed class SubscriptionArg
{
    [JsonPropertyName("instType")]
    public string? InstType { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [JsonPropertyName("instId")]
    public string? InstId { get; set; }
}
