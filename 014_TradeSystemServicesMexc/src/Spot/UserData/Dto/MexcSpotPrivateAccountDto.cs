/*
 * Holds one balance change from the private account stream: the coin, its current and frozen
 * amounts, and how much each changed, all as unparsed strings.
 */
namespace TradeSystem.Services.Mexc.Spot.UserData.Dto;

using System.Text.Json.Serialization;

public sealed class MexcSpotPrivateAccountDto
{
    [JsonPropertyName("vcoinName")]
    public string VcoinName { get; set; }

    [JsonPropertyName("coinId")]
    public string CoinId { get; set; }

    [JsonPropertyName("balanceAmount")]
    public string BalanceAmount { get; set; }

    [JsonPropertyName("balanceAmountChange")]
    public string BalanceAmountChange { get; set; }

    [JsonPropertyName("frozenAmount")]
    public string FrozenAmount { get; set; }

    [JsonPropertyName("frozenAmountChange")]
    public string FrozenAmountChange { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    /// <summary>
    /// The attribute lets the time arrive either as a JSON number or as a numeric string; EventTime
    /// below has no such attribute.
    /// </summary>
    [JsonPropertyName("time")]
    [JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
    public long Time { get; set; }

    [JsonPropertyName("_eventTime")]
    public long EventTime { get; set; }
}
