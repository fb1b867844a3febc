using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.UserData.Dto;

/// <summary>
/// Bitget 合约订单订阅推送的顶层 JSON 结构。
/// </summary>
public sealed class BitgetUsdtFuturesOrderWsMessage
{
    /// <summary>WebSocket 操作类型。</summary>
    [JsonPropertyName("action")]
    public string? Action { get; set; }

    /// <summary>推送的订阅信息</summary>
    [JsonPropertyName("arg")]
    public BitgetUsdtFuturesOrderWsArg? Arg { get; set; }

    /// <summary>推送数据列表。channel=orders 时每个元素为一笔订单。</summary>
    [JsonPropertyName("data")]
    public List<BitgetUsdtFuturesOrderWsItem>? Data { get; set; }

    /// <summary>服务器推送时间戳。</summary>
    [JsonPropertyName("ts")]
    public long Ts { get; set; }
}
