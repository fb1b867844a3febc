using System.Text.Json.Serialization;
using TradeSystem.Services.Mexc.Common;

namespace TradeSystem.Services.Mexc.Futures.Position.Dto;

/// <summary>
/// MEXC 合约持仓查询返回的单条持仓。
/// </summary>
public sealed class MexcFuturesOpenPositionDto
{
    /// <summary>持仓 ID（字符串或数字均兼容）。</summary>
    [JsonPropertyName("positionId")]
    [JsonConverter(typeof(StringOrNumberLongConverter))]
    public long PositionId { get; set; }

    /// <summary>合约 symbol（与 WS 一致）。</summary>
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>当前持仓张数。</summary>
    [JsonPropertyName("holdVol")]
    public decimal HoldVolume { get; set; }

    /// <summary>1=多，2=空。</summary>
    [JsonPropertyName("positionType")]
    public int PositionType { get; set; }

    /// <summary>1=逐仓，2=全仓。</summary>
    [JsonPropertyName("openType")]
    public int OpenType { get; set; }

    /// <summary>3=已平仓。</summary>
    [JsonPropertyName("state")]
    public int State { get; set; }

    /// <summary>均价（文档 holdAvgPrice，当前等同开仓均价）。</summary>
    [JsonPropertyName("holdAvgPrice")]
    public decimal HoldAvgPrice { get; set; }

    /// <summary>开仓均价（文档 openAvgPrice）。</summary>
    [JsonPropertyName("openAvgPrice")]
    public decimal OpenAvgPrice { get; set; }

    /// <summary>杠杆倍数。</summary>
    [JsonPropertyName("leverage")]
    public int Leverage { get; set; }

    /// <summary>占用保证金（USDT），文档 <c>im</c>。</summary>
    [JsonPropertyName("im")]
    public decimal InitialMargin { get; set; }

    /// <summary>开仓订单对应保证金（USDT），文档 <c>oim</c>。</summary>
    [JsonPropertyName("oim")]
    public decimal OpenInitialMargin { get; set; }

    /// <summary>最近一次持仓变动时间戳（毫秒）。</summary>
    [JsonPropertyName("updateTime")]
    public long UpdateTime { get; set; }
}
