using System.Text.Json.Serialization;

namespace AlgoOrderModels;

/// <summary>
/// One algo (trigger / TP-SL) order of the orders-algo channel and the algo-order REST lists.
/// </summary>
internal sealed class AlgoOrderDetail
{
    /// <summary>Algo order ID.</summary>
    [JsonPropertyName("algoId")]
    public string? AlgoId { get; set; }

    /// <summary>Client-supplied algo order ID.</summary>
    [JsonPropertyName("algoClOrdId")]
    public string? AlgoClOrdId { get; set; }

    /// <summary>Instrument ID, e.g. "BTC-USDT-SWAP".</summary>
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }

    /// <summary>live, effective, partially_effective, canceled, order_failed.</summary>
    [JsonPropertyName("state")]
    public string? State { get; set; }

    /// <summary>Algo order type: conditional, oco, trigger…</summary>
    [JsonPropertyName("ordType")]
    public string? OrdType { get; set; }

    /// <summary>buy or sell.</summary>
    [JsonPropertyName("side")]
    public string? Side { get; set; }

    /// <summary>Quantity (contracts for SWAP).</summary>
    [JsonPropertyName("sz")]
    public string? Sz { get; set; }

    /// <summary>Take-profit trigger price.</summary>
    [JsonPropertyName("tpTriggerPx")]
    public string? TpTriggerPx { get; set; }

    /// <summary>Take-profit order price; "-1" means market.</summary>
    [JsonPropertyName("tpOrdPx")]
    public string? TpOrdPx { get; set; }

    /// <summary>Stop-loss trigger price.</summary>
    [JsonPropertyName("slTriggerPx")]
    public string? SlTriggerPx { get; set; }

    /// <summary>Stop-loss order price; "-1" means market.</summary>
    [JsonPropertyName("slOrdPx")]
    public string? SlOrdPx { get; set; }

    /// <summary>"true" or "false".</summary>
    [JsonPropertyName("reduceOnly")]
    public string? ReduceOnly { get; set; }

    /// <summary>Creation time, Unix ms.</summary>
    [JsonPropertyName("cTime")]
    public string? CTime { get; set; }

    /// <summary>Trigger time, Unix ms; empty before the order fires.</summary>
    [JsonPropertyName("triggerTime")]
    public string? TriggerTime { get; set; }
}
