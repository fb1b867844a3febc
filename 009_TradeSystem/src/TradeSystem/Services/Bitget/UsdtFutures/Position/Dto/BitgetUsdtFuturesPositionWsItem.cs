/*
 * The shape of one item in a position channel push, bound by System.Text.Json through the
 * JsonPropertyName keys. Every field except Leverage is a nullable string, so quantities, prices
 * and profit figures arrive as text and must be parsed by the consumer. Any key the payload omits
 * leaves its property null.
 */
using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.Position.Dto;

/// <summary>WebSocket payload item for Bitget USDT-FUTURES position channel.</summary>
public sealed class BitgetUsdtFuturesPositionWsItem
{
    // Major fields: posId, instId, marginCoin, holdSide, marginMode, posMode, total, available, frozen,
    // openPriceAvg, leverage, achievedProfits, unrealizedPL, unrealizedPLR, marginSize,
    // liquidationPrice, breakEvenPrice, markPrice, cTime, uTime.
    [JsonPropertyName("posId")]        public string? PosId { get; set; }
    [JsonPropertyName("instId")]       public string? InstId { get; set; }
    [JsonPropertyName("marginCoin")]   public string? MarginCoin { get; set; }
    [JsonPropertyName("holdSide")]     public string? HoldSide { get; set; }
    [JsonPropertyName("marginMode")]   public string? MarginMode { get; set; }
    [JsonPropertyName("posMode")]      public string? PosMode { get; set; }
    [JsonPropertyName("total")]        public string? Total { get; set; }
    [JsonPropertyName("available")]    public string? Available { get; set; }
    [JsonPropertyName("frozen")]       public string? Frozen { get; set; }
    [JsonPropertyName("openPriceAvg")] public string? OpenPriceAvg { get; set; }

    /// <summary>
    /// Leverage alone is numeric: a quoted "10" or a bare 10 both bind to 10, and null gives null.
    /// A fractional or out-of-range value such as "12.5" throws and fails the whole deserialization
    /// call.
    /// </summary>
    [JsonPropertyName("leverage")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public int? Leverage { get; set; }

    [JsonPropertyName("achievedProfits")]   public string? AchievedProfits { get; set; }
    [JsonPropertyName("unrealizedPL")]      public string? UnrealizedPL { get; set; }
    [JsonPropertyName("unrealizedPLR")]     public string? UnrealizedPLR { get; set; }
    [JsonPropertyName("marginSize")]        public string? MarginSize { get; set; }
    [JsonPropertyName("liquidationPrice")]  public string? LiquidationPrice { get; set; }
    [JsonPropertyName("breakEvenPrice")]    public string? BreakEvenPrice { get; set; }
    [JsonPropertyName("markPrice")]         public string? MarkPrice { get; set; }
    /// <summary>
    /// No time conversion happens here: cTime and uTime keep the raw text exactly as it was sent.
    /// </summary>
    [JsonPropertyName("cTime")]             public string? CTime { get; set; }
    [JsonPropertyName("uTime")]             public string? UTime { get; set; }
}
