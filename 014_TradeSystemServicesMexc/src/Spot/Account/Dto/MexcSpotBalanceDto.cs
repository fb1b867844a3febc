using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Spot.Account.Dto;

/// <summary>
/// DTO for a single asset balance from MEXC.
/// </summary>
public sealed class MexcSpotBalanceDto
{
    [JsonPropertyName("asset")]
    public string Asset { get; set; } = string.Empty;

    /// <summary>
    /// Amounts arrive as strings to keep their precision and are parsed to decimal by the mapper; a
    /// missing field defaults to "0".
    /// </summary>
    [JsonPropertyName("free")]
    public string Free { get; set; } = "0";

    [JsonPropertyName("locked")]
    public string Locked { get; set; } = "0";
}
