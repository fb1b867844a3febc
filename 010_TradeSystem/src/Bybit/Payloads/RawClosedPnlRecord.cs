/*
 * Holds one closed-profit-and-loss entry as the exchange returns it, with each JSON field bound by
 * name. Every value, including prices, quantities, fees and times, stays as the raw string from
 * the response, so nothing is parsed while deserializing. The linear closed-PnL service in this
 * document passes each entry that has a non-empty Symbol to the ClosedPnlRecord constructor.
 */
namespace Bybit.Payloads;

using System.Text.Json.Serialization;

/// <summary>
/// Bybit V5 GET /v5/position/closed-pnl linear 항목 DTO
/// 거래소 응답 직접 매핑, internal 가시성.
/// </summary>

internal sealed class RawClosedPnlRecord {
    /// <summary>
    /// An empty or missing symbol makes the service skip the whole entry.
    /// </summary>
    [JsonPropertyName("symbol")]
    public string Symbol { get; set; }

    [JsonPropertyName("orderId")]
    public string OrderId { get; set; }

    [JsonPropertyName("side")]
    public string Side { get; set; }

    [JsonPropertyName("qty")]
    public string Qty { get; set; }

    [JsonPropertyName("orderPrice")]
    public string OrderPrice { get; set; }

    [JsonPropertyName("orderType")]
    public string OrderType { get; set; }

    [JsonPropertyName("execType")]
    public string ExecType { get; set; }

    [JsonPropertyName("closedSize")]
    public string ClosedSize { get; set; }

    [JsonPropertyName("avgEntryPrice")]
    public string AvgEntryPrice { get; set; }

    [JsonPropertyName("avgExitPrice")]
    public string AvgExitPrice { get; set; }

    [JsonPropertyName("closedPnl")]
    public string ClosedPnl { get; set; }

    [JsonPropertyName("leverage")]
    public string Leverage { get; set; }

    [JsonPropertyName("openFee")]
    public string OpenFee { get; set; }

    [JsonPropertyName("closeFee")]
    public string CloseFee { get; set; }

    /// <summary>
    /// Both timestamps stay as raw text, the same as the numeric fields above.
    /// </summary>
    [JsonPropertyName("createdTime")]
    public string CreatedTime { get; set; }

    [JsonPropertyName("updatedTime")]
    public string UpdatedTime { get; set; }
}
