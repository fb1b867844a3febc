/*
 * Holds one MEXC futures position push as System.Text.Json binds it;
 * MexcFuturesPositionUpdateMapper turns it into a MexcFuturesPosition with a signed base quantity.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Futures.UserData.Dto;

/// <summary>
/// Deserialized from the inner <c>data</c> field of a MEXC futures push.position message.
/// </summary>
public sealed class MexcFuturesPositionUpdateDto
{
    [JsonPropertyName("positionId")]
    public long PositionId { get; set; }

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>
    /// Counted in contracts; the mapper multiplies it by the contract size before applying the
    /// sign.
    /// </summary>
    [JsonPropertyName("holdVol")]
    public decimal HoldVolume { get; set; }

    /// <summary>
    /// Value 2 makes the mapped quantity negative; 1, 2 and any other value each pick a different
    /// positionSide string.
    /// </summary>
    [JsonPropertyName("positionType")]
    public int PositionType { get; set; }

    /// <summary>
    /// The mapper treats only 1 as isolated.
    /// </summary>
    [JsonPropertyName("openType")]
    public int OpenType { get; set; }

    [JsonPropertyName("state")]
    public int State { get; set; }

    [JsonPropertyName("holdAvgPrice")]
    public decimal HoldAvgPrice { get; set; }

    [JsonPropertyName("closeAvgPrice")]
    public decimal CloseAvgPrice { get; set; }

    [JsonPropertyName("closeVol")]
    public decimal CloseVolume { get; set; }

    [JsonPropertyName("leverage")]
    public int Leverage { get; set; }

    [JsonPropertyName("im")]
    public decimal InitialMargin { get; set; }

    [JsonPropertyName("oim")]
    public decimal OpenInitialMargin { get; set; }

    [JsonPropertyName("realised")]
    public decimal RealisedPnl { get; set; }

    [JsonPropertyName("holdFee")]
    public decimal HoldFee { get; set; }

    [JsonPropertyName("updateTime")]
    public long UpdateTime { get; set; }
}
