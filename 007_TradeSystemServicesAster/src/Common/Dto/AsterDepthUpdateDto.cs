/*
 * Holds one order book depth-update event deserialized from JSON with single-letter keys.
 * AsterOrderBookMapper.MapDiff turns its update-id range, optional previous id, event time and
 * bid/ask rows into an OrderBookDiff.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Aster.Common.Dto;

internal sealed class AsterDepthUpdateDto
{
    [JsonPropertyName("e")]
    public string EventType { get; set; } = string.Empty;

    [JsonPropertyName("E")]
    public long EventTime { get; set; }

    [JsonPropertyName("T")]
    public long? TransactionTime { get; set; }

    [JsonPropertyName("s")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("U")]
    public long FirstUpdateId { get; set; }

    [JsonPropertyName("u")]
    public long LastUpdateId { get; set; }

    /// <summary>
    /// This is nullable, so a missing "pu" key stays null and reaches OrderBookDiff as null rather
    /// than 0.
    /// </summary>
    [JsonPropertyName("pu")]
    public long? PreviousLastUpdateId { get; set; }

    [JsonPropertyName("b")]
    public List<List<string>> Bids { get; set; } = new();

    [JsonPropertyName("a")]
    public List<List<string>> Asks { get; set; } = new();
}
