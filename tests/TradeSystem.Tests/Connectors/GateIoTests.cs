/*
 * Exercises the Gate.io spot and USDT futures connector end to end by resolving use cases and
 * services from a TestHost and driving them against a LoopbackServer. Each test scripts REST
 * routes with canned JSON and websocket rules that push frames once a matching subscribe is seen,
 * then calls the program's public API and checks the parsed results and the recorded requests.
 * Shared helpers register the instrument lists, save credentials and raise the private sockets.
 * AssertSigned recomputes the request signature from the recorded request. Order, position and
 * fill sizes on futures are contracts, and several tests check their conversion to coins through
 * the contract size.
 */
using System.Reactive.Linq;
using System.Text.Json;
using StandInServer;
using TradeSystem.Abstractions.Account;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Listings;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Core.Screener;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Spot.Trading;
using TradeSystem.Services.GateIo.UsdtFutures.Trading;
using TradeSystem.Services.Listings;
using TradeSystem.UseCases.Account;
using TradeSystem.UseCases.Chart;
using TradeSystem.UseCases.Exchange;
using TradeSystem.UseCases.Listings;
using TradeSystem.UseCases.MarketData;
using TradeSystem.UseCases.Screener;
using TradeSystem.UseCases.Trading;
using TradeSystem.UseCases.UserData;

namespace TradeSystem.Tests;

/// <summary>The Gate.io connector (011) through the program's composition, against the stand-in.</summary>
public class GateIoTests
{
    /// <summary>
    /// Socket paths registered on the loopback server and passed to the host as settings, so the
    /// connector's spot and futures sockets reach the same server the rules are attached to.
    /// </summary>
    private const string SpotWs = "/ws/v4/";
    private const string FuturesWs = "/v4/ws/usdt";
    /// <summary>
    /// Credential pair saved by SaveCredentials and used by AssertSigned to recompute the
    /// signature, so both must stay in step.
    /// </summary>
    private const string Key = "k-123";
    private const string Secret = "s-456";

    /// <summary>
    /// Spot BTC_USDT with price precision 1 and quantity precision 4, matching the precision and
    /// amount_precision the currency_pairs route returns.
    /// </summary>
    private static readonly Instrument BtcSpot = new("GateIo", "BTC_USDT", MarketType.Spot, 1, 4, "BTC", "USDT");
    /// <summary>
    /// Futures BTC_USDT whose last argument is the contract size, equal to the route's
    /// quanto_multiplier; the futures tests convert coin quantities with it, e.g. 0.001 / 0.0001 =
    /// 10 contracts.
    /// </summary>
    private static readonly Instrument BtcFutures = new("GateIo", "BTC_USDT", MarketType.Futures, 1, 0, "BTC", "USDT", false, 0.0001m);

    /// <summary>
    /// Current Unix time in seconds, spliced into frames so that timestamps look fresh. Appending
    /// "000" to it in a string gives a millisecond value, e.g. 1700000000 becomes 1700000000000.
    /// </summary>
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Each test builds its own host, and therefore its own server, request log and storage, so
    /// routes and saved keys do not leak between tests.
    /// </summary>
    private static TestHost Host() => TestHost.Create("gateio.spot.ws=" + SpotWs, "gateio.futures.ws=" + FuturesWs);

    /// <summary>
    /// Registers the instrument lists most tests depend on. Some fields in these lists are relative
    /// to Now, so they are computed on each call.
    /// </summary>
    private static void AddInstruments(LoopbackServer server)
    {
        // Three spot pairs: BTC_USDT tradable with a fixed buy_start well before Now, NEW_USDT
        // that began trading an hour ago, and OLD_USDT marked untradable. The instrument and
        // listings tests read these differences.
        server.AddHttpRoute("GET", "/api/v4/spot/currency_pairs",
            "[{\"id\":\"BTC_USDT\",\"base\":\"BTC\",\"quote\":\"USDT\",\"min_base_amount\":\"0.0001\",\"amount_precision\":4,\"precision\":1,\"trade_status\":\"tradable\",\"buy_start\":1516378650,\"type\":\"normal\"}," +
            "{\"id\":\"NEW_USDT\",\"base\":\"NEW\",\"quote\":\"USDT\",\"amount_precision\":2,\"precision\":4,\"trade_status\":\"tradable\",\"buy_start\":" + (Now - 3600) + ",\"type\":\"normal\"}," +
            "{\"id\":\"OLD_USDT\",\"base\":\"OLD\",\"quote\":\"USDT\",\"trade_status\":\"untradable\",\"buy_start\":1516378650}]");
        // Two contracts: BTC_USDT trading with contract size 0.0001, and ETH_USDT with contract
        // size 0.01 whose launch_time is a day after Now, so it is not yet launched.
        server.AddHttpRoute("GET", "/api/v4/futures/usdt/contracts",
            "[{\"name\":\"BTC_USDT\",\"type\":\"direct\",\"quanto_multiplier\":\"0.0001\",\"order_price_round\":\"0.1\",\"order_size_min\":1,\"status\":\"trading\",\"launch_time\":1609851600}," +
            "{\"name\":\"ETH_USDT\",\"type\":\"direct\",\"quanto_multiplier\":\"0.01\",\"order_price_round\":\"0.01\",\"order_size_min\":1,\"status\":\"trading\",\"launch_time\":" + (Now + 86400) + "}]");
    }

    /// <summary>
    /// Saves the keys directly into storage, without the validating call that
    /// ManageCredentialsUseCase makes.
    /// </summary>
    private static async Task SaveCredentials(TestHost host) =>
        await host.Get<ICredentialStorage>().Save(new ExchangeCredentials("GateIo", Key, Secret));

    /// <summary>With the keys saved: the composition started and a private socket up (orders wait for one).</summary>
    private static async Task PrivateStreamUp(TestHost host)
    {
        // Answers the account detail call with user id 10001. The private subscriptions carry this
        // id as their first payload entry, as the private channel test checks.
        host.Server.AddHttpRoute("GET", "/api/v4/account/detail", "{\"user_id\":10001}");
        host.Server.AddWebSocketRule(SpotWs);
        host.Server.AddWebSocketRule(FuturesWs);
        // Must run after the routes and rules above, because the private sockets connect and ask
        // for the user id during this call.
        await host.Composition.StartWithPrivateStream("GateIo");
    }

    /// <summary>Gate.io APIv4: SIGN = hex(HMAC-SHA512(method\npath\nquery\nhex(SHA512(body))\ntimestamp)).</summary>
    private static void AssertSigned(RecordedRequest request)
    {
        // The key travels in clear in the KEY header; only the secret stays out of the request.
        Assert.Equal(Key, request.Headers["KEY"]);
        // Uses the Timestamp header recorded with the request rather than the clock, so the check
        // does not depend on when it runs.
        var payload = $"{request.Method}\n{request.Path}\n{request.Query}\n{ConnectorTestKit.Sha512Hex(request.Body)}\n{request.Headers["Timestamp"]}";
        Assert.Equal(ConnectorTestKit.HmacSha512Hex(Secret, payload), request.Headers["SIGN"]);
    }

