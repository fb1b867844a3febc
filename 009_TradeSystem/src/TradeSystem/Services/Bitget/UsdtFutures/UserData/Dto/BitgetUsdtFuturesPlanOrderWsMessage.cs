using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.UserData.Dto;

/// <summary>
/// 計画注文WebSocketメッセージ
/// </summary>
public sealed class BitgetUsdtFuturesPlanOrderWsMessage
{
    /// <summary>
    /// アクション（snapshot, update）
    /// </summary>
    [JsonPropertyName("action")]
    public string Action { get; set; }

    /// <summary>
    /// 購読引数
    /// </summary>
    [JsonPropertyName("arg")]
    public BitgetUsdtFuturesPlanOrderWsArg Arg { get; set; }

    /// <summary>
    /// 計画注文データペイロード
    /// </summary>
    [JsonPropertyName("data")]
    public List<BitgetUsdtFuturesPlanOrderWsItem> Data { get; set; }

    /// <summary>
    /// タイムスタンプ
    /// </summary>
    [JsonPropertyName("ts")]
    public long Ts { get; set; }
}
