/*
 * Deserialization shapes for an order book stream message: an envelope holding topic, type and
 * timestamp, which wraps one data block of bid and ask levels.
 */
using System.Text.Json.Serialization;

namespace Bybit.Payloads;

internal sealed class OrderBookMessage
{
    [JsonPropertyName("topic")]
    public string? Topic { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("ts")]
    public long Ts { get; set; }

    [JsonPropertyName("data")]
    public OrderBookData? Data { get; set; }
}

internal sealed class OrderBookData
{
    [JsonPropertyName("s")]
    public string? Symbol { get; set; }

    /// <summary>
    /// Each level is kept as a list of strings as sent, and no element count is enforced here, so
    /// parsing and indexing are up to the consumer.
    /// </summary>
    [JsonPropertyName("b")]
    public List<List<string>>? Bids { get; set; }

    [JsonPropertyName("a")]
    public List<List<string>>? Asks { get; set; }

    [JsonPropertyName("u")]
    public long UpdateId { get; set; }

    [JsonPropertyName("seq")]
    public long Seq { get; set; }
}
