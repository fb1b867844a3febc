/*
 * Holds one MEXC futures order push as System.Text.Json binds it, with side, type and state kept
 * as raw integer codes and volumes counted in contracts; MexcFuturesOrderUpdateMapper turns it
 * into the shared order model.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Futures.UserData.Dto;

/// <summary>
/// Deserialized from the inner <c>data</c> field of a MEXC futures push.order message.
/// </summary>
public sealed class MexcFuturesOrderUpdateDto
{
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("price")]
    public decimal Price { get; set; }

    /// <summary>
    /// Counted in contracts; the mapper multiplies it by the symbol's contract size to get the base
    /// quantity.
    /// </summary>
    [JsonPropertyName("vol")]
    public decimal Volume { get; set; }

    /// <summary>
    /// Converted with the same contract size and reported as both cumulative and last executed
    /// quantity.
    /// </summary>
    [JsonPropertyName("dealVol")]
    public decimal DealVolume { get; set; }

    [JsonPropertyName("dealAvgPrice")]
    public decimal DealAvgPrice { get; set; }

    /// <summary>
    /// The mapper reads 1 and 2 as Buy, 3 and 4 as Sell, and any other code as Buy.
    /// </summary>
    [JsonPropertyName("side")]
    public int Side { get; set; }

    [JsonPropertyName("orderType")]
    public int OrderType { get; set; }

    /// <summary>
    /// The mapper reads 1 and 2 as New, 3 (completed) as filled, 4 as cancelled and 5 (invalid) as
    /// rejected.
    /// </summary>
    [JsonPropertyName("state")]
    public int State { get; set; }

    [JsonPropertyName("leverage")]
    public int Leverage { get; set; }

    [JsonPropertyName("openType")]
    public int OpenType { get; set; }

    /// <summary>
    /// Becomes the client order id, or an empty string when absent.
    /// </summary>
    [JsonPropertyName("externalOid")]
    public string? ExternalOid { get; set; }

    [JsonPropertyName("createTime")]
    public long CreateTime { get; set; }

    /// <summary>
    /// Used as both event time and transaction time.
    /// </summary>
    [JsonPropertyName("updateTime")]
    public long UpdateTime { get; set; }

    /// <summary>
    /// Added to MakerFee to form a single commission amount.
    /// </summary>
    [JsonPropertyName("takerFee")]
    public decimal TakerFee { get; set; }

    [JsonPropertyName("makerFee")]
    public decimal MakerFee { get; set; }

    [JsonPropertyName("feeCurrency")]
    public string? FeeCurrency { get; set; }

    /// <summary>
    /// A value of exactly zero is reported as no realized PnL (null).
    /// </summary>
    [JsonPropertyName("profit")]
    public decimal Profit { get; set; }
}
