/*
 * Holds a depth snapshot as raw strings; price and quantity are told apart only by their position
 * inside each inner list.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Aster.Common.Dto;

/// <summary>REST-снапшот стакана <c>/depth</c>: уровни приходят парами строк [price, qty].</summary>
internal sealed class AsterOrderBookSnapshotDto
{
    [JsonPropertyName("lastUpdateId")]
    public long LastUpdateId { get; set; }

    [JsonPropertyName("bids")]
    public List<List<string>> Bids { get; set; } = new();

    [JsonPropertyName("asks")]
    public List<List<string>> Asks { get; set; } = new();
}
