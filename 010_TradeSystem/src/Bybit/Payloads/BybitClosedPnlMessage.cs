/*
 * Deserialization target for a JSON message that carries a topic name and a list of execution
 * entries.
 */
namespace Bybit.Payloads;

using System.Text.Json.Serialization;

internal sealed class BybitClosedPnlMessage {
    [JsonPropertyName("topic")]
    public string? Topic { get; set; }

    [JsonPropertyName("data")]
    public List<BybitExecutionDto>? Data { get; set; }
}
