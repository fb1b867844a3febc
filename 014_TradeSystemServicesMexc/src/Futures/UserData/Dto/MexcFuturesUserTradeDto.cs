/*
 * Deserialization shape of one MEXC futures fill, where the two ids may arrive as JSON numbers or
 * strings and are exposed again as invariant strings.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Futures.UserData.Dto;

/// <summary>
/// One fill of the futures order-deals API (<c>/api/v1/private/order/list/order_deals</c>).
/// Volume is in contracts.
/// </summary>
public sealed class MexcFuturesUserTradeDto
{
    /// <summary>
    /// Goes through StringOrNumberLongConverter: both 123 and "123" give 123, while null or an
    /// unparsable string gives 0.
    /// </summary>
    [JsonPropertyName("id")]
    [JsonConverter(typeof(Common.StringOrNumberLongConverter))]
    public long RawId { get; set; }

    /// <summary>
    /// Computed on each read and skipped by the serializer; RawId 123 gives "123", and a missing id
    /// gives "0".
    /// </summary>
    [JsonIgnore]
    public string Id => RawId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>1 open long, 2 close short, 3 open short, 4 close long.</summary>
    [JsonPropertyName("side")]
    public int Side { get; set; }

    [JsonPropertyName("vol")]
    public decimal Volume { get; set; }

    [JsonPropertyName("price")]
    public decimal Price { get; set; }

    [JsonPropertyName("fee")]
    public decimal Fee { get; set; }

    [JsonPropertyName("feeCurrency")]
    public string? FeeCurrency { get; set; }

    [JsonPropertyName("profit")]
    public decimal RealizedPnl { get; set; }

    [JsonPropertyName("orderId")]
    [JsonConverter(typeof(Common.StringOrNumberLongConverter))]
    public long RawOrderId { get; set; }

    [JsonIgnore]
    public string OrderId => RawOrderId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    [JsonPropertyName("taker")]
    public bool IsTaker { get; set; }

    /// <summary>
    /// No converter here, so the timestamp must be a JSON number.
    /// </summary>
    [JsonPropertyName("timestamp")]
    public long CreateTime { get; set; }
}
