using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Listings;

/// <summary>Futures contract list (<c>GET /api/v1/contract/detail</c>): {success, code, data: [...]}.</summary>
public sealed class MexcContractListModel
{
    [JsonPropertyName("data")]
    public List<MexcContractData>? Data { get; set; }
}

/// <summary>One futures contract as the listing source reads it.</summary>
public sealed class MexcContractData
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("baseCoin")]
    public string? BaseCoin { get; set; }

    [JsonPropertyName("quoteCoin")]
    public string? QuoteCoin { get; set; }

    /// <summary>0 enabled, 1 delivery, 2 delivered, 3 offline, 4 paused.</summary>
    [JsonPropertyName("state")]
    public int State { get; set; }

    /// <summary>Opening time in ms; 0 when the exchange gives none.</summary>
    [JsonPropertyName("openingTime")]
    public long OpeningTime { get; set; }

    [JsonPropertyName("createTime")]
    public long CreateTime { get; set; }
}
