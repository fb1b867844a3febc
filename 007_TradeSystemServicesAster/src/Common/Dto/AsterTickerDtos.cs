/*
 * Deserialization shapes for several REST market-data endpoints and for the all-tickers WebSocket
 * array. Price-like values arrive as strings and are nullable, so a missing key becomes null
 * rather than an error, while counts, intervals and times are plain numbers that default to 0 when
 * absent. The WebSocket ticker carries the same meanings under one-letter keys, for example "c"
 * for last price and "P" for change percent.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Aster.Common.Dto;

/// <summary>Элемент ответа REST <c>/ticker/24hr</c>.</summary>
internal sealed class AsterTicker24hDto
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("lastPrice")]
    public string? LastPrice { get; set; }

    [JsonPropertyName("priceChangePercent")]
    public string? PriceChangePercent { get; set; }

    [JsonPropertyName("quoteVolume")]
    public string? QuoteVolume { get; set; }

    [JsonPropertyName("highPrice")]
    public string? HighPrice { get; set; }

    [JsonPropertyName("lowPrice")]
    public string? LowPrice { get; set; }

    [JsonPropertyName("bidPrice")]
    public string? BidPrice { get; set; }

    [JsonPropertyName("askPrice")]
    public string? AskPrice { get; set; }

    /// <summary>
    /// Non-nullable, so a response without "count" leaves 0, which cannot be told apart from a
    /// symbol with zero trades.
    /// </summary>
    [JsonPropertyName("count")]
    public long Count { get; set; }

    /// <summary>Есть только в споте; во фьючерсах — null.</summary>
    [JsonPropertyName("quoteAsset")]
    public string? QuoteAsset { get; set; }
}

/// <summary>Элемент ответа REST <c>/ticker/bookTicker</c>.</summary>
internal sealed class AsterBookTickerRestDto
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("bidPrice")]
    public string? BidPrice { get; set; }

    [JsonPropertyName("askPrice")]
    public string? AskPrice { get; set; }
}

/// <summary>Элемент ответа REST <c>/fundingInfo</c>.</summary>
internal sealed class AsterFundingInfoDto
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 0 when the key is missing, so any code that uses this as a period or divisor
    /// sees 0 rather than an error.
    /// </summary>
    [JsonPropertyName("fundingIntervalHours")]
    public int FundingIntervalHours { get; set; }
}

/// <summary>Элемент ответа REST <c>/premiumIndex</c>.</summary>
internal sealed class AsterPremiumIndexDto
{
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    /// <summary>Последняя ставка фандинга долей (0.0001 = 0.01%).</summary>
    [JsonPropertyName("lastFundingRate")]
    public string? LastFundingRate { get; set; }

    /// <summary>
    /// Non-nullable like the interval above: an absent key leaves 0 instead of null.
    /// </summary>
    [JsonPropertyName("nextFundingTime")]
    public long NextFundingTime { get; set; }
}

/// <summary>Элемент массива стрима <c>!ticker@arr</c>.</summary>
internal sealed class AsterTickerWsDto
{
    [JsonPropertyName("s")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("c")]
    public string? LastPrice { get; set; }

    /// <summary>
    /// System.Text.Json matches names case-sensitively by default, so this uppercase "P" must not
    /// be confused with a lowercase key; changing the letter case would stop the value binding.
    /// </summary>
    [JsonPropertyName("P")]
    public string? PriceChangePercent { get; set; }

    [JsonPropertyName("q")]
    public string? QuoteVolume { get; set; }

    [JsonPropertyName("h")]
    public string? HighPrice { get; set; }

    [JsonPropertyName("l")]
    public string? LowPrice { get; set; }

    /// <summary>
    /// WebSocket counterpart of the REST "count" field, read from the one-letter key "n".
    /// </summary>
    [JsonPropertyName("n")]
    public long TradeCount { get; set; }
}
