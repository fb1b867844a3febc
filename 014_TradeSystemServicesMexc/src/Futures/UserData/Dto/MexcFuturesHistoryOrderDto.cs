using System.Text.Json.Serialization;

namespace TradeSystem.Services.Mexc.Futures.UserData.Dto;

/// <summary>
/// 선물 주문 내역 API 응답 항목. symbol/dealVol 만 부분 역직렬화한다.
/// </summary>
public sealed class MexcFuturesHistoryOrderDto
{
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>
    /// Without a dealVol field the value stays 0.
    /// </summary>
    [JsonPropertyName("dealVol")]
    public decimal DealVolume { get; set; }
}
