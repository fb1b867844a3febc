using System.Text.Json.Serialization;

namespace Balances;

/// <summary>심볼 목록 응답의 심볼 항목</summary>
internal sealed class SymbolInfo
{
    /// <summary>인스트루먼트 ID (예: BTCUSDT)</summary>
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>카테고리</summary>
    [JsonPropertyName("category")]
    public string? Category { get; set; }

    /// <summary>기초 자산 (예: BTC)</summary>
    [JsonPropertyName("baseCoin")]
    public string? BaseCoin { get; set; }

    /// <summary>견적 자산 (예: USDT)</summary>
    [JsonPropertyName("quoteCoin")]
    public string? QuoteCoin { get; set; }

    /// <summary>가격 소수점 자릿수</summary>
    [JsonPropertyName("pricePrecision")]
    public string? PricePrecision { get; set; }

    /// <summary>수량 소수점 자릿수</summary>
    [JsonPropertyName("quantityPrecision")]
    public string? QuantityPrecision { get; set; }

    /// <summary>견적 소수점 자릿수</summary>
    [JsonPropertyName("quotePrecision")]
    public string? QuotePrecision { get; set; }

    /// <summary>상태</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>최소 주문 수량</summary>
    [JsonPropertyName("minOrderQty")]
    public string? MinOrderQty { get; set; }

    /// <summary>최대 주문 수량</summary>
    [JsonPropertyName("maxOrderQty")]
    public string? MaxOrderQty { get; set; }

    /// <summary>최소 주문 금액</summary>
    [JsonPropertyName("minOrderAmount")]
    public string? MinOrderAmount { get; set; }

    /// <summary>상품 타입</summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    /// <summary>계약 승수 (선물 계약 크기)</summary>
    [JsonPropertyName("quantityMultiplier")]
    public string? QuantityMultiplier { get; set; }

    /// <summary>Maker 수수료율</summary>
    [JsonPropertyName("makerFeeRate")]
    public string? MakerFeeRate { get; set; }

    /// <summary>Taker 수수료율</summary>
    [JsonPropertyName("takerFeeRate")]
    public string? TakerFeeRate { get; set; }
}
