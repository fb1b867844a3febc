using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.UserData.Dto;

/// <summary>
/// Bitget 合约私有流 account 频道的顶层 JSON 结构（WebSocket 推送包）。
/// </summary>
public sealed class BitgetUsdtFuturesAccountWsMessage
{
    /// <summary>WebSocket 操作类型，通常为 "snapshot"。</summary>
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    /// <summary>推送订阅信息。</summary>
    [JsonPropertyName("arg")]
    public BitgetUsdtFuturesAccountWsArg? Arg { get; set; }

    /// <summary>推送数据列表，每个元素代表某个币种的账户余额信息。</summary>
    [JsonPropertyName("data")]
    public List<BitgetUsdtFuturesAccountWsItem>? Data { get; set; }

    /// <summary>服务器时间戳（Unix 毫秒）。</summary>
    [JsonPropertyName("ts")]
    public long Ts { get; set; }
}

/// <summary>
/// Bitget 合约私有流 account 频道订阅参数。
/// </summary>
public sealed class BitgetUsdtFuturesAccountWsArg
{
    /// <summary>产品类型，如 usdt-futures。</summary>
    [JsonPropertyName("instType")]
    public string? InstType { get; set; }

    /// <summary>频道名，固定为 "account"。</summary>
    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    /// <summary>订阅的币种，如 "ETH" 或 "default"（所有币种）。</summary>
    [JsonPropertyName("coin")]
    public string? Coin { get; set; }
}

/// <summary>
/// Bitget 合约私有流 account 频道返回的每一个币种账户余额条目。
/// 文档：https://www.bitget.com/zh-CN/api-doc/contract/websocket/private/Account-Channel
/// </summary>
public sealed class BitgetUsdtFuturesAccountWsItem
{
    /// <summary>保证金币种。</summary>
    [JsonPropertyName("marginCoin")]
    public string? MarginCoin { get; set; }

    /// <summary>可用余额。</summary>
    [JsonPropertyName("available")]
    public string? Available { get; set; }

    /// <summary>挂单冻结金额（限价单冻结，解冻触发时更新）。</summary>
    [JsonPropertyName("locked")]
    public string? Locked { get; set; }

    /// <summary>冻结金额（用户红包领取冻结或提币冻结）。</summary>
    [JsonPropertyName("frozen")]
    public string? Frozen { get; set; }

    /// <summary>保证金币种合约账户权益。</summary>
    [JsonPropertyName("equity")]
    public string? Equity { get; set; }

    /// <summary>USDT 等值余额。</summary>
    [JsonPropertyName("usdtEquity")]
    public string? UsdtEquity { get; set; }

    /// <summary>全仓模式下的未实现盈亏。</summary>
    [JsonPropertyName("crossedUnrealizedPL")]
    public string? CrossedUnrealizedPL { get; set; }

    /// <summary>逐仓模式下的未实现盈亏。</summary>
    [JsonPropertyName("unrealizedPL")]
    public string? UnrealizedPL { get; set; }

    /// <summary>最大可开仓数量。</summary>
    [JsonPropertyName("maxOpenPosAvailable")]
    public string? MaxOpenPosAvailable { get; set; }

    /// <summary>最大可划转数量。</summary>
    [JsonPropertyName("maxTransferOut")]
    public string? MaxTransferOut { get; set; }
}
