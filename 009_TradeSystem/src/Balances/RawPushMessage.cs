using System.Text.Json.Serialization;

namespace Balances;

/// <summary>Bitget WebSocket 푸시 메시지. action, arg, data(문자열 배열의 배열).</summary>
internal sealed class RawPushMessage
{
    /// <summary>
    /// Carries arrays of string arrays, used for kline and order-book style data that is read by
    /// position.
    /// </summary>
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("arg")]
    public SubscriptionArg? Arg { get; set; }

    [JsonPropertyName("data")]
    public List<List<string>>? Data { get; set; }
}
