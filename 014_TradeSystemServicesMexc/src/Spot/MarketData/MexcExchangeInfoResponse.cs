using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc;

/// <summary>
/// Spot exchangeInfo (<c>GET /api/v3/exchangeInfo</c>), read by the spot instrument service and the
/// spot listing source.
/// </summary>
public sealed class MexcExchangeInfoResponse
{
    [JsonPropertyName("symbols")]
    public List<MexcExchangeInfoSymbol>? Symbols { get; set; }
}

public sealed class MexcExchangeInfoSymbol
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>"1" online, "2" paused, "3" offline.</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("baseAsset")]
    public string? BaseAsset { get; set; }

    [JsonPropertyName("quoteAsset")]
    public string? QuoteAsset { get; set; }

    [JsonPropertyName("isSpotTradingAllowed")]
    public bool IsSpotTradingAllowed { get; set; }

    [JsonPropertyName("baseAssetPrecision")]
    public int BaseAssetPrecision { get; set; }

    [JsonPropertyName("quotePrecision")]
    public int QuotePrecision { get; set; }

    [JsonPropertyName("quoteAssetPrecision")]
    public int QuoteAssetPrecision { get; set; }

    /// <summary>First trading time in ms; 0 when the exchange gives none.</summary>
    [JsonPropertyName("firstOpenTime")]
    public long FirstOpenTime { get; set; }
}
