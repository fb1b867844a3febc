using System.Text.Json.Serialization;

namespace Balances;

/// <summary>심볼 목록 API 응답</summary>
internal sealed class SymbolListResponse
{
    /// <summary>응답 코드</summary>
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    /// <summary>응답 메시지</summary>
    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    /// <summary>인스트루먼트 정보 목록</summary>
    [JsonPropertyName("data")]
    public List<SymbolInfo>? Data { get; set; }
}
