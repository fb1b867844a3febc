using System.Collections.Generic;
using System.Text.Json.Serialization;
using TradeSystem.Services.BingX.Common;

namespace TradeSystem.Services.BingX.Common.UserData.Dto;

/// <summary>
/// Событие ACCOUNT_UPDATE приватного потока BingX: <c>{"e":"ACCOUNT_UPDATE","E":ms,"a":{"m":…,"B":[…],"P":[…]}}</c>.
/// Ключи из одной буквы различаются регистром (e/E).
/// </summary>
public sealed class BingXAccountWsEvent
{
    [JsonPropertyName("e")]
    public string? EventType { get; set; }

    [JsonPropertyName("E")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long EventTime { get; set; }

    [JsonPropertyName("a")]
    public BingXAccountWsData? Account { get; set; }
}

/// <summary>Блок <c>a</c>: причина изменения, балансы и позиции (позиции — только у фьючерсов).</summary>
public sealed class BingXAccountWsData
{
    [JsonPropertyName("m")]
    public string? Reason { get; set; }

    [JsonPropertyName("B")]
    public List<BingXAccountWsBalance>? Balances { get; set; }

    [JsonPropertyName("P")]
    public List<BingXAccountWsPosition>? Positions { get; set; }
}

/// <summary>Баланс актива: <c>a</c> — актив, <c>wb</c> — кошелёк, <c>cw</c> — доступно (cross wallet), <c>bc</c> — изменение.</summary>
public sealed class BingXAccountWsBalance
{
    [JsonPropertyName("a")]
    public string? Asset { get; set; }

    [JsonPropertyName("wb")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? WalletBalance { get; set; }

    [JsonPropertyName("cw")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? CrossWalletBalance { get; set; }

    [JsonPropertyName("bc")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? BalanceChange { get; set; }
}

/// <summary>
/// Позиция: <c>s</c> — символ, <c>pa</c> — объём (со знаком), <c>ep</c> — цена входа, <c>up</c> — нереализованный PnL,
/// <c>mt</c> — тип маржи, <c>iw</c> — изолированная маржа, <c>ps</c> — сторона (LONG/SHORT/BOTH).
/// </summary>
public sealed class BingXAccountWsPosition
{
    [JsonPropertyName("s")]
    public string? Symbol { get; set; }

    [JsonPropertyName("pa")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? PositionAmount { get; set; }

    [JsonPropertyName("ep")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? EntryPrice { get; set; }

    [JsonPropertyName("up")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? UnrealizedPnl { get; set; }

    [JsonPropertyName("mt")]
    public string? MarginType { get; set; }

    [JsonPropertyName("iw")]
    [JsonConverter(typeof(BingXFlexibleStringConverter))]
    public string? IsolatedWallet { get; set; }

    [JsonPropertyName("ps")]
    public string? PositionSide { get; set; }
}
