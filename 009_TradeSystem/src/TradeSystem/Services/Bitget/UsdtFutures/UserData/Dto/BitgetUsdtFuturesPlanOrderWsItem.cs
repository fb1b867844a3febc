using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.UserData.Dto;

/// <summary>
/// 計画注文のデータペイロード
/// チャネルtypeがsnapshotか、updateかにより応答の内容が変わります
/// </summary>
public sealed class BitgetUsdtFuturesPlanOrderWsItem
{
    /// <summary>
    /// インスツルメントID（先物のシンボル名）
    /// </summary>
    [JsonPropertyName("instId")]
    public string InstId { get; set; }

    /// <summary>
    /// 注文ID
    /// </summary>
    [JsonPropertyName("orderId")]
    public string OrderId { get; set; }

    /// <summary>
    /// ユーザーが定義する注文ID
    /// </summary>
    [JsonPropertyName("clientOid")]
    public string ClientOid { get; set; }

    /// <summary>
    /// 売買の方向（buy:買い、sell:売り）
    /// </summary>
    [JsonPropertyName("side")]
    public string Side { get; set; }

    /// <summary>
    /// 注文タイプ
    /// </summary>
    [JsonPropertyName("orderType")]
    public string OrderType { get; set; }

    /// <summary>
    /// トリガー価格
    /// </summary>
    [JsonPropertyName("triggerPrice")]
    public string TriggerPrice { get; set; }

    /// <summary>
    /// トリガータイプ
    /// </summary>
    [JsonPropertyName("triggerType")]
    public string TriggerType { get; set; }

    /// <summary>
    /// 実行価格
    /// </summary>
    [JsonPropertyName("executePrice")]
    public string ExecutePrice { get; set; }

    /// <summary>
    /// 注文価格
    /// </summary>
    [JsonPropertyName("price")]
    public string Price { get; set; }

    /// <summary>
    /// 注文数量
    /// </summary>
    [JsonPropertyName("size")]
    public string Size { get; set; }

    /// <summary>
    /// 注文ステータス（live, filled, cancelled）
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; }

    /// <summary>
    /// 注文タイプ（normal_plan, profit_plan, loss_plan）
    /// </summary>
    [JsonPropertyName("planType")]
    public string PlanType { get; set; }

    /// <summary>
    /// ポジションモード
    /// </summary>
    [JsonPropertyName("posMode")]
    public string PosMode { get; set; }

    /// <summary>
    /// 注文時間
    /// </summary>
    [JsonPropertyName("cTime")]
    public string CTime { get; set; }

    /// <summary>
    /// 注文更新時間
    /// </summary>
    [JsonPropertyName("uTime")]
    public string UTime { get; set; }

    /// <summary>
    /// 通常注文チャネルの関連する取引ID（ステータスがliveの時は空）
    /// </summary>
    [JsonPropertyName("executeOrderId")]
    public string ExecuteOrderId { get; set; }
}
