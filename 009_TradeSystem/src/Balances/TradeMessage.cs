using System.Text.Json.Serialization;

namespace Balances;

/// <summary>Bitget trade 채널 푸시: action, arg, data(체결 목록).</summary>
internal sealed class TradeMessage
{
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("arg")]
    public SubscriptionArg? Arg { get; set; }

    [JsonPropertyName("data")]
    public List<TradeRecord>? Data { get; set; }
}

/// <summary>Bitget 체결 한 건. 모든 값은 문자열로 온다.</summary>
internal sealed class TradeRecord
{
    [JsonPropertyName("ts")]
    public string? Ts { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }

    [JsonPropertyName("size")]
    public string? Size { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("tradeId")]
    public string? TradeId { get; set; }
}