    /// <summary>
    /// Takes the most recent matching request. Enumerable.Last throws if none was recorded, so a
    /// missing call fails the test there.
    /// </summary>
    private static RecordedRequest Last(TestHost host, string method, string path) =>
        host.Server.Requests.Last(r => r.Method == method && r.Path == path);

    [Fact]
    public async Task Instruments_of_both_markets_with_precisions_and_contract_size()
    {
        await using var host = Host();
        AddInstruments(host.Server);
        // Both calls use the same use case, so the futures instruments fetched by ExecuteAll also
        // land in the cache that TryFindCached reads.
        var useCase = host.Get<GetInstrumentsUseCase>();

        var spot = await useCase.Execute("GateIo", MarketType.Spot);
        var all = await useCase.ExecuteAll("GateIo");

        // Assert.Single fails if BTC_USDT is missing or appears twice in the spot list.
        var btc = Assert.Single(spot, i => i.Symbol.Value == "BTC_USDT");
        Assert.Equal((1, 4, "BTC", "USDT"), (btc.PricePrecision, btc.QuantityPrecision, btc.BaseAsset, btc.QuoteAsset));
        // OLD_USDT has trade_status untradable and must be filtered out.
        Assert.DoesNotContain(spot, i => i.Symbol.Value == "OLD_USDT");
        // The contract size comes from quanto_multiplier, read as the decimal 0.0001.
        Assert.Equal(0.0001m, all.Single(i => i.MarketType == MarketType.Futures && i.Symbol.Value == "BTC_USDT").ContractSize);
        // ETH_USDT launches a day from now and is still cached, so an instrument whose trading has
        // not begun is kept.
        Assert.NotNull(useCase.TryFindCached("GateIo", "ETH_USDT", MarketType.Futures));
    }

    [Fact]
    public async Task Spot_trades_reach_the_subscriber()
    {
        await using var host = Host();
        // The rule waits for the spot.trades subscribe and answers with one trade update for
        // BTC_USDT; price and amount are strings, and the side is "sell".
        host.Server.AddWebSocketRule(SpotWs, "\"channel\":\"spot.trades\",\"event\":\"subscribe\"",
            "{\"time\":" + Now + ",\"channel\":\"spot.trades\",\"event\":\"update\",\"result\":{\"id\":309143071,\"create_time\":" + Now +
            ",\"create_time_ms\":\"" + Now + "000.457\",\"side\":\"sell\",\"currency_pair\":\"BTC_USDT\",\"amount\":\"0.5\",\"price\":\"101.5\"}}");
        var trades = new ConnectorTestKit.Collector<Trade>();

        // Disposing the subscription at the end of the test unsubscribes.
        using var subscription = host.Get<SubscribeToTradesUseCase>().Execute(BtcSpot, "s1", trades.Add);

        var trade = await trades.WaitFor(_ => true);
        // Shows the string fields parsed to decimals (101.5 and 0.5) and "sell" mapped to
        // TradeSide.Sell.
        Assert.Equal((101.5m, 0.5m, TradeSide.Sell), (trade.Price.Value, trade.Quantity.Value, trade.Side));
    }

    [Fact]
    public async Task Futures_order_book_merges_snapshot_and_diff_and_a_gap_resubscribes()
    {
        await using var host = Host();
        // The first frame is a full snapshot (full true, u 100). The second is a diff with U 101
        // and u 102, so it continues directly after the snapshot and must be merged into it.
        host.Server.AddWebSocketRule(FuturesWs, "\"channel\":\"futures.obu\",\"event\":\"subscribe\"",
            "{\"time\":" + Now + ",\"channel\":\"futures.obu\",\"event\":\"update\",\"result\":{\"t\":" + Now + "000,\"full\":true,\"s\":\"ob.BTC_USDT.400\",\"u\":100,\"b\":[[\"100.0\",\"5\"],[\"99.9\",\"3\"]],\"a\":[[\"100.1\",\"2\"],[\"100.2\",\"4\"]]}}",
            "{\"time\":" + Now + ",\"channel\":\"futures.obu\",\"event\":\"update\",\"result\":{\"t\":" + Now + "001,\"s\":\"ob.BTC_USDT.400\",\"U\":101,\"u\":102,\"b\":[[\"99.9\",\"0\"],[\"99.8\",\"7\"]],\"a\":[[\"100.1\",\"6\"]]}}");
        var books = new ConnectorTestKit.Collector<OrderBookUpdate>();

        using var subscription = host.Get<SubscribeToOrderBookUseCase>().Execute(BtcFutures, "s2",
            u => books.Add(new OrderBookUpdate(u.Symbol, u.Bids.ToList(), u.Asks.ToList(), u.FirstUpdateId, u.LastUpdateId)));

        // Waits for the book after the diff. Each update is copied into new lists because the
        // handler's lists may be reused or changed after the callback returns.
        var merged = await books.WaitFor(b => b.LastUpdateId == 102);
        // Merge trace for bids: the snapshot holds 100.0x5 and 99.9x3, the diff sets 99.9 to 0,
        // which removes that level, and adds 99.8x7, leaving 100.0x5 and 99.8x7.
        Assert.Equal("100.0x5 99.8x7", string.Join(" ", merged.Bids.Select(l => $"{l.Price.Value}x{l.Quantity.Value}")));
        // For asks, the diff replaces 100.1's size of 2 with 6 and keeps 100.2x4. The expected
        // string also fixes the order in which asks are handed out.
        Assert.Equal("100.2x4 100.1x6", string.Join(" ", merged.Asks.Select(l => $"{l.Price.Value}x{l.Quantity.Value}")));

        // U must follow the last u: 200 after 102 is a gap, and the book is fetched again by a new subscription.
        host.Server.ClearRecords();
        // The request log was cleared just before, so the subscribe awaited next must be a new one
        // caused by this frame rather than the first subscription.
        await host.Server.SendAsync(FuturesWs, "{\"time\":" + Now + ",\"channel\":\"futures.obu\",\"event\":\"update\",\"result\":{\"t\":" + Now +
            "002,\"s\":\"ob.BTC_USDT.400\",\"U\":200,\"u\":201,\"b\":[],\"a\":[]}}");
        // Waits for a fresh futures.obu subscribe on the socket; if the gap were ignored, this
        // wait would time out.
        await host.Server.WaitForMessageAsync(m => m.Text.Contains("\"channel\":\"futures.obu\",\"event\":\"subscribe\""), ConnectorTestKit.Timeout);
    }

