/*
 * Stands in for a real exchange by serving a fixed set of listing samples for one exchange and the
 * futures market. The samples are built once in the constructor and returned as they are by
 * GetCurrentAsync. The change stream exists only to satisfy the interface, because no code in the
 * class ever pushes to it.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Abstractions.Listings;

namespace TradeSystem.Services.Listings;

/// <summary>
/// 假上币源。
/// 用来在没有真实交易所接口时测试上币处理链路。
/// 数据：内置 8 条样本，含 Upcoming/Live/Delisted 三种状态。
/// </summary>
public sealed class InMemoryFakeListingSource : IListingAnnouncementSource
{
    /// <summary>
    /// Never receives OnNext, OnError or OnCompleted here, so subscribers to Changes get nothing
    /// and the stream never ends.
    /// </summary>
    private readonly Subject<ListingChange> _changes = new();

    /// <summary>
    /// These two values form the key that the composite factory indexes by, so once registered this
    /// source answers lookups for ("deribit", Futures).
    /// </summary>
    public string ExchangeId => "deribit";
    public MarketType MarketType => MarketType.Futures;
    public IObservable<ListingChange> Changes => _changes;
    public bool SupportsUpcoming => true;

    private readonly List<Listing> _samples;

    public InMemoryFakeListingSource()
    {
        // One timestamp is taken for all samples, so the relative offsets stay fixed for the
        // object's lifetime. For example, the BTC-PERP launch set at now plus 2 hours lies in the
        // past once the instance is over 2 hours old, yet its status stays Upcoming.
        var now = DateTime.UtcNow;
        // Samples repeat symbols on purpose: BTC-PERP appears as Upcoming and Live, ETH-PERP as
        // Upcoming, Live twice and Delisted, so consumers meet duplicate keys. Several samples
        // carry MarketType.Spot although this source reports Futures.
        _samples = new List<Listing>
        {
            new("deribit", new Symbol("BTC-PERP"), MarketType.Spot,
                "BTC Perpetual", "测试来源", ListingStatus.Upcoming, ListingSource.Aggregator,
                ScheduledLaunchAt: now.AddHours(2), FirstSeenLiveAt: null, ObservedAt: now),

            new("deribit", new Symbol("ETH-PERP"), MarketType.Futures,
                "ETH Perpetual", "测试来源", ListingStatus.Upcoming, ListingSource.Aggregator,
                ScheduledLaunchAt: now.AddHours(6), FirstSeenLiveAt: null, ObservedAt: now),

            new("deribit", new Symbol("DOGE-PERP"), MarketType.Spot,
                "DOGE Perpetual", "测试来源", ListingStatus.Upcoming, ListingSource.Aggregator,
                ScheduledLaunchAt: now.AddHours(24), FirstSeenLiveAt: null, ObservedAt: now),

            new("deribit", new Symbol("SOL-PERP"), MarketType.Futures,
                "SOL Perpetual", "测试来源", ListingStatus.Upcoming, ListingSource.Aggregator,
                ScheduledLaunchAt: now.AddHours(48), FirstSeenLiveAt: null, ObservedAt: now),

            new("deribit", new Symbol("BTC-PERP"), MarketType.Spot,
                "BTC Perpetual", "测试来源", ListingStatus.Live, ListingSource.Aggregator,
                ScheduledLaunchAt: now.AddMinutes(-10), FirstSeenLiveAt: now.AddMinutes(-10), ObservedAt: now),

            new("deribit", new Symbol("XRP-PERP"), MarketType.Futures,
                "XRP Perpetual", "测试来源", ListingStatus.Live, ListingSource.Aggregator,
                ScheduledLaunchAt: null, FirstSeenLiveAt: now.AddHours(-3), ObservedAt: now),

            new("deribit", new Symbol("ETH-PERP"), MarketType.Futures,
                "ETH Perpetual", "测试来源", ListingStatus.Live, ListingSource.Aggregator,
                ScheduledLaunchAt: null, FirstSeenLiveAt: now.AddDays(-1), ObservedAt: now),

            new("deribit", new Symbol("ETH-PERP"), MarketType.Futures,
                "ETH Perpetual", "测试来源", ListingStatus.Delisted, ListingSource.Aggregator,
                ScheduledLaunchAt: null, FirstSeenLiveAt: now.AddDays(-15), ObservedAt: now),
        };
    }

    /// <summary>返回预置的 8 条样本：4 个 Upcoming（即将上线）+ 4 个 Live/Delisted（已上线/已下线）</summary>
    public System.Threading.Tasks.Task<IReadOnlyList<Listing>> GetCurrentAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        // Completes synchronously with the same list instance on every call and does not check the
        // cancellation token.
        return System.Threading.Tasks.Task.FromResult<IReadOnlyList<Listing>>(_samples);
    }
}
