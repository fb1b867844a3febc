using System.Text.Json.Serialization;

namespace TradeSystem.Services.BingX.Spot.Dto;

/// DTO для Spot API BingX v1
public sealed class BingXSpotBalancesData
{
    /// <summary>
    /// May be null when the response carries no balances; the mapper treats that as empty.
    /// </summary>
    [JsonPropertyName("balances")]
    public List<BingXSpotBalanceDto> Balances { get; set; }
}

/// Spot баланс (/openApi/spot/v1/account/balance, data.balances[]).
/// Поля в СТРОКОВОМ формате.
public sealed class BingXSpotBalanceDto
{
    [JsonPropertyName("asset")]
    public string Asset { get; set; }

    [JsonPropertyName("free")]
    public string Free { get; set; }

    /// <summary>
    /// Both amounts arrive as strings and are parsed invariantly by the account service.
    /// </summary>
    [JsonPropertyName("locked")]
    public string Locked { get; set; }
}