    [Fact]
    public async Task Depth_change_caps_the_levels_the_book_gives()
    {
        await using var host = Host();
        // Builds 120 bid levels priced 1000 down to 881, each with size 1, so the book holds more
        // than the 100 that the minimal mode keeps.
        var bids = string.Join(",", Enumerable.Range(0, 120).Select(i => $"[\"{1000 - i}\",\"1\"]"));
        host.Server.AddWebSocketRule(FuturesWs, "\"channel\":\"futures.obu\",\"event\":\"subscribe\"",
            "{\"time\":" + Now + ",\"channel\":\"futures.obu\",\"event\":\"update\",\"result\":{\"t\":" + Now + "000,\"full\":true,\"s\":\"ob.BTC_USDT.400\",\"u\":100,\"b\":[" + bids + "],\"a\":[[\"1001\",\"2\"]]}}");
        var books = new ConnectorTestKit.Collector<(long Id, int Bids)>();
        using var subscription = host.Get<SubscribeToOrderBookUseCase>().Execute(BtcFutures, "s3", u => books.Add((u.LastUpdateId, u.Bids.Count)));
        // Before any depth change, all 120 snapshot bids come through.
        Assert.Equal(120, (await books.WaitFor(b => b.Id == 100)).Bids);

        // Minimal is 100 levels a side for Gate.io.
        host.Get<ChangeOrderBookDepthUseCase>().Execute(BtcFutures, OrderBookDepthMode.Minimal);
        await host.Server.SendAsync(FuturesWs, "{\"time\":" + Now + ",\"channel\":\"futures.obu\",\"event\":\"update\",\"result\":{\"t\":" + Now +
            "001,\"s\":\"ob.BTC_USDT.400\",\"U\":101,\"u\":101,\"b\":[[\"1000\",\"3\"]],\"a\":[]}}");

        // The diff touches only the 1000 level, yet the book given out now has 100 bids, so the
        // cap applies to the whole book and not just to changed levels.
        Assert.Equal(100, (await books.WaitFor(b => b.Id == 101)).Bids);
    }

    [Fact]
    public async Task Chart_loads_spot_history_and_follows_the_kline_stream()
    {
        await using var host = Host();
        // Two REST candles. The assertion below shows the field order: the sixth field is open,
        // the fourth high, the fifth low and the third close. The route only matches the query
        // currency_pair=BTC_USDT&interval=1m.
        host.Server.AddHttpRoute("GET", "/api/v4/spot/candlesticks",
            "[[\"1700000000\",\"1000.5\",\"101.0\",\"102.0\",\"99.0\",\"100.0\",\"10.1\",\"true\"],[\"1700000060\",\"2000\",\"102.0\",\"103.0\",\"100.0\",\"101.0\",\"20\",\"false\"]]",
            query: "currency_pair=BTC_USDT&interval=1m");
        host.Server.AddWebSocketRule(SpotWs);
        var chart = host.Get<ChartDataUseCase>();

        // The limit of 2 matches the two rows the route returns, and the length check below relies
        // on it.
        var history = await chart.LoadHistory(BtcSpot, ChartTimeFrame.OneMinute, limit: 2);
        // The candle is pushed once the subscribe is seen, as a push that answered the subscribe itself could come
        // before the chart's stream has its subscriber.
        var next = ConnectorTestKit.First(chart.SubscribeRealtime(BtcSpot, ChartTimeFrame.OneMinute), c => c.Close == 105m);
        await host.Server.WaitForMessageAsync(m => m.Text.Contains("\"channel\":\"spot.candlesticks\",\"event\":\"subscribe\""), ConnectorTestKit.Timeout);
        // Now / 60 * 60 uses integer division to floor the time to the start of the current
        // minute, e.g. 1700000059 becomes 1700000040, so the push lands on the live candle.
        await host.Server.SendAsync(SpotWs, "{\"time\":" + Now + ",\"channel\":\"spot.candlesticks\",\"event\":\"update\",\"result\":{\"t\":\"" + Now / 60 * 60 +
            "\",\"v\":\"2000\",\"c\":\"105\",\"h\":\"106\",\"l\":\"100\",\"o\":\"101\",\"n\":\"1m_BTC_USDT\",\"a\":\"20\",\"w\":false}}");
        var live = await next;

        Assert.Equal(2, history.Length);
        // Checks that the history row is read in that field order, taking open from 100.0 and
        // close from 101.0.
        Assert.Equal((100.0m, 102.0m, 99.0m, 101.0m), (history[0].Open, history[0].High, history[0].Low, history[0].Close));
        Assert.Equal((101m, 106m), (live.Open, live.High));
    }

    [Fact]
    public async Task Screener_rows_from_tickers_and_instruments_and_the_ticker_and_kline_streams()
    {
        await using var host = Host();
        AddInstruments(host.Server);
        // GONE_USDT has a ticker but no instrument among the registered pairs, which is what the
        // row count below depends on.
        host.Server.AddHttpRoute("GET", "/api/v4/spot/tickers",
            "[{\"currency_pair\":\"BTC_USDT\",\"last\":\"101.5\",\"lowest_ask\":\"101.6\",\"highest_bid\":\"101.4\",\"change_percentage\":\"2.5\",\"base_volume\":\"100\",\"quote_volume\":\"10150\",\"high_24h\":\"105\",\"low_24h\":\"95\"}," +
            "{\"currency_pair\":\"GONE_USDT\",\"last\":\"1\",\"change_percentage\":\"0\",\"quote_volume\":\"1\"}]");
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/tickers",
            "[{\"contract\":\"BTC_USDT\",\"last\":\"101.5\",\"lowest_ask\":\"101.6\",\"highest_bid\":\"101.4\",\"change_percentage\":\"-1.2\",\"volume_24h_quote\":\"50000\",\"volume_24h_base\":\"500\",\"high_24h\":\"105\",\"low_24h\":\"95\",\"funding_rate\":\"0.0001\",\"funding_next_apply\":1700003600,\"funding_interval\":28800}]");
        host.Server.AddWebSocketRule(SpotWs, "\"channel\":\"spot.tickers\",\"event\":\"subscribe\"",
            "{\"time\":" + Now + ",\"channel\":\"spot.tickers\",\"event\":\"update\",\"result\":{\"currency_pair\":\"BTC_USDT\",\"last\":\"102.5\",\"lowest_ask\":\"102.6\",\"highest_bid\":\"102.4\",\"change_percentage\":\"3.1\",\"base_volume\":\"100\",\"quote_volume\":\"10250\",\"high_24h\":\"105\",\"low_24h\":\"95\"}}");
        // The futures candle result is an array, unlike the spot push. Its time is floored to a
        // five-minute boundary (Now / 300 * 300) and named 5m_BTC_USDT, matching
        // ScreenerTimeFrame.M5.
        host.Server.AddWebSocketRule(FuturesWs, "\"channel\":\"futures.candlesticks\",\"event\":\"subscribe\"",
            "{\"time\":" + Now + ",\"channel\":\"futures.candlesticks\",\"event\":\"update\",\"result\":[{\"t\":" + Now / 300 * 300 +
            ",\"v\":2000,\"c\":\"105\",\"h\":\"106\",\"l\":\"100\",\"o\":\"101\",\"n\":\"5m_BTC_USDT\",\"a\":\"20\",\"w\":false}]}");

