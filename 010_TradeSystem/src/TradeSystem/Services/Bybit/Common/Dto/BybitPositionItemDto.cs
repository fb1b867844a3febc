/*
 * Maps one position entry from a Bybit positions response and keeps its numeric values as strings.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bybit.Common.Dto;

public sealed class BybitPositionItemDto
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }

    [JsonPropertyName("category")]
    public string Category { get; set; }

    [JsonPropertyName("side")]
    public string Side { get; set; }

    [JsonPropertyName("size")]
    public string Size { get; set; }

    [JsonPropertyName("entryPrice")]
    public string EntryPrice { get; set; }

    [JsonPropertyName("avgPrice")]
    public string AvgPrice { get; set; }

    /// <summary>
    /// Falls back to avgPrice only when entryPrice is null, for example when the key is absent.
    /// JsonIgnore keeps this computed value out of JSON.
    /// </summary>
    [JsonIgnore]
    public string EffectiveEntryPrice => EntryPrice ?? AvgPrice;

    [JsonPropertyName("unrealisedPnl")]
    public string UnrealisedPnl { get; set; }

    [JsonPropertyName("positionIdx")]
    public int PositionIdx { get; set; }

    [JsonPropertyName("leverage")]
    public string Leverage { get; set; }
}
