/*
 * Shapes of MEXC futures market-data REST replies read with System.Text.Json: candles, depth and
 * the ticker list, each under a "data" key. A key missing from the JSON leaves a list null or a
 * number at 0 instead of failing, so callers must handle both.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Futures.MarketData;

/// <summary>Futures klines (<c>GET /api/v1/contract/kline/{symbol}</c>): one array per field, times in seconds.</summary>
public sealed class KlineResponse
{
    [JsonPropertyName("data")]
    public KlineData? Data { get; set; }
}

/// <summary>
/// Candle i is read as index i across all six lists, so a caller pairing them depends on the lists
/// lining up.
/// </summary>
public sealed class KlineData
{
    [JsonPropertyName("time")]
    public List<long>? Time { get; set; }

    [JsonPropertyName("open")]
    public List<decimal>? Open { get; set; }

    [JsonPropertyName("high")]
    public List<decimal>? High { get; set; }

    [JsonPropertyName("low")]
    public List<decimal>? Low { get; set; }

    [JsonPropertyName("close")]
    public List<decimal>? Close { get; set; }

    [JsonPropertyName("vol")]
    public List<decimal>? Vol { get; set; }
}

/// <summary>Futures depth (<c>GET /api/v1/contract/depth/{symbol}</c>): levels are [price, volume, count].</summary>
public sealed class OrderBookResponse
{
    [JsonPropertyName("data")]
    public OrderBookData? Data { get; set; }
}

public sealed class OrderBookData
{
    /// <summary>
    /// Each inner list is one level; with [price, volume, count], index 0 is the price and index 1
    /// the volume.
    /// </summary>
    [JsonPropertyName("bids")]
    public List<List<decimal>>? Bids { get; set; }

    [JsonPropertyName("asks")]
    public List<List<decimal>>? Asks { get; set; }

    /// <summary>
    /// A plain long with no string converter, so it is read only from a JSON number and stays 0
    /// when absent.
    /// </summary>
    [JsonPropertyName("version")]
    public long Version { get; set; }
}

/// <summary>Futures tickers (<c>GET /api/v1/contract/ticker</c>).</summary>
public sealed class TickerListResponse
{
    [JsonPropertyName("data")]
    public List<TickerInfo>? Data { get; set; }
}

public sealed class TickerInfo
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>
    /// A missing ticker number reads as 0, so a 0 here cannot be told apart from an absent field.
    /// </summary>
    [JsonPropertyName("lastPrice")]
    public decimal LastPrice { get; set; }

    /// <summary>Change over 24 h as a fraction (0.0123 = +1.23 %).</summary>
    [JsonPropertyName("riseFallRate")]
    public decimal RiseFallRate { get; set; }

    /// <summary>24 h turnover in the quote currency.</summary>
    [JsonPropertyName("amount24")]
    public decimal Amount24 { get; set; }

    [JsonPropertyName("high24Price")]
    public decimal High24Price { get; set; }

    [JsonPropertyName("lower24Price")]
    public decimal Lower24Price { get; set; }

    [JsonPropertyName("bid1")]
    public decimal Bid1 { get; set; }

    [JsonPropertyName("ask1")]
    public decimal Ask1 { get; set; }
}