        var rows = await host.Get<ScreenerUseCase>().Execute(
            new[] { ("GateIo", MarketType.Spot), ("GateIo", MarketType.Futures) }, null, Array.Empty<(ScreenerSortField, bool)>());

        // A ticker without an instrument (GONE_USDT) is dropped; the quote asset comes from the instrument.
        Assert.Equal(2, rows.Count);
        Assert.All(rows, r => Assert.Equal(("BTC_USDT", "USDT"), (r.Ticker.Symbol, r.Ticker.QuoteAsset)));
        // The spot row takes 2.5 from the REST ticker, not the 3.1 that the socket pushes later.
        Assert.Equal(2.5m, rows.Single(r => r.MarketType == MarketType.Spot).Ticker.PriceChangePercent);

        var tickerStream = host.Get<ITickerStreamServiceFactory>().GetService("GateIo", MarketType.Spot)!;
        // The stream emits batches, which SelectMany flattens. The first-item wait is set up
        // before registering a subscriber, so a push that follows the subscribe straight away is
        // not missed.
        var ticker = ConnectorTestKit.First(tickerStream.Stream.SelectMany(t => t));
        using var tickerSubscriber = tickerStream.RegisterSubscriber();
        // Updating the subscriber's symbol set is what makes the service subscribe; the rule only
        // answers once that subscribe arrives.
        tickerSubscriber.Update(new[] { "BTC_USDT" });
        Assert.Equal(102.5m, (await ticker).LastPrice);

