/*
 * Plain data classes that System.Text.Json fills from exchange JSON, matching each property to the
 * key named in its JsonPropertyName. There is one class for account balances, one for account
 * settings and one for positions. Amounts, prices and rates stay as nullable strings, so turning
 * them into numbers falls to whoever reads these objects. Only the three leverage fields of the
 * settings class are typed as numbers, and any key missing from the JSON leaves its property null.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.Dto;

public sealed class BitgetUsdtFuturesAccountDto
{
    [JsonPropertyName("marginCoin")]
    public string? MarginCoin { get; set; }

    [JsonPropertyName("locked")]
    public string? Locked { get; set; }

    [JsonPropertyName("available")]
    public string? Available { get; set; }

    [JsonPropertyName("equity")]
    public string? Equity { get; set; }

    [JsonPropertyName("usdtEquity")]
    public string? UsdtEquity { get; set; }

    [JsonPropertyName("btcEquity")]
    public string? BtcEquity { get; set; }

    [JsonPropertyName("crossedRiskRate")]
    public string? CrossedRiskRate { get; set; }

    [JsonPropertyName("unrealizedPL")]
    public string? UnrealizedPL { get; set; }
}

/// <summary>
/// The leverage values here are int? and accept either a JSON number or a quoted one: 20 and "20"
/// both give 20, and null or a missing key gives null. A fractional text such as "12.5" makes
/// deserialization throw.
/// </summary>
public sealed class BitgetUsdtFuturesAccountSettingsDto
{
    [JsonPropertyName("marginCoin")]
    public string? MarginCoin { get; set; }

    [JsonPropertyName("marginMode")]
    public string? MarginMode { get; set; }

    [JsonPropertyName("posMode")]
    public string? PosMode { get; set; }

    [JsonPropertyName("crossedMarginLeverage")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? CrossedMarginLeverage { get; set; }

    [JsonPropertyName("isolatedLongLever")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? IsolatedLongLever { get; set; }

    [JsonPropertyName("isolatedShortLever")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? IsolatedShortLever { get; set; }
}

public sealed class BitgetUsdtFuturesPositionDto
{
    [JsonPropertyName("marginCoin")]
    public string? MarginCoin { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("holdSide")]
    public string? HoldSide { get; set; }

    [JsonPropertyName("marginMode")]
    public string? MarginMode { get; set; }

    [JsonPropertyName("posMode")]
    public string? PosMode { get; set; }

    /// <summary>
    /// Unlike the int? leverage fields of the settings class, this leverage is kept as text, so a
    /// value like "12.5" deserializes unchanged.
    /// </summary>
    [JsonPropertyName("leverage")]
    public string? Leverage { get; set; }

    [JsonPropertyName("total")]
    public string? Total { get; set; }

    [JsonPropertyName("available")]
    public string? Available { get; set; }

    [JsonPropertyName("openPriceAvg")]
    public string? OpenPriceAvg { get; set; }

    [JsonPropertyName("unrealizedPL")]
    public string? UnrealizedPL { get; set; }

    [JsonPropertyName("liquidationPrice")]
    public string? LiquidationPrice { get; set; }

    [JsonPropertyName("markPrice")]
    public string? MarkPrice { get; set; }

    [JsonPropertyName("marginSize")]
    public string? MarginSize { get; set; }
}
