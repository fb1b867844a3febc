using System.Text.Json.Serialization;

namespace AlgoOrderModels;

/// <summary>
/// One order of the orders channel push.
/// </summary>
internal sealed class OrderRecord
{
    /// <summary>Instrument ID.</summary>
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }

    /// <summary>Order ID.</summary>
    [JsonPropertyName("ordId")]
    public string? OrdId { get; set; }

    /// <summary>Client-supplied order ID.</summary>
    [JsonPropertyName("clOrdId")]
    public string? ClOrdId { get; set; }

    /// <summary>Last trade ID.</summary>
    [JsonPropertyName("tradeId")]
    public string? TradeId { get; set; }

    /// <summary>buy or sell.</summary>
    [JsonPropertyName("side")]
    public string? Side { get; set; }

    /// <summary>market, limit, post_only, fok, ioc.</summary>
    [JsonPropertyName("ordType")]
    public string? OrdType { get; set; }

    /// <summary>live, partially_filled, filled, canceled.</summary>
    [JsonPropertyName("state")]
    public string? State { get; set; }

    /// <summary>Order quantity (contracts for SWAP).</summary>
    [JsonPropertyName("sz")]
    public string? Sz { get; set; }

    /// <summary>Order price.</summary>
    [JsonPropertyName("px")]
    public string? Px { get; set; }

    /// <summary>Last filled quantity.</summary>
    [JsonPropertyName("fillSz")]
    public string? FillSz { get; set; }

    /// <summary>Last filled price.</summary>
    [JsonPropertyName("fillPx")]
    public string? FillPx { get; set; }

    /// <summary>Accumulated filled quantity.</summary>
    [JsonPropertyName("accFillSz")]
    public string? AccFillSz { get; set; }

    /// <summary>Fee of the order (negative is a charge).</summary>
    [JsonPropertyName("fee")]
    public string? Fee { get; set; }

    /// <summary>Fee currency.</summary>
    [JsonPropertyName("feeCcy")]
    public string? FeeCcy { get; set; }

    /// <summary>Realized profit and loss.</summary>
    [JsonPropertyName("pnl")]
    public string? Pnl { get; set; }

    /// <summary>Creation time, Unix ms.</summary>
    [JsonPropertyName("cTime")]
    public string? CTime { get; set; }

    /// <summary>Update time, Unix ms.</summary>
    [JsonPropertyName("uTime")]
    public string? UTime { get; set; }
}
