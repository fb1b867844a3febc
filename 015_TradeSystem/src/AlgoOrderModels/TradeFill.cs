using System.Text.Json.Serialization;

namespace AlgoOrderModels;

/// <summary>
/// Represents a single trade record from OKX REST API.
/// </summary>
internal sealed class TradeFill
{
    /// <summary>Instrument ID, e.g. "BTC-USDT".</summary>
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }

    /// <summary>OKX trade ID.</summary>
    [JsonPropertyName("tradeId")]
    public string? TradeId { get; set; }

    /// <summary>Execution price as a string, e.g. "64532.8".</summary>
    [JsonPropertyName("px")]
    public string? Price { get; set; }

    /// <summary>
    /// Base currency size as a string.
    /// </summary>
    [JsonPropertyName("sz")]
    public string? Size { get; set; }

    /// <summary>Trade side: "buy" or "sell" (lowercase as returned by OKX).</summary>
    [JsonPropertyName("side")]
    public string? Side { get; set; }

    /// <summary>Unix epoch milliseconds as a string.</summary>
    [JsonPropertyName("ts")]
    public string? Ts { get; set; }
}
