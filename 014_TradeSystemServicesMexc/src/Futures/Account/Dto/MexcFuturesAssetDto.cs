/*
 * Holds one currency's entry from the futures account assets response, filled by System.Text.Json
 * through the JSON names below; the mapper turns it into a balance and account totals.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Futures.Account.Dto;

/// <summary>
/// Represents a single asset/currency balance from MEXC futures account/assets.
/// </summary>
public sealed class MexcFuturesAssetDto
{
    [JsonPropertyName("currency")]
    public string Currency { get; set; } = string.Empty;

    [JsonPropertyName("positionMargin")]
    public decimal PositionMargin { get; set; }

    [JsonPropertyName("frozenBalance")]
    public decimal FrozenBalance { get; set; }

    [JsonPropertyName("availableBalance")]
    public decimal AvailableBalance { get; set; }

    [JsonPropertyName("cashBalance")]
    public decimal CashBalance { get; set; }

    /// <summary>
    /// Equity is used only to skip entries: an entry is left out when both Equity and
    /// AvailableBalance are zero.
    /// </summary>
    [JsonPropertyName("equity")]
    public decimal Equity { get; set; }

    [JsonPropertyName("unrealized")]
    public decimal Unrealized { get; set; }
}
