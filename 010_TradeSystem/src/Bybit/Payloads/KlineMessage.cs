/*
 * Shapes for System.Text.Json deserialization of a kline stream message: a topic plus a list of
 * candles, each field bound to its JSON key through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace Bybit.Payloads;

internal sealed class KlineMessage
{
    [JsonPropertyName("topic")]
    public string? Topic { get; set; }

    [JsonPropertyName("data")]
    public List<KlineCandle>? Data { get; set; }
}

internal sealed class KlineCandle
{
    [JsonPropertyName("start")]
    public long Start { get; set; }

    /// <summary>
    /// Open, high, low, close and volume arrive as JSON strings and stay strings here, so callers
    /// must parse them.
    /// </summary>
    [JsonPropertyName("open")]
    public string? Open { get; set; }

    [JsonPropertyName("high")]
    public string? High { get; set; }

    [JsonPropertyName("low")]
    public string? Low { get; set; }

    [JsonPropertyName("close")]
    public string? Close { get; set; }

    [JsonPropertyName("volume")]
    public string? Volume { get; set; }

    [JsonPropertyName("confirm")]
    public bool Confirm { get; set; }
}
