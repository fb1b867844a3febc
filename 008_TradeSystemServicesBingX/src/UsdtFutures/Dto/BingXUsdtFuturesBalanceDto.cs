/*
 * Maps one balance entry of a BingX USDT-M account response for System.Text.Json; every field, the
 * amounts included, stays a nullable string, so converting them to numbers and handling absent
 * values is left to whoever reads the object.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.BingX.UsdtFutures.Dto;

/// <summary>
/// BingX USDT-M balance item
/// </summary>
public sealed class BingXUsdtFuturesBalanceDto
{
    [JsonPropertyName("asset")]
    public string? Asset { get; set; }

    [JsonPropertyName("balance")]
    public string? Balance { get; set; }

    [JsonPropertyName("equity")]
    public string? Equity { get; set; }

    [JsonPropertyName("unrealizedProfit")]
    public string? UnrealizedProfit { get; set; }

    [JsonPropertyName("realisedProfit")]
    public string? RealisedProfit { get; set; }

    [JsonPropertyName("availableMargin")]
    public string? AvailableMargin { get; set; }

    [JsonPropertyName("usedMargin")]
    public string? UsedMargin { get; set; }

    [JsonPropertyName("freezedMargin")]
    public string? FreezedMargin { get; set; }
}
