/*
 * Keeps one market type's parsed market list with its load time, and builds three lookups once in
 * the constructor: by unified symbol, by internal coin and by universe index. Callers read markets
 * only through these getter-only properties after construction.
 */
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Hyperliquid.Common;

/// <summary>Hyperliquid 市场元数据快照。</summary>
public sealed class HyperliquidMarketSnapshot
{
    /// <summary>初始化不可变市场快照。</summary>
    /// <param name="marketType">市场类型。</param>
    /// <param name="markets">已解析市场清单。</param>
    /// <param name="loadedAtUtc">加载时间。</param>
    public HyperliquidMarketSnapshot(MarketType marketType, IReadOnlyList<HyperliquidMarket> markets, DateTime loadedAtUtc)
    {
        MarketType = marketType;
        Markets = markets;
        LoadedAtUtc = loadedAtUtc;
        // Symbol keys ignore case, so "btcusdt" and "BTCUSDT" find the same market, while coin
        // keys must match exactly.
        var bySymbol = new Dictionary<string, HyperliquidMarket>(StringComparer.OrdinalIgnoreCase);
        var byCoin = new Dictionary<string, HyperliquidMarket>(StringComparer.Ordinal);
        var byIndex = new Dictionary<int, HyperliquidMarket>();
        foreach (var market in markets)
        {
            // Indexer assignment replaces an earlier entry with the same key instead of throwing,
            // so the last such market in the list wins.
            bySymbol[market.Symbol] = market;
            byCoin[market.Coin] = market;
            byIndex[market.UniverseIndex] = market;
        }

        BySymbol = bySymbol;
        ByCoin = byCoin;
        ByUniverseIndex = byIndex;
    }

    /// <summary>市场类型。</summary>
    public MarketType MarketType { get; }

    /// <summary>全部市场。</summary>
    public IReadOnlyList<HyperliquidMarket> Markets { get; }

    /// <summary>加载时间。</summary>
    public DateTime LoadedAtUtc { get; }

    /// <summary>按统一交易对索引的市场字典。</summary>
    public IReadOnlyDictionary<string, HyperliquidMarket> BySymbol { get; }

    /// <summary>按 Hyperliquid 内部币种名称索引的市场字典。</summary>
    public IReadOnlyDictionary<string, HyperliquidMarket> ByCoin { get; }

    /// <summary>按资产序号索引的市场字典。</summary>
    public IReadOnlyDictionary<int, HyperliquidMarket> ByUniverseIndex { get; }
}
