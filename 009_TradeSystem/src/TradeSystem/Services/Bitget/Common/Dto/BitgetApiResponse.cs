using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.Common.Dto;

/// <summary>Bitget API 공통 응답 래퍼</summary>
public sealed class BitgetApiResponse<T>
{
    /// <summary>응답 코드</summary>
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    /// <summary>응답 메시지</summary>
    [JsonPropertyName("msg")]
    public string Msg { get; set; } = string.Empty;

    /// <summary>요청 시각</summary>
    [JsonPropertyName("requestTime")]
    public long RequestTime { get; set; }

    /// <summary>실제 데이터</summary>
    [JsonPropertyName("data")]
    public T? Data { get; set; }
}
