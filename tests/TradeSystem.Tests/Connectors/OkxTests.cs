/*
 * Runs OKX market data through the program's use cases against a local test server. Each test
 * builds a host whose OKX socket settings point at two server paths, adds whatever REST routes or
 * socket replies it needs, and starts a use case. It then waits for the client's subscribe message
 * before pushing exchange-shaped JSON, and asserts on what the use cases publish. Book tests chain
 * a snapshot and updates by seqId and by a CRC32 checksum computed here with the same bid/ask
 * interleaving the client checks. Callbacks arrive on other threads, so collected results sit
 * behind locks and are polled with Eventually.
 */
using System.IO.Hashing;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using StandInServer;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Listings;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Core.Screener;
using TradeSystem.Services.Okx.Swap.MarketData;
using TradeSystem.UseCases.Chart;
using TradeSystem.UseCases.Exchange;
using TradeSystem.UseCases.Listings;
using TradeSystem.UseCases.MarketData;

namespace TradeSystem.Tests;

/// <summary>
/// OKX (015) through the program's composition, against the stand-in: one REST host, the public socket
/// (/ws/v5/public: books, tickers, bbo-tbt) and the business socket (/ws/v5/business: trades-all, candles), per market.
/// Spot instruments, klines over REST and market data, and every signed service read OKX's hidden-string table, which
/// is absent: they are out of the build and have no test.
/// </summary>
public class OkxTests
{
    /// <summary>
    /// One timeout shared by every wait in the class, so a missing message fails after 30 seconds
    /// rather than hanging the run.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The public and business socket paths on the test server; host settings send both markets to
    /// these same two paths, so a message is told apart by its channel and instId.
    /// </summary>
    private const string Public = "/ws/v5/public";
    private const string Business = "/ws/v5/business";

    /// <summary>
    /// Price precision 1 and quantity precision 2, the same values the BTC-USDT-SWAP list entry
    /// yields through tickSz 0.1 and lotSz 0.01.
    /// </summary>
    private static readonly Instrument BtcSwap = new("OKX", "BTC-USDT-SWAP", MarketType.Futures, 1, 2, "BTC", "USDT");

    /// <summary>
    /// Matched against the whole text the client sends, not a fragment, so any change in field
    /// order or spacing in the client's books subscribe makes these waits time out.
    /// </summary>
    private const string BooksSubscribe = """{"op":"subscribe","args":[{"channel":"books","instId":"BTC-USDT-SWAP"}]}""";

    /// <summary>
    /// Maps the spot and futures public and business socket settings to the two paths and adds a
    /// rule on the server for each path before returning the host.
    /// </summary>
    private static TestHost Host()
    {
        // Each argument is a key=value setting override; spot and futures share the same paths
        // here.
        var host = TestHost.Create(
            "okx.spot.ws=" + Public, "okx.futures.ws=" + Public, "okx.spot.businessws=" + Business, "okx.futures.businessws=" + Business);
        host.Server.AddWebSocketRule(Public);
        host.Server.AddWebSocketRule(Business);
        return host;
    }

    /// <summary>
    /// Wraps list entries in OKX's success envelope (code "0"); the listings test also uses it for
    /// the SPOT list, since the envelope is the same.
    /// </summary>
    private static string SwapInstruments(params string[] entries) =>
        "{\"code\":\"0\",\"msg\":\"\",\"data\":[" + string.Join(",", entries) + "]}";

    /// <summary>
    /// Parsed as tickSz 0.1 to price precision 1, lotSz 0.01 to quantity precision 2, ctVal 0.01 to
    /// contract size, and state live to not pre-launch.
    /// </summary>
    private const string BtcInstrument = """{"instType":"SWAP","instId":"BTC-USDT-SWAP","settleCcy":"USDT","ctType":"linear","tickSz":"0.1","lotSz":"0.01","minSz":"0.01","state":"live","ctVal":"0.01","listTime":"1611916828000"}""";

