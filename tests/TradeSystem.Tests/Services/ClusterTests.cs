/*
 * These tests feed trades through an aggregator from the factory and check the resulting price
 * levels. They then store the cluster and read it back by interval and time range. A second test
 * starts the kline feed from REST history and watches a streamed candle replace one of those
 * candles. Trades come from a Subject the test pushes by hand, so they arrive synchronously and in
 * a fixed order.
 */
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging.Abstractions;
using TradeSystem.Abstractions.Chart;
using TradeSystem.Abstractions.Cluster;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Persistence;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Services.Persistence;
using TradeSystem.UseCases.Clusters;
using static TradeSystem.Tests.ServiceTestSupport;

namespace TradeSystem.Tests;

/// <summary>Clusters: the factory's aggregators, the SQLite cluster store and the kline envelope feed.</summary>
public class ClusterTests
{
    [Fact]
    public async Task Trades_aggregate_into_price_buckets_and_the_cluster_round_trips_through_the_repository()
    {
        await using var host = TestHost.Create();
        var symbol = new Symbol(UniqueSymbol("CLU") + "USDT");
        var trades = new Subject<Trade>();
        // Tick 0.5 x multiplier 2: one-unit buckets, prices rounded half away from zero.
        using var aggregator = host.Get<IClusterAggregatorFactory>().CreateAggregator(symbol, trades, 1440, 0.5m, 2);
        var clusters = new List<ClusterData>();
        using var subscription = aggregator.ClusterStream.Subscribe(clusters.Add);

        // Trades are pushed between Start and Stop. The last cluster emitted is the one checked
        // below.
        aggregator.Start();
        // With one-unit buckets the prices round as 100.4 -> 100, 102.5 -> 103, 100.6 -> 101 and
        // 99.6 -> 100.
        trades.OnNext(Trade(symbol, 100.4m, 1m, TradeSide.Buy));
        trades.OnNext(Trade(symbol, 102.5m, 2m, TradeSide.Sell));
        trades.OnNext(Trade(symbol, 100.6m, 3m, TradeSide.Buy));
        trades.OnNext(Trade(symbol, 99.6m, 4m, TradeSide.Sell));
        aggregator.Stop();

        var cluster = clusters.Last();
        // 100.4 and 99.6 share bucket 100; the empty 102 between 101 and 103 is filled in on completion.
        Assert.Equal(new[] { (100m, 1m, 4m), (101m, 3m, 0m), (102m, 0m, 0m), (103m, 0m, 2m) },
            cluster.Levels.Select(l => (l.Price.Value, l.BuyVolume.Value, l.SellVolume.Value)));
        // Open and close are the first and last trade prices, not bucket prices.
        Assert.Equal(100.4m, cluster.OpenPrice!.Value.Value);
        Assert.Equal(99.6m, cluster.ClosePrice!.Value.Value);

        var repository = host.Get<IClusterRepository>();
        // The repository is initialized before its first save.
        await ((SqliteClusterRepository)repository).Initialize();
        repository.SaveCluster(symbol, 1440, cluster);
        var start = cluster.TimeInterval.Start;

        // Reading one day from the interval start finds exactly the saved cluster, with the same
        // levels and direction.
        var stored = Assert.Single(await repository.GetClusters(symbol, 1440, start, start.AddDays(1)));
        Assert.Equal(cluster.Levels.Select(l => (l.Price, l.BuyVolume, l.SellVolume)),
            stored.Levels.Select(l => (l.Price, l.BuyVolume, l.SellVolume)));
        Assert.Equal(cluster.Direction, stored.Direction);
        // Other intervals, and a range starting after the interval start, find nothing.
        Assert.Empty(await repository.GetClusters(symbol, 60, start, start.AddDays(1)));
        Assert.Empty(await repository.GetClusters(symbol, 1440, start.AddMilliseconds(1), start.AddDays(1)));
    }

    [Fact]
    public async Task Kline_envelope_feed_takes_history_over_rest_and_replaces_candles_from_the_stream()
    {
        await using var host = TestHost.Create("aster.futures.ws=/stream");
        // The route returns two one-minute candles opening at 1700000040000 and 1700000100000 ms,
        // with closes 11 and 12.
        host.Server.AddHttpRoute("GET", "/fapi/v3/klines",
            """[[1700000040000,"10","12","9","11","100",1700000099999],[1700000100000,"11","13","10","12","50",1700000159999]]""");
        host.Server.AddWebSocketRule("/stream");
        var instrument = new Instrument("Aster", "BTCUSDT", MarketType.Futures);
        using var feed = new ClusterKlineEnvelopeFeed(NullLogger.Instance);

        // An interval of 1 maps to the one-minute frame.
        Assert.Equal(ChartTimeFrame.OneMinute, ClusterKlineEnvelopeFeed.MapTimeFrame(1));
        await feed.Start(instrument, ChartTimeFrame.OneMinute,
            host.Get<IKlineRestServiceFactory>().GetService("Aster", MarketType.Futures),
            host.Get<IMarketDataStreamServiceFactory>().GetService("Aster", MarketType.Futures), 2, CancellationToken.None);

        // The history count passed to Start, 2, becomes the REST limit.
        Assert.Contains("limit=2", host.Server.Requests.Single(r => r.Path == "/fapi/v3/klines").Query);
        // 1700000100 s is the open time of the second candle, so its close is 12. A time 30 s
        // inside that minute finds nothing, so lookups go by exact open time.
        var minute = DateTimeOffset.FromUnixTimeSeconds(1700000100);
        Assert.Equal(12m, feed.GetKline(minute)!.Close);
        Assert.Null(feed.GetKline(minute.AddSeconds(30)));

        await host.Server.WaitForClientAsync("/stream", TimeSpan.FromSeconds(30));
        // The streamed update has the same open time, is not yet closed (x is false) and carries
        // close 14.5.
        await host.Server.SendAsync("/stream",
            """{"stream":"btcusdt@kline_1m","data":{"e":"kline","E":1700000130000,"s":"BTCUSDT","k":{"t":1700000100000,"T":1700000159999,"i":"1m","o":"11","c":"14.5","h":"15","l":"10","v":"70","x":false}}}""");
        await Eventually(() => feed.GetKline(minute)?.Close == 14.5m, "the streamed candle to replace the REST one");
        // The earlier REST candle is left in place.
        Assert.Equal(11m, feed.GetKline(minute.AddMinutes(-1))!.Close);
    }

    private static Trade Trade(Symbol symbol, decimal price, decimal quantity, TradeSide side) =>
        new(symbol, new Price(price), new Quantity(quantity), DateTimeOffset.UtcNow, side, 0);
}
