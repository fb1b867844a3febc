/*
 * Describes the OKX REST response shapes that System.Text.Json binds into, namely an
 * account-balance envelope with per-currency details, a fills envelope carrying code, msg and
 * data, and a bills envelope. JsonPropertyName maps each property to the exchange's lowercase key.
 * No property has an initializer, so a key absent from the payload stays null instead of failing
 * deserialization. OkxUserTradeHistoryService reads OkxFillsResponse, checks Code before touching
 * Data, and converts each OkxFill into a trade.
 */
using System.Text.Json.Serialization;

namespace AlgoOrderModels;

/// <summary>
/// OKX 账户余额响应
/// </summary>
internal sealed class OkxAccountResponse
{
    /// <summary>
    /// Left null when the payload has no data key, so readers must guard before iterating.
    /// </summary>
    [JsonPropertyName("data")]
    public List<OkxAccountBalance>? Data { get; set; }
}

/// <summary>
/// OKX 账户余额条目
/// </summary>
internal sealed class OkxAccountBalance
{
    [JsonPropertyName("totalEq")]
    public string? TotalEq { get; set; }

    [JsonPropertyName("uTime")]
    public string? UTime { get; set; }

    [JsonPropertyName("details")]
    public List<OkxCurrencyBalance>? Details { get; set; }
}

/// <summary>
/// OKX 单币种余额
/// </summary>
internal sealed class OkxCurrencyBalance
{
    [JsonPropertyName("ccy")]
    public string? Ccy { get; set; }

    [JsonPropertyName("availBal")]
    public string? AvailBal { get; set; }

    [JsonPropertyName("frozenBal")]
    public string? FrozenBal { get; set; }

    [JsonPropertyName("ordFrozen")]
    public string? OrdFrozen { get; set; }

    [JsonPropertyName("upl")]
    public string? Upl { get; set; }
}

/// <summary>
/// OKX /api/v5/trade/fills 响应
/// </summary>
internal sealed class OkxFillsResponse
{
    /// <summary>
    /// The fills service treats any value other than "0", including null, as a failed call and
    /// ignores Data.
    /// </summary>
    [JsonPropertyName("code")]
    public string? Code { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("data")]
    public List<OkxFill>? Data { get; set; }
}

/// <summary>
/// OKX fills 单条
/// sz 合约=张数 / 现货=币数量；fillPx 成交价；fee 手续费(可能为负)；
/// execType 成交类型；pnl 本笔已实现盈亏。
/// OKX 用字符串承载所有数值，需 TryParse。
/// </summary>
internal sealed class OkxFill
{
    /// <summary>
    /// The converter requires both InstId and TradeId, and drops a fill that lacks either.
    /// </summary>
    [JsonPropertyName("instId")]
    public string? InstId { get; set; }

    [JsonPropertyName("instType")]
    public string? InstType { get; set; }

    [JsonPropertyName("tradeId")]
    public string? TradeId { get; set; }

    /// <summary>成交对应的委托单 ID。</summary>
    [JsonPropertyName("ordId")]
    public string? OrdId { get; set; }

    /// <summary>账单序号 ID，用作分页游标。</summary>
    [JsonPropertyName("billId")]
    public string? BillId { get; set; }

    [JsonPropertyName("side")]
    public string? Side { get; set; }

    [JsonPropertyName("fillPx")]
    public string? FillPx { get; set; }

    /// <summary>合约成交数量（张数）/ 现货成交币数量。</summary>
    [JsonPropertyName("fillSz")]
    public string? FillSz { get; set; }

    /// <summary>手续费（可能为负）。</summary>
    [JsonPropertyName("fee")]
    public string? Fee { get; set; }

    [JsonPropertyName("feeCcy")]
    public string? FeeCcy { get; set; }

    /// <summary>
    /// Parsed as a long by the converter, and an unparsable or missing value becomes timestamp 0.
    /// </summary>
    [JsonPropertyName("ts")]
    public string? Ts { get; set; }

    /// <summary>成交类型（用于判定是否 Maker）。</summary>
    [JsonPropertyName("execType")]
    public string? ExecType { get; set; }

    /// <summary>本笔已实现盈亏。</summary>
    [JsonPropertyName("pnl")]
    public string? Pnl { get; set; }
}

/// <summary>
/// OKX 账单响应
/// </summary>
internal sealed class OkxBillsResponse
{
    /// <summary>
    /// Rows bind to OrderRecord rather than to a model declared in this file.
    /// </summary>
    [JsonPropertyName("data")]
    public List<OrderRecord>? Data { get; set; }
}
