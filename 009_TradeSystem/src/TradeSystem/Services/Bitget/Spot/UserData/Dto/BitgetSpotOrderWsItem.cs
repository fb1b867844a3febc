/*
 * Binds one order entry of Bitget's private spot "orders" WebSocket channel. Every value, prices
 * and quantities included, stays the raw string the exchange sent, so all parsing and culture
 * handling happen in the consumer. The fee list reuses the futures fee-detail type, so both
 * markets share one fee shape.
 */
using System.Text.Json.Serialization;
using TradeSystem.Services.Bitget.UsdtFutures.UserData.Dto;

namespace TradeSystem.Services.Bitget.Spot.UserData.Dto;

/// <summary>
/// One spot order of the private "orders" channel. Every number arrives as a string; the fee
/// entries have the same shape as the futures ones.
/// </summary>
public sealed class BitgetSpotOrderWsItem
{
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }

    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    [JsonPropertyName("clientOid")]
    public string? ClientOid { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("orderType")]
    public string? OrderType { get; set; }

    [JsonPropertyName("force")]
    public string? Force { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Size and NewSize are separate fields kept side by side; nothing here picks one over the
    /// other.
    /// </summary>
    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("newSize")]
    public string? NewSize { get; set; }

    [JsonPropertyName("notional")]
    public string? Notional { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("priceAvg")]
    public string? PriceAvg { get; set; }

    /// <summary>
    /// BaseVolume and AccBaseVolume are bound independently; no relation between them is checked
    /// here.
    /// </summary>
    [JsonPropertyName("baseVolume")]
    public string? BaseVolume { get; set; }

    [JsonPropertyName("accBaseVolume")]
    public string? AccBaseVolume { get; set; }

    [JsonPropertyName("fillPrice")]
    public string? FillPrice { get; set; }

    [JsonPropertyName("fillTotalAmount")]
    public string? FillTotalAmount { get; set; }

    [JsonPropertyName("tradeId")]
    public string? TradeId { get; set; }

    [JsonPropertyName("tradeScope")]
    public string? TradeScope { get; set; }

    [JsonPropertyName("fillFee")]
    public string? FillFee { get; set; }

    [JsonPropertyName("fillFeeCoin")]
    public string? FillFeeCoin { get; set; }

    /// <summary>
    /// Null when the message has no "feeDetail", distinct from an empty list.
    /// </summary>
    [JsonPropertyName("feeDetail")]
    public List<BitgetUsdtFuturesOrderFeeDetail>? FeeDetail { get; set; }

    /// <summary>
    /// Both times stay strings; converting them to numbers or dates is left to the reader of this
    /// DTO.
    /// </summary>
    [JsonPropertyName("cTime")]
    public string? CTime { get; set; }

    [JsonPropertyName("uTime")]
    public string? UTime { get; set; }
}
