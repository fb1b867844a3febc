using System.Text.Json.Serialization;

namespace TradeSystem.Services.BingX.UsdtFutures.Dto;

/// <summary>
/// DTO позиции на USDⓈ-M фьючерсах BingX.
/// Endpoint: GET /openApi/swap/v2/user/positions
///
/// Тип дирижируется `positionSide`:
/// - LONG — положительный `positionAmt`
/// - SHORT — значения приходят с отрицательным знаком в BingX,
///   но в коде мы нормализуем направление через PositionSide и abs(amt).
/// </summary>
public sealed class BingXUsdtFuturesPositionDto
{
    /// <summary>
    /// Identifiers and most numeric fields stay strings; the account service turns them into
    /// decimal with invariant culture and treats blank or unparseable text as zero.
    /// </summary>
    [JsonPropertyName("positionId")]
    public string? PositionId { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    [JsonPropertyName("currency")]
    public string? Currency { get; set; }

    /// <summary>Размер позиции (signed). 0 — нет позиции.</summary>
    [JsonPropertyName("positionAmt")]
    public string? PositionAmt { get; set; }

    [JsonPropertyName("availableAmt")]
    public string? AvailableAmt { get; set; }

    /// <summary>"LONG" или "SHORT".</summary>
    [JsonPropertyName("positionSide")]
    public string? PositionSide { get; set; }

    [JsonPropertyName("isolated")]
    public bool Isolated { get; set; }

    /// <summary>Средняя цена входа.</summary>
    [JsonPropertyName("avgPrice")]
    public string? AvgPrice { get; set; }

    [JsonPropertyName("initialMargin")]
    public string? InitialMargin { get; set; }

    /// <summary>Кредитное плечо.</summary>
    [JsonPropertyName("leverage")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int Leverage { get; set; }

    [JsonPropertyName("unrealizedProfit")]
    public string? UnrealizedProfit { get; set; }

    [JsonPropertyName("realisedProfit")]
    public string? RealisedProfit { get; set; }

    /// <summary>
    /// Unlike the other amounts this is read straight as decimal, so text that is not a number
    /// fails deserialization instead of falling back to zero.
    /// </summary>
    [JsonPropertyName("liquidationPrice")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public decimal LiquidationPrice { get; set; }

    [JsonPropertyName("positionValue")]
    public string? PositionValue { get; set; }
}