    /// <summary>OKX's book checksum: CRC32 of the interleaved "bidPx:bidSz:askPx:askSz:..." text, as a signed int.</summary>
    private static int Crc(string text) => (int)Crc32.HashToUInt32(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Builds a books push for BTC-USDT-SWAP; an update applies cleanly only when its prevSeqId
    /// equals the seqId of the last applied push and its checksum matches the book after the
    /// update.
    /// </summary>
    private static string BookPush(string action, string asks, string bids, int checksum, long prevSeqId, long seqId) =>
        "{\"arg\":{\"channel\":\"books\",\"instId\":\"BTC-USDT-SWAP\"},\"action\":\"" + action + "\",\"data\":[{\"asks\":" + asks + ",\"bids\":" + bids
        + ",\"ts\":\"1597026383085\",\"checksum\":" + checksum + ",\"prevSeqId\":" + prevSeqId + ",\"seqId\":" + seqId + "}]}";

    /// <summary>
    /// Snapshot with seqId 100 (prevSeqId -1 starts a chain). The checksum text interleaves best
    /// bid, best ask, second bid, second ask: 8476.97:256, then 8476.98:415, then 8475.55:101, then
    /// 8477:7.
    /// </summary>
    private static readonly string Snapshot = BookPush("snapshot",
        """[["8476.98","415","0","13"],["8477","7","0","2"]]""", """[["8476.97","256","0","12"],["8475.55","101","0","1"]]""",
        Crc("8476.97:256:8476.98:415:8475.55:101:8477:7"), -1, 100);

    /// <summary>
    /// Renders levels as price:quantity joined by commas, so an assertion checks both the order of
    /// the levels and their values in one string.
    /// </summary>
    private static string Levels(IReadOnlyList<OrderBookLevel> levels) =>
        string.Join(",", levels.Select(l => $"{l.Price.Value}:{l.Quantity.Value}"));

    /// <summary>
    /// Polls the condition until it holds or the shared timeout passes, for results that arrive on
    /// the client's own threads.
    /// </summary>
    private static async Task Eventually(Func<bool> condition) =>
        await ServiceTestSupport.Eventually(condition, "condition", Wait.TotalSeconds);

    // SWAP instruments: precisions from tickSz/lotSz, contract size from ctVal, preopen is pre-launch, suspended
    // ones are left out; ExecuteAll caches the list for the cross-exchange lookup.
    [Fact]
    public async Task Swap_instruments_carry_precisions_contract_size_and_prelaunch_state()
    {
        await using var host = Host();
        // The query must be exactly instType=SWAP. NEW shows a level count from tickSz 0.0001
        // giving 4 decimals and lotSz 1 giving 0. SUS has state suspend and must not appear in the
        // results.
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/api/v5/public/instruments", Query = "instType=SWAP", Body = SwapInstruments(BtcInstrument,
            """{"instType":"SWAP","instId":"NEW-USDT-SWAP","settleCcy":"USDT","tickSz":"0.0001","lotSz":"1","state":"preopen","ctVal":"10"}""",
            """{"instType":"SWAP","instId":"SUS-USDT-SWAP","settleCcy":"USDT","tickSz":"0.01","lotSz":"1","state":"suspend","ctVal":"1"}""") });
        var useCase = host.Get<GetInstrumentsUseCase>();

        var instruments = await useCase.Execute("OKX", MarketType.Futures);
        var all = await useCase.ExecuteAll("OKX");

        // NEW has no baseCcy, yet its base asset comes out as "NEW", the part of instId before the
        // first dash; its preopen state sets IsPreLaunch.
        Assert.Equal(new[] { ("BTC-USDT-SWAP", 1, 2, 0.01m, false, "BTC"), ("NEW-USDT-SWAP", 4, 0, 10m, true, "NEW") },
            instruments.Select(i => (i.Symbol.Value, i.PricePrecision, i.QuantityPrecision, i.ContractSize, i.IsPreLaunch, i.BaseAsset)));
        // Only SWAP is routed, so the list across all markets holds just the two non-suspended
        // swaps.
        Assert.Equal(2, all.Count);
        // The lowercase symbol still finds the cached entry, so the cache lookup ignores case.
        Assert.Equal("OKX", useCase.TryFindCached("OKX", "btc-usdt-swap", MarketType.Futures)?.ExchangeId);
        Assert.Null(useCase.TryFindCached("OKX", "SUS-USDT-SWAP", MarketType.Futures));
    }

    // Rule: an error reply to the first contract-size load is tried again on the next call, so sizes do not stay at 1.
    [Fact]
    public async Task Contract_sizes_load_again_after_an_error_reply()
    {
        await using var host = Host();
        // The reply has an error code and empty data. The route object is kept so the test can
        // change its Body afterwards, and the server's next reply then uses the new Body.
        var route = new HttpRoute { Method = "GET", Path = "/api/v5/public/instruments", Query = "instType=SWAP", Body = """{"code":"50011","msg":"Too Many Requests","data":[]}""" };
        host.Server.AddHttpRoute(route);
        var instruments = host.Get<OkxSwapInstrumentService>();

        // After the failed load the service answers with the fallback contract size of 1.
        Assert.Equal(1m, await instruments.GetContractSize("BTC-USDT-SWAP"));
        // Swapping the reply to a valid list only helps if the service asks again; a result cached
        // from the error would keep answering 1.
        route.Body = SwapInstruments(BtcInstrument);
        Assert.Equal(0.01m, await instruments.GetContractSize("BTC-USDT-SWAP"));
    }

    // The books snapshot and an update chained by seqId (checksums matching) give the book; trades-all gives trades.
    // A depth change re-publishes the live book.
    [Fact]
    public async Task Order_book_and_trades_stream_through_the_use_cases()
    {
        await using var host = Host();
        // Whenever a received message contains the books subscribe prefix, the server answers on
        // the public path with Snapshot, so each subscribe (and each resubscribe) gets a fresh
        // snapshot.
        host.Server.AddWebSocketRule(Public, "\"op\":\"subscribe\",\"args\":[{\"channel\":\"books\"", Snapshot);
        var books = new List<OrderBookUpdate>();
        var trade = new TaskCompletionSource<Trade>();
        // The callback runs on the client's thread, so the list is locked both on add and on read.
        using var book = host.Get<SubscribeToOrderBookUseCase>().Execute(BtcSwap, "s1", u => { lock (books) books.Add(u); });
        using var tape = host.Get<SubscribeToTradesUseCase>().Execute(BtcSwap, "s1", t => trade.TrySetResult(t));
        // Waits until both subscriptions have reached the server; pushing earlier could deliver
        // data the client has not yet routed to a subscriber.
        await host.Server.WaitForMessageAsync(m => m.Text == BooksSubscribe, Wait);
        await host.Server.WaitForMessageAsync(m => m.Path == Business && m.Text.Contains("\"channel\":\"trades-all\",\"instId\":\"BTC-USDT-SWAP\""), Wait);
        // Count 1 is the snapshot alone.
        await Eventually(() => { lock (books) return books.Count == 1; });

        // Update chained to seqId 100. The ask 8476.98 at size 0 removes that level, and the bid
        // 8476.5:10 is inserted. The book becomes bids 8476.97:256, 8476.5:10, 8475.55:101 and
        // asks 8477:7, so the checksum text runs bid, ask, bid, then the third bid with no ask to
        // pair.
        await host.Server.SendAsync(Public, BookPush("update", """[["8476.98","0","0","0"]]""", """[["8476.5","10","0","1"]]""",
            Crc("8476.97:256:8477:7:8476.5:10:8475.55:101"), 100, 101));
        // tradeId becomes AggregateTradeId, side "sell" becomes TradeSide.Sell, and px and sz
        // become price and quantity.
        await host.Server.SendAsync(Business, """{"arg":{"channel":"trades-all","instId":"BTC-USDT-SWAP"},"data":[{"instId":"BTC-USDT-SWAP","tradeId":"130639474","px":"42219.9","sz":"0.12","side":"sell","ts":"1630048897897"}]}""");
        await Eventually(() => { lock (books) return books.Count == 2; });

        OrderBookUpdate last;
        lock (books) last = books[^1];
        Assert.Equal("8476.97:256,8476.5:10,8475.55:101", Levels(last.Bids));
        Assert.Equal("8477:7", Levels(last.Asks));
        var t = await trade.Task.WaitAsync(Wait);
        Assert.Equal((42219.9m, 0.12m, TradeSide.Sell, 130639474L), (t.Price.Value, t.Quantity.Value, t.Side, t.AggregateTradeId));

        // No new data arrives after this call; the third publication comes only from the depth
        // change re-publishing the book already held.
        host.Get<ChangeOrderBookDepthUseCase>().Execute(BtcSwap, OrderBookDepthMode.Minimal);
        await Eventually(() => { lock (books) return books.Count == 3; });
    }

    // Rule: an update whose checksum does not match the book, or whose prevSeqId is not the last seqId, drops the book
    // and subscribes again; the new snapshot rebuilds it, and the broken update's levels are never published.
    [Theory]
    [InlineData("checksum")]
    [InlineData("sequence")]
    public async Task Checksum_mismatch_or_sequence_gap_resubscribes_for_a_new_snapshot(string fault)
    {
        await using var host = Host();
        host.Server.AddWebSocketRule(Public, "\"op\":\"subscribe\",\"args\":[{\"channel\":\"books\"", Snapshot);
        var books = new List<OrderBookUpdate>();
        using var book = host.Get<SubscribeToOrderBookUseCase>().Execute(BtcSwap, "s1", u => { lock (books) books.Add(u); });
        await Eventually(() => { lock (books) return books.Count == 1; });

        var goodChecksum = Crc("8476.97:256:8477:7:8476.5:10:8475.55:101");
        // The checksum fault keeps the chain intact (prevSeqId 100) with a checksum one too high.
        // The sequence fault keeps the right checksum but gives prevSeqId 99 after seqId 100.
        await host.Server.SendAsync(Public, fault == "checksum"
            ? BookPush("update", """[["8476.98","0","0","0"]]""", """[["8476.5","10","0","1"]]""", goodChecksum + 1, 100, 101)
            : BookPush("update", """[["8476.98","0","0","0"]]""", """[["8476.5","10","0","1"]]""", goodChecksum, 99, 101));
        // A second identical books subscribe on the server shows the client dropped the book and
        // subscribed again.
        await Eventually(() => host.Server.Messages.Count(m => m.Text == BooksSubscribe) == 2);
        // The second publication is the rebuilt snapshot; the broken update produced none.
        await Eventually(() => { lock (books) return books.Count == 2; });

        lock (books)
        {
            Assert.Equal("8476.97:256,8475.55:101", Levels(books[1].Bids));
            // Asks come back worst first, 8477 before 8476.98, although the snapshot listed them
            // the other way round.
            Assert.Equal("8477:7,8476.98:415", Levels(books[1].Asks));
            // No publication ever held the 8476.5 bid, so the rejected update's levels never
            // reached a subscriber.
            Assert.DoesNotContain(books, b => b.Bids.Any(l => l.Price.Value == 8476.5m));
        }
    }

    // History from history-candles (a limit above 300 is capped, newest-first rows come back oldest first, times in
    // seconds); the realtime chart then follows the candle1m push (confirm "0": not closed).
    [Fact]
    public async Task Chart_loads_history_and_follows_the_candle_channel()
    {
        await using var host = Host();
        // The route matches only limit=300, so the request must carry the capped limit. The reply
        // lists rows newest first; each row is open time in ms, OHLC, volumes, and a final confirm
        // flag.
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/api/v5/market/history-candles", Query = "instId=BTC-USDT-SWAP&bar=1m&limit=300",
            Body = """{"code":"0","msg":"","data":[["1597026440000","8533.02","8553.74","8527.17","8548.26","45247","529.58","5.21","1"],["1597026380000","8530","8540","8520","8533.02","100","1","1","1"]]}""" });
        var chart = host.Get<ChartDataUseCase>();

        var history = await chart.LoadHistory(BtcSwap, ChartTimeFrame.OneMinute);
        // Times are divided by 1000 (1597026380000 ms becomes 1597026380 s), the order is reversed
        // to oldest first, and confirm "1" makes both candles closed.
        Assert.Equal(new[] { (1597026380L, 8533.02m, true), (1597026440L, 8548.26m, true) }, history.Select(c => (c.OpenTime, c.Close, c.IsClosed)));

        var candles = new List<Candle>();
        using var live = chart.SubscribeRealtime(BtcSwap, ChartTimeFrame.OneMinute).Subscribe(c => { lock (candles) candles.Add(c); });
        // The realtime chart subscribes on the business path with channel candle plus the bar,
        // here candle1m.
        await host.Server.WaitForMessageAsync(m => m.Path == Business && m.Text.Contains("\"channel\":\"candle1m\",\"instId\":\"BTC-USDT-SWAP\""), Wait);
        await host.Server.SendAsync(Business, """{"arg":{"channel":"candle1m","instId":"BTC-USDT-SWAP"},"data":[["1597026500000","8548.26","8560","8540","8555.5","12","1","1","0"]]}""");
        // 1597026500000 ms becomes open time 1597026500, close is the fifth field, and confirm "0"
        // leaves the candle open.
        await Eventually(() => { lock (candles) return candles.Any(c => c.OpenTime == 1597026500 && c.Close == 8555.5m && !c.IsClosed); });
    }

    // The screener's streams on both markets' sockets: futures tickers (change worked out from open24h) and spot
    // candles (quote volume from volCcyQuote).
    [Fact]
    public async Task Ticker_and_kline_streams_feed_the_screener()
    {
        await using var host = Host();
        // The factories return null for an unsupported exchange and market; the ! asserts that OKX
        // futures tickers and OKX spot candles are both served.
        var tickerStream = host.Get<ITickerStreamServiceFactory>().GetService("OKX", MarketType.Futures)!;
        var klineStream = host.Get<IKlineStreamServiceFactory>().GetService("OKX", MarketType.Spot)!;
        // The first-value tasks are created before any registration so an early emission is not
        // missed; the ticker stream skips empty batches.
        var ticker = tickerStream.Stream.Where(l => l.Count > 0).FirstAsync().Timeout(Wait).ToTask();
        var kline = klineStream.Stream.FirstAsync().Timeout(Wait).ToTask();

        using var tickerRegistration = tickerStream.RegisterSubscriber();
        tickerRegistration.Update(new[] { "BTC-USDT-SWAP" });
        using var klineRegistration = klineStream.RegisterSubscriber();
        // Timeframe M5 maps to the candle5m channel, and spot candles travel on the business
        // socket like futures ones.
        klineRegistration.Update(new[] { ("ABC-USDT", ScreenerTimeFrame.M5) });
        await host.Server.WaitForMessageAsync(m => m.Path == Public && m.Text.Contains("\"channel\":\"tickers\",\"instId\":\"BTC-USDT-SWAP\""), Wait);
        await host.Server.WaitForMessageAsync(m => m.Path == Business && m.Text.Contains("\"channel\":\"candle5m\",\"instId\":\"ABC-USDT\""), Wait);

        await host.Server.SendAsync(Public, """{"arg":{"channel":"tickers","instId":"BTC-USDT-SWAP"},"data":[{"instType":"SWAP","instId":"BTC-USDT-SWAP","last":"105","open24h":"100","high24h":"110","low24h":"90","volCcy24h":"2222","bidPx":"104.5","askPx":"105.5","ts":"1597026383085"}]}""");
        await host.Server.SendAsync(Business, """{"arg":{"channel":"candle5m","instId":"ABC-USDT"},"data":[["1597026300000","1","2","0.5","1.5","10","15","16","0"]]}""");

        var t = Assert.Single(await ticker);
        // Change percent = (last - open24h) / open24h × 100 = (105 - 100) / 100 × 100 = 5; bid and
        // ask come from bidPx and askPx.
        Assert.Equal(("BTC-USDT-SWAP", 105m, 5m, 104.5m, 105.5m), (t.Symbol, t.LastPrice, t.PriceChangePercent, t.BidPrice, t.AskPrice));
        var k = await kline;
        // Row fields after the timestamp are open, high, low, close, volume, volCcy, volCcyQuote
        // and confirm; quote volume 16 is the eighth field, not volCcy's 15.
        Assert.Equal(("ABC-USDT", MarketType.Spot, ScreenerTimeFrame.M5, 1.5m, 16m), (k.Symbol, k.MarketType, k.TimeFrame, k.ClosePrice, k.QuoteVolume));
    }

    // The pre-launch monitor hands on the listed instrument with what the list gives (precisions, contract size).
    [Fact]
    public async Task Prelaunch_monitor_emits_the_instrument_once_it_is_live()
    {
        await using var host = Host();
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/api/v5/public/instruments", Query = "instType=SWAP", Body = SwapInstruments(BtcInstrument) });
        // The upcoming instrument starts with zero precisions, so the asserted values can only
        // come from the fetched list.
        var upcoming = new Instrument("OKX", "BTC-USDT-SWAP", MarketType.Futures, 0, 0);

        // The monitor's observable emits once the list shows the symbol as live; the first
        // emission is the result.
        var listed = await host.Get<MonitorUpcomingInstrumentUseCase>().Execute(upcoming, null).FirstAsync().Timeout(Wait);

        // Precisions and contract size are taken from the list entry, and IsPreLaunch is false
        // because the entry is live.
        Assert.Equal((1, 2, 0.01m, false), (listed.PricePrecision, listed.QuantityPrecision, listed.ContractSize, listed.IsPreLaunch));
    }

    // At start the listings coordinator seeds from both markets' instrument lists: preopen is Upcoming at its
    // listTime, live within 30 days is Live, suspended is Delisted, older live ones are left out.
    [Fact]
    public async Task Listings_are_seeded_from_the_instrument_lists_at_start()
    {
        await using var host = Host();
        // A random prefix on every symbol isolates this run's listings from any other listings in
        // the store; the query filters on it.
        var tag = "Q" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var now = DateTimeOffset.UtcNow;
        // Unix milliseconds for a time the given number of days away from now, so the 30-day
        // window is tested against the real clock.
        string Ms(double days) => now.AddDays(days).ToUnixTimeMilliseconds().ToString();
        // Preopen 2 days ahead, live 45 days ago (outside 30 days) and suspended 1 day ago; only
        // the old live one should be left out.
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/api/v5/public/instruments", Query = "instType=SWAP", Body = SwapInstruments(
            $$"""{"instType":"SWAP","instId":"{{tag}}NEW-USDT-SWAP","settleCcy":"USDT","state":"preopen","listTime":"{{Ms(2)}}"}""",
            $$"""{"instType":"SWAP","instId":"{{tag}}OLD-USDT-SWAP","settleCcy":"USDT","state":"live","listTime":"{{Ms(-45)}}"}""",
            $$"""{"instType":"SWAP","instId":"{{tag}}SUS-USDT-SWAP","settleCcy":"USDT","state":"suspend","listTime":"{{Ms(-1)}}"}""") });
        // The SPOT route reuses the swap envelope helper; the entry is live since yesterday, so it
        // falls within 30 days.
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/api/v5/public/instruments", Query = "instType=SPOT", Body = SwapInstruments(
            $$"""{"instType":"SPOT","instId":"{{tag}}ABC-USDT","baseCcy":"ABC","quoteCcy":"USDT","state":"live","listTime":"{{Ms(-1)}}"}""") });

        // Seeding happens when the composition starts, so the query runs between start and stop.
        await host.Composition.StartAsync();
        var listings = await host.Get<GetListingsUseCase>().Execute(
            new ListingFilter { Exchanges = new[] { "OKX" }, SymbolContains = tag }, CancellationToken.None);
        await host.Composition.StopAsync();

        // The expected strings are compared after ordinal sorting, so the order in which the
        // coordinator returns listings does not matter.
        Assert.Equal(new[] { $"{tag}ABC-USDT/Spot/Live", $"{tag}NEW-USDT-SWAP/Futures/Upcoming", $"{tag}SUS-USDT-SWAP/Futures/Delisted" },
            listings.Select(l => $"{l.Symbol.Value}/{l.MarketType}/{l.Status}").OrderBy(x => x, StringComparer.Ordinal));
    }

    // The swap top of book (the flip screener's input) from bbo-tbt.
    [Fact]
    public async Task Top_of_book_feed_follows_bbo_tbt()
    {
        await using var host = Host();
        // A null here would mean no top-of-book feed exists for OKX futures.
        var feed = host.Get<ITopOfBookFeedFactory>().GetFeed("OKX", MarketType.Futures)!;
        var quote = feed.Quotes.FirstAsync().Timeout(Wait).ToTask();

        using var registration = feed.RegisterSubscriber();
        registration.Update(new[] { "BTC-USDT-SWAP" });
        // This wait checks any path, since only the public socket carries bbo-tbt.
        await host.Server.WaitForMessageAsync(m => m.Text.Contains("\"channel\":\"bbo-tbt\",\"instId\":\"BTC-USDT-SWAP\""), Wait);
        await host.Server.SendAsync(Public, """{"arg":{"channel":"bbo-tbt","instId":"BTC-USDT-SWAP"},"data":[{"asks":[["8476.98","415","0","13"]],"bids":[["8476.97","256","0","12"]],"ts":"1597026383085","seqId":123}]}""");

        var q = await quote;
        // Bid and ask are the first level of each side in the push, with their sizes.
        Assert.Equal(("BTC-USDT-SWAP", 8476.97m, 256m, 8476.98m, 415m), (q.Symbol, q.Bid, q.BidQuantity, q.Ask, q.AskQuantity));
    }
}
