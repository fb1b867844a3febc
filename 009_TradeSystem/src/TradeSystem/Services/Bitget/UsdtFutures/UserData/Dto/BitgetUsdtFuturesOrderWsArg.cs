using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.UserData.Dto;

/// <summary>
/// 購読チャンネル情報
/// WebSocketで購読しているチャンネルの種類とインスツルメントを示す
/// </summary>
public sealed class BitgetUsdtFuturesOrderWsArg
{
    /// <summary>
    /// プロダクトタイプ(USDT‐FUTURESはUSDT-FUTURES)
    /// </summary>
    [JsonPropertyName("instType")]
    public string InstType { get; set; }

    /// <summary>
    /// チャンネル名（orders：通常注文チャンネル）
    /// </summary>
    [JsonPropertyName("channel")]
    public string Channel { get; set; }

    /// <summary>
    /// 先物のシンボル名(default)
    /// </summary>
    [JsonPropertyName("instId")]
    public string InstId { get; set; }
}
