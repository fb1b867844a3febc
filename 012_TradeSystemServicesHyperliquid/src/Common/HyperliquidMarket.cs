using TradeSystem.Core.Common;

namespace TradeSystem.Services.Hyperliquid.Common;

/// <summary>统一后的 Hyperliquid 市场视图。</summary>
/// <param name="Symbol">面向 TradeSystem 的统一交易对，例如 BTCUSDT。</param>
/// <param name="Coin">Hyperliquid 内部资产标识。</param>
/// <param name="MarketType">市场类型。</param>
/// <param name="BaseAsset">基础资产。</param>
/// <param name="QuoteAsset">报价资产。</param>
/// <param name="SzDecimals">数量精度。</param>
/// <param name="PricePrecision">价格精度。</param>
/// <param name="UniverseIndex">在市场清单中的顺序索引。</param>
/// <param name="MarkPx">标记价格。</param>
/// <param name="MidPx">中间价。</param>
/// <param name="PrevDayPx">昨日价格。</param>
/// <param name="DayNtlVlm">24 小时成交额。</param>
/// <param name="Funding">资金费率。</param>
/// <param name="OpenInterest">未平仓量。</param>
/// <param name="MaxLeverage">最大杠杆倍数。</param>
public sealed record HyperliquidMarket(
    string Symbol,
    string Coin,
    MarketType MarketType,
    string BaseAsset,
    string QuoteAsset,
    int SzDecimals,
    int PricePrecision,
    int UniverseIndex,
    decimal? MarkPx,
    decimal? MidPx,
    decimal? PrevDayPx,
    decimal? DayNtlVlm,
    decimal? Funding,
    decimal? OpenInterest,
    int MaxLeverage = 0)
{
    /// <summary>优先使用中间价计算最近价格，缺失时回退标记价格。</summary>
    public decimal? LastPrice => MidPx ?? MarkPx;

    /// <summary>现货资产的 Hyperliquid assetId=10000+index。永续资产的 assetId=index。</summary>
    public int AssetId => MarketType == MarketType.Spot ? 10000 + UniverseIndex : UniverseIndex;
}
