/*
 * Maps one @aggTrade stream event onto typed properties through its single-letter JSON keys;
 * string properties start empty, so a field missing from the event leaves them empty rather than
 * null.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Aster.Common.Dto;

/// <summary>Событие стрима <c>@aggTrade</c>.</summary>
internal sealed class AsterAggTradeDto
{
    [JsonPropertyName("e")]
    public string EventType { get; set; } = string.Empty;

    [JsonPropertyName("E")]
    public long EventTime { get; set; }

    [JsonPropertyName("s")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("a")]
    public long AggregateTradeId { get; set; }

    /// <summary>
    /// Price and quantity stay as the text sent; converting them to numbers is left to the
    /// consumer.
    /// </summary>
    [JsonPropertyName("p")]
    public string Price { get; set; } = string.Empty;

    [JsonPropertyName("q")]
    public string Quantity { get; set; } = string.Empty;

    [JsonPropertyName("T")]
    public long TradeTime { get; set; }

    /// <summary>Покупатель — мейкер, т.е. агрессор продавал.</summary>
    [JsonPropertyName("m")]
    public bool IsBuyerMaker { get; set; }
}
