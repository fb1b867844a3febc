using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.Trading.Dto;

/// <summary>
/// 设置杠杆返回的 data 部分。
/// </summary>
public sealed class BitgetUsdtFuturesSetLeverageResponse
{
    /// <summary>交易对。</summary>
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>保证金币种。</summary>
    [JsonPropertyName("marginCoin")]
    public string? MarginCoin { get; set; }

    /// <summary>多头杠杆倍数。</summary>
    [JsonPropertyName("longLeverage")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? LongLeverage { get; set; }

    /// <summary>空头杠杆倍数。</summary>
    [JsonPropertyName("shortLeverage")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? ShortLeverage { get; set; }

    /// <summary>全仓杠杆。</summary>
    [JsonPropertyName("crossMarginLeverage")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? CrossMarginLeverage { get; set; }

    /// <summary>保证金模式。</summary>
    [JsonPropertyName("marginMode")]
    public string? MarginMode { get; set; }
}
