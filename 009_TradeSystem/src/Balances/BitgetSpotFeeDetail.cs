/*
 * Holds the fee part of a spot order detail read from JSON, with every amount and coin kept as an
 * optional string rather than parsed.
 */
using System.Text.Json.Serialization;

namespace Balances;

internal sealed class BitgetSpotFeeDetail
{
    [JsonPropertyName("deduction")]
    public string? Deduction { get; set; }

    [JsonPropertyName("feeCoin")]
    public string? FeeCoin { get; set; }

    [JsonPropertyName("totalDeductionFee")]
    public string? TotalDeductionFee { get; set; }

    [JsonPropertyName("totalFee")]
    public string? TotalFee { get; set; }
}
