using System.Text.Json.Serialization;

namespace TradeSystem.Services.Bitget.UsdtFutures.UserData.Dto;

/// <summary>
/// 通常注文のデータペイロード
/// チャネルtypeがsnapshotか、updateかにより応答の内容が変わります
/// </summary>
public sealed class BitgetUsdtFuturesOrderWsItem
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
    /// ユーザーが定義する注文ID（GUID）
    /// </summary>
    [JsonPropertyName("clientOid")]
    public string ClientOid { get; set; }

    /// <summary>
    /// 注文の数量
    /// </summary>
    [JsonPropertyName("size")]
    public string Size { get; set; }

    /// <summary>
    /// 実際の取引数量
    /// </summary>
    [JsonPropertyName("baseVolume")]
    public string BaseVolume { get; set; }

    /// <summary>
    /// 累積取引数量
    /// </summary>
    [JsonPropertyName("accBaseVolume")]
    public string AccBaseVolume { get; set; }

    /// <summary>
    /// ペンディング注文の価値
    /// </summary>
    [JsonPropertyName("notionalUsd")]
    public string NotionalUsd { get; set; }

    /// <summary>
    /// 注文タイプ(limit(limitOrder):指値注文, market(marketOrder):成行注文)
    /// </summary>
    [JsonPropertyName("orderType")]
    public string OrderType { get; set; }

    /// <summary>
    /// 執行タイプ
    /// </summary>
    [JsonPropertyName("force")]
    public string Force { get; set; }

    /// <summary>
    /// 売買の方向（buy:買い、sell:売り）
    /// </summary>
    [JsonPropertyName("side")]
    public string Side { get; set; }

    /// <summary>
    /// 注文メソッド(open:ポジションがオープン,close:ポジションをクローズする,未入力値は空の文字列が表示されます)
    /// </summary>
    [JsonPropertyName("tradeSide")]
    public string TradeSide { get; set; }

    /// <summary>
    /// 保有ポジションの方向(long:ロング, short:ショート)
    /// </summary>
    [JsonPropertyName("posSide")]
    public string PosSide { get; set; }

    /// <summary>
    /// 証拠金モード（isolated:分離マージン, crossed:クロスマージン）
    /// </summary>
    [JsonPropertyName("marginMode")]
    public string MarginMode { get; set; }

    /// <summary>
    /// ポジションモード(片方向ポジション, 両方向ポジション)
    /// </summary>
    [JsonPropertyName("posMode")]
    public string PosMode { get; set; }

    /// <summary>
    /// 証拠金通貨
    /// </summary>
    [JsonPropertyName("marginCoin")]
    public string MarginCoin { get; set; }

    /// <summary>
    /// 証拠金倍率
    /// </summary>
    [JsonPropertyName("leverage")]
    public string Leverage { get; set; }

    /// <summary>
    /// 注文の平均約定価格
    /// </summary>
    [JsonPropertyName("priceAvg")]
    public string PriceAvg { get; set; }

    /// <summary>
    /// 注文価格
    /// </summary>
    [JsonPropertyName("price")]
    public string Price { get; set; }

    /// <summary>
    /// 注文ステータス
    /// live(注文中／未約定), cancelled(注文キャンセル), filled(全量約定)
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; }

    /// <summary>
    /// 注文時間
    /// </summary>
    [JsonPropertyName("cTime")]
    public string CTime { get; set; }

    /// <summary>
    /// 注文の更新時間
    /// </summary>
    [JsonPropertyName("uTime")]
    public string UTime { get; set; }

    /// <summary>
    /// オンリー・リデュース注文(true or false)
    /// </summary>
    [JsonPropertyName("reduceOnly")]
    public string ReduceOnly { get; set; }

    /// <summary>
    /// 注文の送信元
    /// </summary>
    [JsonPropertyName("enterPointSource")]
    public string EnterPointSource { get; set; }

    /// <summary>
    /// 取引ID
    /// </summary>
    [JsonPropertyName("tradeId")]
    public string TradeId { get; set; }

    /// <summary>
    /// 約定価格
    /// </summary>
    [JsonPropertyName("fillPrice")]
    public string FillPrice { get; set; }

    /// <summary>
    /// 約定済の手数料
    /// </summary>
    [JsonPropertyName("fillFee")]
    public string FillFee { get; set; }

    /// <summary>
    /// 約定済の手数料通貨
    /// </summary>
    [JsonPropertyName("fillFeeCoin")]
    public string FillFeeCoin { get; set; }

    /// <summary>
    /// 約定時刻
    /// </summary>
    [JsonPropertyName("fillTime")]
    public string FillTime { get; set; }

    /// <summary>
    /// 取引方向通貨
    /// </summary>
    [JsonPropertyName("tradeScope")]
    public string TradeScope { get; set; }

    /// <summary>
    /// ポジションのクローズ時にのみ返される総損益
    /// </summary>
    [JsonPropertyName("totalProfits")]
    public string TotalProfits { get; set; }

    /// <summary>
    /// 手数料詳細
    /// </summary>
    [JsonPropertyName("feeDetail")]
    public List<BitgetUsdtFuturesOrderFeeDetail> FeeDetail { get; set; }

    /// <summary>
    /// 注文キャンセルの原因
    /// </summary>
    [JsonPropertyName("cancelReason")]
    public string CancelReason { get; set; }
}

/// <summary>
/// 手数料詳細
/// </summary>
public sealed class BitgetUsdtFuturesOrderFeeDetail
{
    /// <summary>
    /// 手数料通貨
    /// </summary>
    [JsonPropertyName("feeCoin")]
    public string FeeCoin { get; set; }

    /// <summary>
    /// 手数料
    /// </summary>
    [JsonPropertyName("fee")]
    public string Fee { get; set; }

    /// <summary>
    /// プラットフォームのポイントカードを使用するか(yes:使用, no:使用しない)
    /// </summary>
    [JsonPropertyName("deduction")]
    public string Deduction { get; set; }

    /// <summary>
    /// 累計ポイントカード控除可能額
    /// </summary>
    [JsonPropertyName("totalDeductionFee")]
    public string TotalDeductionFee { get; set; }
}
