/*
 * Indexes every injected listing source by its exchange id and market type once, at construction,
 * then serves lookups and a fixed key list from that index; neither changes afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using TradeSystem.Core.Common;
using TradeSystem.Abstractions.Listings;

namespace TradeSystem.Services.Listings;

/// <summary>
/// 复合上币来源工厂。
///
/// 接收 DI 注入的 <see cref="IEnumerable{IListingAnnouncementSource}"/>，
/// 按 (exchangeId, market) 索引。
///
/// 设计要点
/// --------
/// - 装配期校验：构造时已注入的源全部建立到字典，SupportedSources 列表静态返回
/// </summary>
public sealed class CompositeListingAnnouncementSourceFactory : IListingAnnouncementSourceFactory
{
    private readonly Dictionary<(string ExchangeId, MarketType MarketType), IListingAnnouncementSource> _sources;
    private readonly IReadOnlyList<(string ExchangeId, MarketType MarketType)> _supported;

    public CompositeListingAnnouncementSourceFactory(IEnumerable<IListingAnnouncementSource> sources)
    {
        _sources = new Dictionary<(string, MarketType), IListingAnnouncementSource>();
        foreach (var src in sources)
        {
            // Indexer assignment rather than Add: when two sources share a key, the later one in
            // enumeration order replaces the earlier one without throwing.
            _sources[(src.ExchangeId, src.MarketType)] = src;
        }
        // Snapshot of the keys taken after deduplication, so its count equals the number of
        // distinct pairs.
        _supported = _sources.Keys.ToList();
    }

    /// <summary>
    /// 按 (exchangeId, marketType) 取上币源；不存在返回 null
    /// </summary>
    public IListingAnnouncementSource? Get(string exchangeId, MarketType marketType)
    {
        return _sources.TryGetValue((exchangeId, marketType), out var src) ? src : null;
    }

    /// <summary>
    /// 返回当前所有已注册的上币源键列表 [(exchangeId, marketType), ...]。
    /// </summary>
    public IReadOnlyList<(string ExchangeId, MarketType MarketType)> GetSupportedSources() => _supported;
}