        var klineStream = host.Get<IKlineStreamServiceFactory>().GetService("GateIo", MarketType.Futures)!;
        var kline = ConnectorTestKit.First(klineStream.Stream);
        using var klineSubscriber = klineStream.RegisterSubscriber();
        // Subscribes one (symbol, timeframe) pair; the open and close come from the pushed "o" 101
        // and "c" 105.
        klineSubscriber.Update(new[] { ("BTC_USDT", ScreenerTimeFrame.M5) });
        Assert.Equal((101m, 105m), ((await kline).OpenPrice, (await kline).ClosePrice));
    }

    [Fact]
    public async Task Pre_launch_monitor_emits_the_listed_contract()
    {
        await using var host = Host();
        AddInstruments(host.Server);
        // Built by hand with contract size left out, so the contract size asserted below must come
        // from the refreshed contract list.
        var upcoming = new Instrument("GateIo", "ETH_USDT", MarketType.Futures, 2, 0, "ETH", "USDT", true);

        // The deadline five seconds ahead bounds how long the monitor looks for the contract.
        var listed = await ConnectorTestKit.First(host.Get<MonitorUpcomingInstrumentUseCase>().Execute(upcoming, DateTime.UtcNow.AddSeconds(5)));

        // 0.01 is ETH_USDT's quanto_multiplier, taken from the listed contract and not from the
        // instrument passed in.
        Assert.Equal(("ETH_USDT", 0.01m), (listed.Symbol.Value, listed.ContractSize));
    }

    [Fact]
    public async Task Listings_are_seeded_from_the_pair_list_and_the_announcements()
    {
        await using var host = Host();
        AddInstruments(host.Server);
        // The first announcement names FOO and gives an opening time two days ahead in the text.
        // The second names a BAR perpetual contract and gives no time.
        host.Server.AddHttpRoute("GET", "/api/v4/announcements",
            "[{\"title\":\"Gate Will List Foo Token (FOO)\",\"release_time\":" + Now + ",\"content\":\"Trading opens " + DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd HH:mm") + " (UTC)\"}," +
            "{\"title\":\"Gate Futures Will Launch BAR USDT Perpetual Contract (BAR)\",\"release_time\":" + Now + "}]");

        // The coordinator seeds the listings before they are read; without this call, the query
        // below has nothing to find.
        await host.Get<ListingsCoordinator>().StartAsync(CancellationToken.None);
        var listings = await host.Get<GetListingsUseCase>().Execute(new ListingFilter { Exchanges = new[] { "GateIo" } }, CancellationToken.None);

        string Status(string symbol, MarketType market) => listings.SingleOrDefault(l => l.Symbol.Value == symbol && l.MarketType == market)?.Status.ToString() ?? "absent";
        // NEW_USDT started trading an hour ago, which counts as a live listing.
        Assert.Equal(nameof(ListingStatus.Live), Status("NEW_USDT", MarketType.Spot));
        Assert.Equal(nameof(ListingStatus.Upcoming), Status("FOO_USDT", MarketType.Spot));
        // BTC_USDT's buy_start is long past, so it is not treated as a listing at all.
        Assert.Equal("absent", Status("BTC_USDT", MarketType.Spot));
        Assert.Equal(nameof(ListingStatus.Upcoming), Status("ETH_USDT", MarketType.Futures));
        // The futures announcement gives no opening time, so BAR stays Announced rather than
        // Upcoming.
        Assert.Equal(nameof(ListingStatus.Announced), Status("BAR_USDT", MarketType.Futures));
    }

    [Fact]
    public async Task Futures_top_of_book_feed_gives_best_bid_and_ask()
    {
        await using var host = Host();
        // The book ticker frame carries bid and ask as strings and their sizes as numbers; only
        // symbol, bid and ask are checked.
        host.Server.AddWebSocketRule(FuturesWs, "\"channel\":\"futures.book_ticker\",\"event\":\"subscribe\"",
            "{\"channel\":\"futures.book_ticker\",\"event\":\"update\",\"time_ms\":" + Now + "000,\"result\":{\"t\":" + Now +
            "000,\"u\":112930375762,\"s\":\"BTC_USDT\",\"b\":\"77653.2\",\"B\":34,\"a\":\"77653.3\",\"A\":114}}");
        var feed = host.Get<ITopOfBookFeedFactory>().GetFeed("GateIo", MarketType.Futures)!;

        // The first-quote wait is started before the subscriber is registered so that the
        // answering push cannot arrive unobserved.
        var quote = ConnectorTestKit.First(feed.Quotes);
        using var subscriber = feed.RegisterSubscriber();
        subscriber.Update(new[] { "BTC_USDT" });

        // The same awaited task is read three times; it completes once, so all three reads see the
        // same quote.
        Assert.Equal(("BTC_USDT", 77653.2m, 77653.3m), ((await quote).Symbol, (await quote).Bid, (await quote).Ask));
    }

    [Fact]
    public async Task Limit_order_from_the_order_book_is_executed_signed_and_tracked()
    {
        await using var host = Host();
        await SaveCredentials(host);
        // The route answers with the id as the string "12345" and a client text "t-abc"; the
        // result below exposes it as a number.
        host.Server.AddHttpRoute("POST", "/api/v4/spot/orders",
            "{\"id\":\"12345\",\"text\":\"t-abc\",\"currency_pair\":\"BTC_USDT\",\"status\":\"open\",\"type\":\"limit\",\"side\":\"buy\",\"amount\":\"0.01\",\"price\":\"100\",\"left\":\"0.01\",\"filled_amount\":\"0\"}");
        await PrivateStreamUp(host);
        var results = new ConnectorTestKit.Collector<OrderExecutionResult>();
        using var resultSubscription = host.Get<PlaceOrderUseCase>().SubscribeToResults((_, result) => results.Add(result));

        // PlaceLimit returns only whether the request was accepted; the outcome arrives later
        // through the results subscription set up above.
        Assert.True(host.Get<PlaceOrderUseCase>().PlaceLimit(BtcSpot, OrderSide.Buy, 100m, 0.01m, source: OrderIntentSource.OrderBook));

        var placed = await results.WaitFor(_ => true);
        Assert.True(placed.Success, placed.ErrorMessage);
        // The string id from the response is parsed into the numeric order id.
        Assert.Equal(12345, placed.OrderId);
        var post = Last(host, "POST", "/api/v4/spot/orders");
        AssertSigned(post);
        using var body = JsonDocument.Parse(post.Body);
        // Price and amount are sent as JSON strings, "100" and "0.01", not as numbers.
        Assert.Equal(("BTC_USDT", "buy", "100", "0.01"), (body.RootElement.GetProperty("currency_pair").GetString(), body.RootElement.GetProperty("side").GetString(),
            body.RootElement.GetProperty("price").GetString(), body.RootElement.GetProperty("amount").GetString()));
        // A successful placement leaves the order in the active order store under its id and
        // symbol.
        Assert.NotNull(host.Get<IActiveOrderStore>().Get(12345, "BTC_USDT"));
    }

    [Fact]
    public async Task Futures_orders_go_in_contracts_and_a_stop_becomes_a_price_triggered_order()
    {
        await using var host = Host();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        // Futures account route with in_dual_mode false; the futures placement reads it on the way
        // to the order.
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/accounts", "{\"user\":10001,\"currency\":\"USDT\",\"total\":\"500\",\"available\":\"400\",\"in_dual_mode\":false}");
        host.Server.AddHttpRoute("POST", "/api/v4/futures/usdt/orders", "{\"id\":777,\"contract\":\"BTC_USDT\",\"size\":10,\"left\":10,\"price\":\"100\",\"status\":\"open\",\"text\":\"t-f1\",\"tif\":\"gtc\"}");
        host.Server.AddHttpRoute("POST", "/api/v4/futures/usdt/price_orders", "{\"id\":9101}");
        await PrivateStreamUp(host);
        var execute = host.Get<ExecuteOrderUseCase>();

        // Limit buy of 0.001 BTC; the next assertions trace its size through to the request body.
        var limit = await execute.Execute(new OrderIntent(BtcFutures, new Price(100m), new Quantity(0.001m), OrderSide.Buy, OrderType.Limit, TimeInForce.GTC, OrderIntentSource.OrderBook));
        var stop = await execute.Execute(new OrderIntent(BtcFutures, new Price(110m), new Quantity(0.002m), OrderSide.Sell, OrderType.StopLoss, TimeInForce.GTC,
            OrderIntentSource.Manual, bestBidPrice: 100m, bestAskPrice: 100.1m, stopPrice: 110m));

        Assert.True(limit.Success && stop.Success, limit.ErrorMessage + stop.ErrorMessage);
        // The stop's id 9101 comes from the price_orders route, showing it was sent as a triggered
        // order rather than as a plain order.
        Assert.Equal((777L, 9101L), (limit.OrderId!.Value, stop.OrderId!.Value));
        var order = Last(host, "POST", "/api/v4/futures/usdt/orders");
        AssertSigned(order);
        using var placed = JsonDocument.Parse(order.Body);
        // 0.001 BTC at 0.0001 BTC a contract: 10 contracts.
        Assert.Equal("10", placed.RootElement.GetProperty("size").ToString());
        using var conditional = JsonDocument.Parse(Last(host, "POST", "/api/v4/futures/usdt/price_orders").Body);
        // Selling 0.002 BTC: -20 contracts. The trigger lies above the ask, so it fires on a rise (rule 1, ">="),
        // whatever the side.
        Assert.Equal(-20, conditional.RootElement.GetProperty("initial").GetProperty("size").GetInt64());
        Assert.Equal(1, conditional.RootElement.GetProperty("trigger").GetProperty("rule").GetInt32());
    }

    [Fact]
    public async Task An_insufficient_balance_refusal_becomes_a_failed_result_with_its_reason()
    {
        await using var host = Host();
        await SaveCredentials(host);
        // The refusal is a 400 whose label is BALANCE_NOT_ENOUGH; the label, not the message text,
        // decides the error shown.
        host.Server.AddHttpRoute("POST", "/api/v4/spot/orders", "{\"label\":\"BALANCE_NOT_ENOUGH\",\"message\":\"Not enough balance\"}", 400);
        await PrivateStreamUp(host);

        var result = await host.Get<ExecuteOrderUseCase>().Execute(new OrderIntent(BtcSpot, new Price(100m), new Quantity(0.01m), OrderSide.Buy, OrderType.Limit, TimeInForce.GTC, OrderIntentSource.OrderBook));

        Assert.False(result.Success);
        // The error is given as a message key rather than the exchange's own text.
        Assert.Equal("Trading.Error.InsufficientFunds", result.ErrorMessage);
        // A refused order must leave no Gate.io entry in the active order store.
        Assert.DoesNotContain(host.Get<IActiveOrderStore>().GetAll(), o => o.ExchangeId == "GateIo");
    }

    [Fact]
    public async Task Spot_order_is_modified_and_cancelled()
    {
        await using var host = Host();
        await SaveCredentials(host);
        // Modify is a PATCH and cancel a DELETE on the order's own path, which includes the id
        // 12345.
        host.Server.AddHttpRoute("PATCH", "/api/v4/spot/orders/12345", "{\"id\":\"12345\",\"text\":\"t-abc\",\"currency_pair\":\"BTC_USDT\",\"status\":\"open\",\"price\":\"99\",\"amount\":\"0.01\",\"left\":\"0.01\"}");
        host.Server.AddHttpRoute("DELETE", "/api/v4/spot/orders/12345", "{\"id\":\"12345\",\"text\":\"t-abc\",\"currency_pair\":\"BTC_USDT\",\"status\":\"cancelled\",\"amount\":\"0.01\",\"left\":\"0.01\"}");

        var modified = await host.Get<ModifyOrderUseCase>().Execute("GateIo", MarketType.Spot, "BTC_USDT", 12345, "t-abc", 99m, 0.01m, OrderSide.Buy, DateTimeOffset.UtcNow);
        var cancelled = await host.Get<CancelOrderUseCase>().Execute("GateIo", MarketType.Spot, "BTC_USDT", 12345, "t-abc", DateTimeOffset.UtcNow);

        Assert.True(modified.Success, modified.ErrorMessage);
        Assert.True(cancelled.Success, cancelled.ErrorMessage);
        var patch = Last(host, "PATCH", "/api/v4/spot/orders/12345");
        AssertSigned(patch);
        // The new price goes in the body as the string "99".
        Assert.Contains("\"price\":\"99\"", patch.Body);
        AssertSigned(Last(host, "DELETE", "/api/v4/spot/orders/12345"));
    }

    [Fact]
    public async Task A_spot_move_sends_a_price_finer_than_eight_decimals_as_is()
    {
        await using var host = Host();
        await SaveCredentials(host);
        // PEPE_USDT is not among the registered instruments, so the price is sent without any
        // instrument precision applied.
        host.Server.AddHttpRoute("PATCH", "/api/v4/spot/orders/12345", "{\"id\":\"12345\",\"text\":\"t-abc\",\"currency_pair\":\"PEPE_USDT\",\"status\":\"open\",\"price\":\"0.0000000123\"}");

        // 0.0000000123 has ten decimal places, two more than eight; the assertion checks that it
        // is neither rounded nor written in exponent form.
        var modified = await host.Get<ModifyOrderUseCase>().Execute("GateIo", MarketType.Spot, "PEPE_USDT", 12345, "t-abc", 0.0000000123m, 1000000m, OrderSide.Buy, DateTimeOffset.UtcNow);

        Assert.True(modified.Success, modified.ErrorMessage);
        // The exact string in the PATCH body proves all ten decimals were kept.
        Assert.Contains("\"price\":\"0.0000000123\"", Last(host, "PATCH", "/api/v4/spot/orders/12345").Body);
    }

    [Fact]
    public async Task Open_orders_of_both_markets_load_with_futures_sizes_in_coins()
    {
        await using var host = Host();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        // Spot open orders come grouped by pair, each group holding its own orders list; left
        // 0.015 of amount 0.02 means 0.005 is already filled.
        host.Server.AddHttpRoute("GET", "/api/v4/spot/open_orders",
            "[{\"currency_pair\":\"BTC_USDT\",\"total\":1,\"orders\":[{\"id\":\"12346\",\"text\":\"t-abc2\",\"currency_pair\":\"BTC_USDT\",\"status\":\"open\",\"type\":\"limit\",\"side\":\"sell\",\"amount\":\"0.02\",\"price\":\"110\",\"left\":\"0.015\",\"create_time_ms\":\"" + Now + "000\"}]}]");
        host.Server.AddHttpRoute("GET", "/api/v4/spot/price_orders", "[]");
        // A futures order of size -20, where the negative size means sell; both price_orders
        // routes return empty lists so that only plain orders load.
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/orders", "[{\"id\":778,\"contract\":\"BTC_USDT\",\"size\":-20,\"left\":-20,\"price\":\"120\",\"status\":\"open\",\"text\":\"t-f2\",\"create_time\":" + Now + "}]");
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/price_orders", "[]");

        var spot = await host.Get<GateIoSpotOpenOrdersLoader>().LoadOpenOrders();
        var futures = await host.Get<GateIoUsdtFuturesOpenOrdersLoader>().LoadOpenOrders();

        var s = Assert.Single(spot);
        // Remaining quantity comes from "left" (0.015), not from "amount".
        Assert.Equal((12346L, OrderSide.Sell, 110m, 0.015m), (s.OrderId, s.Side, s.Price, s.RemainingQuantity));
        var f = Assert.Single(futures);
        // Size -20 contracts at 0.0001 BTC each gives a sell of 0.002 BTC.
        Assert.Equal((778L, OrderSide.Sell, 0.002m), (f.OrderId, f.Side, f.OriginalQuantity));
        AssertSigned(Last(host, "GET", "/api/v4/spot/open_orders"));
    }

    [Fact]
    public async Task Leverage_is_changed_and_read()
    {
        await using var host = Host();
        await SaveCredentials(host);
        // The change response reports leverage 20 while the position route below reports 10, so
        // the read that follows shows which route GetCurrentLeverage uses.
        host.Server.AddHttpRoute("POST", "/api/v4/futures/usdt/positions/BTC_USDT/leverage", "{\"contract\":\"BTC_USDT\",\"size\":10,\"leverage\":\"20\",\"leverage_max\":\"100\",\"mode\":\"single\"}");
        // The position route answers leverage 10; GetCurrentLeverage is expected to return this,
        // not the 20 just set.
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/positions/BTC_USDT", "{\"contract\":\"BTC_USDT\",\"size\":10,\"leverage\":\"10\",\"leverage_max\":\"100\",\"mode\":\"single\"}");
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/contracts/BTC_USDT", "{\"name\":\"BTC_USDT\",\"leverage_max\":\"100\",\"leverage_min\":\"1\"}");
        var useCase = host.Get<ChangeLeverageUseCase>();

        var changed = await useCase.Execute(BtcFutures, 20);

        Assert.True(changed.Success, changed.ErrorMessage);
        var request = Last(host, "POST", "/api/v4/futures/usdt/positions/BTC_USDT/leverage");
        AssertSigned(request);
        // The new leverage goes in the query string, leverage=20, and that query is part of the
        // signed payload.
        Assert.Contains("leverage=20", request.Query);
        Assert.Equal(10, await useCase.GetCurrentLeverage(BtcFutures));
        Assert.Equal(100, await useCase.GetMaxLeverage(BtcFutures));
    }

    [Fact]
    public async Task Credentials_are_validated_by_a_signed_call_and_saved_and_a_rejected_key_is_not()
    {
        await using var host = Host();
        var useCase = host.Get<ManageCredentialsUseCase>();
        // Deletes any saved keys first so that HasCredentials below reflects only what the
        // rejected validation did.
        await useCase.DeleteCredentials("GateIo");
        // Both account routes answer 401 with INVALID_KEY, so validation fails whichever account
        // it checks.
        host.Server.AddHttpRoute("GET", "/api/v4/spot/accounts", "{\"label\":\"INVALID_KEY\",\"message\":\"Invalid key provided\"}", 401);
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/accounts", "{\"label\":\"INVALID_KEY\",\"message\":\"Invalid key provided\"}", 401);

        var rejected = await useCase.ValidateAndSave(new ExchangeCredentials("GateIo", "bad", "bad"), MarketType.Spot);

        // Only inequality to Success is asserted, since the exact failure value is not fixed here.
        Assert.NotEqual(CredentialValidationResult.Success, rejected);
        Assert.False(await useCase.HasCredentials("GateIo"));

        // A second, separate host with its own server and storage, so the 401 routes above do not
        // apply.
        await using var good = Host();
        good.Server.AddHttpRoute("GET", "/api/v4/spot/accounts", "[{\"currency\":\"USDT\",\"available\":\"1000\",\"locked\":\"50\"}]");
        var accepted = await good.Get<ManageCredentialsUseCase>().ValidateAndSave(new ExchangeCredentials("GateIo", Key, Secret), MarketType.Spot);

        Assert.Equal(CredentialValidationResult.Success, accepted);
        Assert.True(await good.Get<ManageCredentialsUseCase>().HasCredentials("GateIo"));
        AssertSigned(Last(good, "GET", "/api/v4/spot/accounts"));
    }

    [Fact]
    public async Task Balances_of_spot_and_futures_with_the_open_position()
    {
        await using var host = Host();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        // BTC has zero available and zero locked, and is left out of the balances.
        host.Server.AddHttpRoute("GET", "/api/v4/spot/accounts", "[{\"currency\":\"USDT\",\"available\":\"1000\",\"locked\":\"50\"},{\"currency\":\"BTC\",\"available\":\"0\",\"locked\":\"0\"}]");
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/accounts", "{\"user\":10001,\"currency\":\"USDT\",\"total\":\"500\",\"available\":\"400\",\"unrealised_pnl\":\"5\",\"position_margin\":\"80\",\"order_margin\":\"20\",\"in_dual_mode\":false}");
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/positions", "[{\"contract\":\"BTC_USDT\",\"size\":10,\"entry_price\":\"100\",\"leverage\":\"10\",\"mode\":\"single\",\"unrealised_pnl\":\"0.5\",\"margin\":\"10\"}]");
        var useCase = host.Get<GetAccountInfoUseCase>();

        var spot = await useCase.Execute("GateIo", MarketType.Spot);
        var futures = await useCase.Execute("GateIo", MarketType.Futures);

        // USDT is the only balance left, so Assert.Single also proves the zero BTC entry was
        // dropped.
        var usdt = Assert.Single(spot!.Balances);
        // Total is free plus locked: 1000 + 50 = 1050.
        Assert.Equal(("USDT", 1000m, 50m, 1050m), (usdt.Asset, usdt.Free, usdt.Locked, usdt.Total));
        Assert.Single(futures!.Balances);
        // The position size of 10 contracts at 0.0001 BTC each gives 0.001 BTC; the entry price is
        // read from entry_price.
        Assert.Equal((0.001m, 100m), (futures.Positions.Single().PositionAmt, futures.Positions.Single().EntryPrice));
        AssertSigned(Last(host, "GET", "/api/v4/futures/usdt/accounts"));
    }

    [Fact]
    public async Task Private_channels_are_signed_and_give_execution_reports_and_balances()
    {
        await using var host = Host();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        host.Server.AddHttpRoute("GET", "/api/v4/account/detail", "{\"user_id\":10001}");
        // A spot order event "put" for order 12347, with client text "t-xyz" and nothing filled
        // yet.
        host.Server.AddWebSocketRule(SpotWs, "\"channel\":\"spot.orders\",\"event\":\"subscribe\"",
            "{\"time\":" + Now + ",\"time_ms\":" + nowMs + ",\"channel\":\"spot.orders\",\"event\":\"update\",\"result\":[{\"id\":\"12347\",\"text\":\"t-xyz\",\"create_time_ms\":\"" + nowMs + "\",\"update_time_ms\":\"" + nowMs +
            "\",\"event\":\"put\",\"currency_pair\":\"BTC_USDT\",\"type\":\"limit\",\"side\":\"sell\",\"amount\":\"0.5\",\"price\":\"120\",\"time_in_force\":\"gtc\",\"left\":\"0.5\",\"filled_total\":\"0\"}]}");
        host.Server.AddWebSocketRule(SpotWs, "\"channel\":\"spot.balances\",\"event\":\"subscribe\"",
            "{\"time\":" + Now + ",\"time_ms\":" + nowMs + ",\"channel\":\"spot.balances\",\"event\":\"update\",\"result\":[{\"timestamp\":\"" + Now + "\",\"timestamp_ms\":\"" + nowMs +
            "\",\"user\":\"10001\",\"currency\":\"USDT\",\"change\":\"-2\",\"total\":\"998\",\"available\":\"948\",\"freeze\":\"50\",\"change_type\":\"order-create\"}]}");
        // A futures fill of size -5 as taker, for order 778; the negative size means sell.
        host.Server.AddWebSocketRule(FuturesWs, "\"channel\":\"futures.usertrades\",\"event\":\"subscribe\"",
            "{\"time\":" + Now + ",\"time_ms\":" + nowMs + ",\"channel\":\"futures.usertrades\",\"event\":\"update\",\"result\":[{\"contract\":\"BTC_USDT\",\"create_time\":" + Now + ",\"create_time_ms\":" + nowMs +
            ",\"id\":\"6002\",\"order_id\":\"778\",\"price\":\"120\",\"size\":-5,\"role\":\"taker\",\"fee\":\"0.01\",\"text\":\"t-f2\"}]}");
        var useCase = host.Get<SubscribeToUserDataUseCase>();
        var reports = new ConnectorTestKit.Collector<IExecutionReport>();
        var balances = new ConnectorTestKit.Collector<IAccountPositionUpdate>();

        using var reportSubscription = useCase.SubscribeExecutionReports(reports.Add);
        using var balanceSubscription = useCase.SubscribeAccountPositions(balances.Add);

        var order = await reports.WaitFor(r => r.EventType == "spot.orders");
        // Event "put" maps to OrderStatus.New, and the "t-" prefix is stripped from the text,
        // leaving the client id "xyz".
        Assert.Equal((12347L, OrderStatus.New, OrderSide.Sell, "xyz"), (order.OrderId, order.OrderStatus, order.Side, order.ClientOrderId));
        var fill = await reports.WaitFor(r => r.EventType == "futures.usertrades");
        // -5 contracts at 0.0001 BTC each gives a sold quantity of 0.0005; role taker gives
        // IsMaker false.
        Assert.Equal((OrderSide.Sell, 0.0005m, false, true), (fill.Side, fill.LastExecutedQuantity, fill.IsMaker, fill.IsStandaloneFill));
        var balance = await balances.WaitFor(_ => true);
        // Free is read from "available" (948) and total from "total" (998).
        Assert.Contains(balance.Balances, b => b.Asset == "USDT" && b.Free == 948m && b.Total == 998m);

        // The subscribe frame carries auth SIGN = hex(HMAC-SHA512("channel=..&event=subscribe&time=T")) and the user id first.
        var subscribe = host.Server.Messages.First(m => m.Text.Contains("\"channel\":\"futures.usertrades\",\"event\":\"subscribe\""));
        using var frame = JsonDocument.Parse(subscribe.Text);
        var time = frame.RootElement.GetProperty("time").GetInt64();
        Assert.Equal(ConnectorTestKit.HmacSha512Hex(Secret, $"channel=futures.usertrades&event=subscribe&time={time}"), frame.RootElement.GetProperty("auth").GetProperty("SIGN").GetString());
        // The user id 10001 from the account detail route is the first entry of the subscribe
        // payload.
        Assert.Equal("10001", frame.RootElement.GetProperty("payload")[0].GetString());
    }

    [Fact]
    public async Task A_partly_filled_spot_order_keeps_in_the_active_orders_what_is_left()
    {
        await using var host = Host();
        await SaveCredentials(host);
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The pushed order shows 0.2 left of 0.5, with status update and avg_deal_price 120; the
        // rule is added before the private socket comes up so it answers that socket's subscribe.
        host.Server.AddWebSocketRule(SpotWs, "\"channel\":\"spot.orders\",\"event\":\"subscribe\"",
            "{\"time\":" + Now + ",\"time_ms\":" + nowMs + ",\"channel\":\"spot.orders\",\"event\":\"update\",\"result\":[{\"id\":\"12348\",\"text\":\"t-part\",\"create_time_ms\":\"" + nowMs + "\",\"update_time_ms\":\"" + nowMs +
            "\",\"event\":\"update\",\"currency_pair\":\"BTC_USDT\",\"type\":\"limit\",\"side\":\"sell\",\"amount\":\"0.5\",\"price\":\"120\",\"time_in_force\":\"gtc\",\"left\":\"0.2\",\"filled_total\":\"36\",\"avg_deal_price\":\"120\"}]}");

        // Unlike the previous test, this raises the stream through PrivateStreamUp, which also
        // supplies the user id route.
        await PrivateStreamUp(host);

        // 0.3 of 0.5 filled: 0.2 is left.
        await ServiceTestSupport.Eventually(() => host.Get<IActiveOrderStore>().Get(12348, "BTC_USDT") is { } order
            && order.Status == OrderStatus.PartiallyFilled && order.RemainingQuantity == 0.2m, "the partly filled order with 0.2 left");
    }

    // A drop of the futures private socket and its return each start a resync of Gate.io: the open orders are
    // reloaded and Resynced is published.
    [Fact]
    public async Task A_drop_of_the_futures_private_socket_and_its_return_each_resync_gate_io()
    {
        await using var host = Host();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        var events = new ConnectorTestKit.Collector<string>();
        // Records each Resynced event as text so that its order against the connection states can
        // be checked.
        host.Get<IActiveConnectionLifecycle>().Resynced += (exchange, _) => { events.Add("Resynced " + exchange); return Task.CompletedTask; };
        // Only the status changes of the Gate.io position stream are recorded; the filter relies
        // on its service name matching ExchangeNameValue.
        using var statuses = host.Get<IConnectionStatusNotifier>().StatusChanges
            .Where(s => s.ServiceName == GateIoPositionStreamService.ExchangeNameValue).Subscribe(s => events.Add(s.State.ToString()));
        await PrivateStreamUp(host);
        // Waits for the first connect so that the drop below is a drop of a live socket.
        await events.WaitFor(e => e == "Connected");
        // The futures open orders routes are added only now, so the order the resync reloads, id
        // 778, can only come from a resync after the drop.
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/orders", "[{\"id\":778,\"contract\":\"BTC_USDT\",\"size\":-20,\"left\":-20,\"price\":\"120\",\"status\":\"open\",\"text\":\"t-f2\",\"create_time\":" + Now + "}]");
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/price_orders", "[]");

        // The drop, with the keys removed so that the socket stays down.
        await host.Get<ICredentialStorage>().Delete("GateIo");
        // Closing the server's clients on the futures path drops the private socket. Without keys
        // it cannot sign a new subscription.
        await host.Server.CloseClientsAsync(FuturesWs);
        await events.WaitFor(e => e == "Resynced GateIo");

        // The return, once the keys are back.
        await SaveCredentials(host);
        // Looks only at events after the first "Reconnected", so the Resynced from the drop does
        // not satisfy this wait.
        await ServiceTestSupport.Eventually(() => events.Items.SkipWhile(e => e != "Reconnected").Contains("Resynced GateIo"),
            "a resync after the socket's return");
        // Order 778, returned by the open orders route, is back in the active store after the
        // resync.
        Assert.NotNull(host.Get<IActiveOrderStore>().Get(778, "BTC_USDT"));
    }

    [Fact]
    public async Task Trade_history_for_the_chart_with_futures_sizes_in_coins()
    {
        await using var host = Host();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        // The spot fill's create_time_ms has a fractional part, "...000.123", which the parser
        // must accept.
        host.Server.AddHttpRoute("GET", "/api/v4/spot/my_trades",
            "[{\"id\":\"5001\",\"create_time\":\"" + Now + "\",\"create_time_ms\":\"" + Now + "000.123\",\"currency_pair\":\"BTC_USDT\",\"side\":\"buy\",\"role\":\"maker\",\"amount\":\"0.01\",\"price\":\"100\",\"order_id\":\"12345\",\"fee\":\"0.00002\",\"fee_currency\":\"BTC\",\"text\":\"t-abc\"}]");
        // The futures fill's create_time is a fractional number, Now.5, and its size of -10 means
        // a sell.
        host.Server.AddHttpRoute("GET", "/api/v4/futures/usdt/my_trades_timerange",
            "[{\"trade_id\":\"6001\",\"create_time\":" + Now + ".5,\"contract\":\"BTC_USDT\",\"order_id\":\"777\",\"size\":-10,\"price\":\"101\",\"role\":\"taker\",\"fee\":\"0.01\",\"text\":\"t-f1\"}]");
        var useCase = host.Get<GetCompletedTradesForChartUseCase>();

        var spot = await useCase.LoadFillsAndTradesSnapshot("GateIo", MarketType.Spot, "BTC_USDT");
        var futures = await useCase.LoadFillsAndTradesSnapshot("GateIo", MarketType.Futures, "BTC_USDT");

        var s = Assert.Single(spot.Fills);
        Assert.Equal((5001L, OrderSide.Buy, 0.01m, 100m), (s.TradeId, s.Side, s.Quantity, s.Price));
        var f = Assert.Single(futures.Fills);
        // -10 contracts at 0.0001 BTC each gives a sell of 0.001 BTC at price 101.
        Assert.Equal((6001L, OrderSide.Sell, 0.001m, 101m), (f.TradeId, f.Side, f.Quantity, f.Price));
        AssertSigned(Last(host, "GET", "/api/v4/spot/my_trades"));
    }
}
