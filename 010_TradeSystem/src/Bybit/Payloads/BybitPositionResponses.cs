/*
 * Defines the JSON shapes for a leverage-change request and a generic response envelope.
 * JsonPropertyName pins each wire name, and both leverage fields share one default, so a side that
 * is never set still serializes.
 */
using System.Text.Json.Serialization;
using App.Text;

namespace Bybit.Payloads;

internal sealed class SetLeverageRequest
{
    [JsonPropertyName("category")]
    public string Category { get; set; } = StringTable.GetString102();

    [JsonPropertyName("symbol")]
    public string Symbol { get; set; } = string.Empty;

    [JsonPropertyName("buyLeverage")]
    public string BuyLeverage { get; set; } = StringTable.GetString103();

    [JsonPropertyName("sellLeverage")]
    public string SellLeverage { get; set; } = StringTable.GetString103();
}

internal sealed class BybitApiResponse
{
    [JsonPropertyName("retCode")]
    public int RetCode { get; set; }

    [JsonPropertyName("retMsg")]
    public string RetMsg { get; set; }
}
