using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Futures.UserData.Dto;

/// <summary>
/// Deserialized from the inner <c>data</c> field of a MEXC futures push.account message.
/// </summary>
public sealed class MexcFuturesAssetUpdateDto
{
    /// <summary>
    /// This can be null when the field is absent.
    /// </summary>
    [JsonPropertyName("currency")]
    public string? Currency { get; set; }

    /// <summary>
    /// Numeric fields that are absent deserialize to zero, so zero can't be told apart from "not
    /// sent".
    /// </summary>
    [JsonPropertyName("availableBalance")]
    public decimal AvailableBalance { get; set; }

    [JsonPropertyName("frozenBalance")]
    public decimal FrozenBalance { get; set; }

    [JsonPropertyName("positionMargin")]
    public decimal PositionMargin { get; set; }

    [JsonPropertyName("equity")]
    public decimal Equity { get; set; }
}
