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

/// <summary>Spot exchangeInfo (<c>GET /api/v3/exchangeInfo</c>) as the listing source reads it.</summary>
public sealed class MexcExchangeInfoResponse
{
    [JsonPropertyName("symbols")]
    public List<MexcExchangeInfoSymbol>? Symbols { get; set; }
}

public sealed class MexcExchangeInfoSymbol
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("baseAsset")]
    public string? BaseAsset { get; set; }

    [JsonPropertyName("quoteAsset")]
    public string? QuoteAsset { get; set; }

    [JsonPropertyName("isSpotTradingAllowed")]
    public bool IsSpotTradingAllowed { get; set; }

    /// <summary>First trading time in ms; 0 when the exchange gives none.</summary>
    [JsonPropertyName("firstOpenTime")]
    public long FirstOpenTime { get; set; }
}
