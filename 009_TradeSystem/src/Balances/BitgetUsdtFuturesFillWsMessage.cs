using System.Text.Json.Serialization;

namespace Balances;

/// <summary>
/// Bitget 合约成交明细数据结构（成交列表 + 分页游标）。
/// </summary>
internal sealed class BitgetUsdtFuturesFillWsMessage
{
    /// <summary>成交记录列表，每个元素代表一笔成交记录。</summary>
    [JsonPropertyName("fillList")]
    public List<BitgetUsdtFuturesFillWsItem>? FillList { get; set; }

    /// <summary>下一页起始 ID。</summary>
    [JsonPropertyName("endId")]
    public string? EndId { get; set; }
}

/// <summary>
/// Bitget 合约的每一笔成交记录。
/// </summary>
internal sealed class BitgetUsdtFuturesFillWsItem
{
    /// <summary>币对，如 "BTCUSDT"。</summary>
    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>订单 ID。</summary>
    [JsonPropertyName("orderId")]
    public string? OrderId { get; set; }

    /// <summary>成交 ID。</summary>
    [JsonPropertyName("tradeId")]
    public string? TradeId { get; set; }

    /// <summary>买卖方向，buy 或 sell。</summary>
    [JsonPropertyName("side")]
    public string? Side { get; set; }

    /// <summary>成交价格。</summary>
    [JsonPropertyName("price")]
    public string? Price { get; set; }

    /// <summary>本次成交数量（基础货币）。</summary>
    [JsonPropertyName("baseVolume")]
    public string? BaseVolume { get; set; }

    /// <summary>本次成交金额（定价货币）。</summary>
    [JsonPropertyName("quoteVolume")]
    public string? QuoteVolume { get; set; }

    /// <summary>已实现盈亏。</summary>
    [JsonPropertyName("profit")]
    public string? Profit { get; set; }

    /// <summary>成交方角色，taker 或 maker。</summary>
    [JsonPropertyName("tradeScope")]
    public string? TradeScope { get; set; }

    /// <summary>开平方向，close = 平仓 / open = 开仓。</summary>
    [JsonPropertyName("tradeSide")]
    public string? TradeSide { get; set; }

    /// <summary>仓位模式。</summary>
    [JsonPropertyName("posMode")]
    public string? PosMode { get; set; }

    /// <summary>手续费详情列表，可能包含多个手续费币种。</summary>
    [JsonPropertyName("feeDetail")]
    public List<BitgetUsdtFuturesFillFee>? FeeDetail { get; set; }

    /// <summary>成交时间（Unix 毫秒）。</summary>
    [JsonPropertyName("cTime")]
    public string? CTime { get; set; }

    /// <summary>更新时间（Unix 毫秒）。</summary>
    [JsonPropertyName("uTime")]
    public string? UTime { get; set; }
}

/// <summary>
/// 手续费币种明细条目。
/// </summary>
internal sealed class BitgetUsdtFuturesFillFee
{
    /// <summary>手续费币种。</summary>
    [JsonPropertyName("feeCoin")]
    public string? FeeCoin { get; set; }

    /// <summary>总手续费（含折扣）。</summary>
    [JsonPropertyName("totalFee")]
    public string? TotalFee { get; set; }

    /// <summary>总扣除手续费（不含折扣）。</summary>
    [JsonPropertyName("totalDeductionFee")]
    public string? TotalDeductionFee { get; set; }

    /// <summary>抵扣费用（如平台币抵扣）。</summary>
    [JsonPropertyName("deduction")]
    public string? Deduction { get; set; }
}
