/*
 * JSON shapes for BingX futures fill-history responses. Several values arrive under alternative
 * property names, and the Effective* properties pick one, so consumers such as
 * BingXUsdtFuturesUserTrade.FromDto need not know which name was sent.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace TradeSystem.Services.BingX.UsdtFutures.UserData.Dto;

public sealed class BingXUsdtFuturesFillHistoryData
{
    [JsonPropertyName("fill_orders")]
    public List<BingXUsdtFuturesFillDto>? FillOrders { get; set; }

    [JsonPropertyName("fill_history_orders")]
    public List<BingXUsdtFuturesFillDto>? FillHistoryOrders { get; set; }

    /// <summary>
    /// Prefers fill_history_orders when it has at least one item; otherwise returns fill_orders,
    /// which may itself be null or empty.
    /// </summary>
    [JsonIgnore]
    public List<BingXUsdtFuturesFillDto>? EffectiveFills =>
        FillHistoryOrders is { Count: > 0 } ? FillHistoryOrders : FillOrders;
}

public sealed class BingXUsdtFuturesFillDto
{
    /// <summary>
    /// Id fields accept both JSON numbers and numeric strings; a missing id stays 0.
    /// </summary>
    [JsonPropertyName("tradeId")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long TradeId { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("orderId")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long OrderId { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    /// <summary>
    /// Amounts stay as strings here and are parsed with invariant culture by the consumer.
    /// </summary>
    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("qty")]
    public string? Qty { get; set; }

    [JsonPropertyName("realizedPnl")]
    public string? RealizedPnl { get; set; }

    [JsonPropertyName("realisedPNL")]
    public string? RealisedPnlAlt { get; set; }

    /// <summary>
    /// realizedPnl wins when non-empty; otherwise realisedPNL is used, which may be null.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveRealizedPnl => string.IsNullOrEmpty(RealizedPnl) ? RealisedPnlAlt : RealizedPnl;

    [JsonPropertyName("fee")]
    public string? Fee { get; set; }

    [JsonPropertyName("commission")]
    public string? CommissionAlt { get; set; }

    [JsonIgnore]
    public string? EffectiveFee => string.IsNullOrEmpty(Fee) ? CommissionAlt : Fee;

    [JsonPropertyName("time")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long Time { get; set; }

    [JsonPropertyName("filledTime")]
    public string? FilledTime { get; set; }

    [JsonIgnore]
    public long EffectiveTimeMs
    {
        get
        {
            // A positive time is returned as-is. Otherwise filledTime is parsed, and text without
            // an offset is read as local time. If neither works, the result is 0.
            if (Time > 0) return Time;
            if (!string.IsNullOrEmpty(FilledTime)
                && DateTimeOffset.TryParse(FilledTime, CultureInfo.InvariantCulture,
                       DateTimeStyles.None, out var dto))
                return dto.ToUnixTimeMilliseconds();
            return 0;
        }
    }

    [JsonPropertyName("currency")]
    public string? Currency { get; set; }

    [JsonPropertyName("commissionAsset")]
    public string? CommissionAsset { get; set; }

    [JsonPropertyName("positionSide")]
    public string? PositionSide { get; set; }
}
