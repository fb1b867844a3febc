using System.Text.Json.Serialization;

namespace Balances;

/// <summary>Bitget WebSocket 푸시 메시지. action, arg, data(레코드 목록).</summary>
internal sealed class RecordPushMessage
{
    /// <summary>
    /// Carries a list of typed records instead of positional arrays, for record-shaped pushes.
    /// </summary>
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("arg")]
    public SubscriptionArg? Arg { get; set; }

    [JsonPropertyName("data")]
    public List<PushRecord>? Data { get; set; }
}
