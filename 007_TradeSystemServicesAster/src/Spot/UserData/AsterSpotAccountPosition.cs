using System.Collections.Generic;

namespace TradeSystem.Services.Aster.Spot.UserData;

/// <summary>Внутренний DTO спотового события "outboundAccountPosition" (сообщение из User Data-Stream Aster Spot).</summary>
internal sealed class AsterSpotAccountPositionDto
{
    /// <summary>
    /// Same case rule as the execution report: "e" and "E" are different fields.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("e")]
    public string EventType { get; set; } = string.Empty;

    /// <summary>
    /// "E" is the event time and "u" the last account update; an absent "B" leaves an empty
    /// Balances list rather than null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("E")]
    public long EventTime { get; set; }

    /// <summary>Время последнего обновления аккаунта.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("u")]
    public long LastAccountUpdateTime { get; set; }

    /// <summary>Баланс.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("B")]
    public List<AsterSpotBalanceDto> Balances { get; set; } = new();
}

/// <summary>Внутренний DTO спотового события "outboundAccountPosition": баланс.</summary>
internal sealed class AsterSpotBalanceDto
{
    /// <summary>Актив.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("a")]
    public string Asset { get; set; } = string.Empty;

    /// <summary>Доступный баланс.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("f")]
    public string Free { get; set; } = "0";

    /// <summary>Замороженный баланс.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("l")]
    public string Locked { get; set; } = "0";
}
