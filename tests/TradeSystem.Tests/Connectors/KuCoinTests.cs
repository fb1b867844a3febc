/*
 * Runs the KuCoin connector end to end through the program's dependency-injected composition, with
 * every exchange endpoint aimed at in-process loopback servers. Each test builds a KuCoinHost and
 * registers the HTTP routes and WebSocket rules the connector should meet. It then calls a use
 * case or service resolved from the container and checks the returned values and the requests the
 * servers recorded, including their signatures. Tests that trade first save credentials and bring
 * the private socket up, since order placement waits for it.
 */
using System.Reactive.Linq;
using Microsoft.Extensions.DependencyInjection;
using StandInServer;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.MarketData;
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
using TradeSystem.Services.KuCoin.Classic.Spot.Trading;
using TradeSystem.Services.KuCoin.Classic.UsdtFutures.Trading;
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

/// <summary>
/// The KuCoin connector (013) through the program's composition. KuCoin's private futures calls go to their own host,
/// and both hosts answer the same bullet-private path, so the futures host is a second stand-in here.
/// </summary>
public class KuCoinTests
{
    /// <summary>
    /// AssertSigned recomputes signatures from these three values, so they must match what
    /// SaveCredentials stores.
    /// </summary>
    private const string Key = "key-1";
    private const string Secret = "secret-1";
    private const string Passphrase = "pass-1";

    /// <summary>
    /// Price and quantity precisions 1 and 5 are the ones the instrument test expects to derive for
    /// BTC-USDT from tick size 0.1 and order step 0.00001.
    /// </summary>
    private static readonly Instrument BtcSpot = new("KuCoin", "BTC-USDT", MarketType.Spot, 1, 5, "BTC", "USDT");
    /// <summary>
    /// The 0.001 contract size turns coin quantities into contract counts in the order tests: 0.005
    /// is sent as size "5" and 0.002 as "2".
    /// </summary>
    private static readonly Instrument XbtFutures = new("KuCoin", "XBTUSDTM", MarketType.Futures, 1, 0, "BTC", "USDT", false, 0.001m);

    /// <summary>
    /// Wraps data in the success envelope with code "200000"; refusals such as the
    /// insufficient-balance answer are written out with their own code instead.
    /// </summary>
    private static string Ok(string data) => "{\"code\":\"200000\",\"data\":" + data + "}";

    /// <summary>The composition with every endpoint on <see cref="Server"/>, except the futures REST host on <see cref="Futures"/>.</summary>
    private sealed class KuCoinHost : IAsyncDisposable
    {
        /// <summary>
        /// Two servers are started because futures REST calls go to their own host, while
        /// everything else, the sockets included, shares the first.
        /// </summary>
        public KuCoinHost()
        {
            Server = new LoopbackServer().Start();
            Futures = new LoopbackServer().Start();
            // Every endpoint name ExchangeEndpoints knows is pointed at the main server: names
            // ending in "ws", in any case, get its WebSocket base URL and the rest get its HTTP
            // base URL.
            var overrides = new ExchangeEndpoints().All.Keys.ToDictionary(name => name,
                name => name.EndsWith("ws", StringComparison.OrdinalIgnoreCase) ? Server.WsBaseUrl : Server.BaseUrl, StringComparer.OrdinalIgnoreCase);
            // Spot and futures sockets get separate paths on the same server, so a rule registered
            // on "/spot" or "/futures" only answers that market.
            overrides["kucoin.spot.ws"] = Server.WsBaseUrl + "/spot";
            overrides["kucoin.futures.ws"] = Server.WsBaseUrl + "/futures";
            // Only the futures REST name moves to the second server; the futures socket stays on
            // the main server under "/futures".
            overrides["kucoin.futures.rest"] = Futures.BaseUrl;
            Composition = new Composition(new ExchangeEndpoints(overrides), _ => { });
        }

        public LoopbackServer Server { get; }
        public LoopbackServer Futures { get; }
        public Composition Composition { get; }

        public T Get<T>() where T : notnull => Composition.Services.GetRequiredService<T>();

        /// <summary>
        /// The composition is disposed first, so its connections close while both servers are still
        /// running.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Composition.DisposeAsync();
            await Server.DisposeAsync();
            await Futures.DisposeAsync();
        }
    }

    /// <summary>
    /// Stored through the composition's own credential storage; the signature checks in later tests
    /// rely on these exact values.
    /// </summary>
    private static async Task SaveCredentials(KuCoinHost host) =>
        await host.Get<ICredentialStorage>().Save(new KuCoinCredentials("KuCoin", Key, Secret, Passphrase));

    /// <summary>With the keys saved: the composition started and the spot private socket up (orders wait for one).</summary>
    private static async Task PrivateStreamUp(KuCoinHost host)
    {
        // The bullet-private answer hands out token "tkn" and an instance server on this server's
        // "/private" path, where the private socket is then opened.
        host.Server.AddHttpRoute("POST", "/api/v1/bullet-private", Ok("{\"token\":\"tkn\",\"instanceServers\":[{\"endpoint\":\"" + host.Server.WsBaseUrl + "/private\",\"protocol\":\"websocket\",\"encrypt\":false,\"pingInterval\":18000,\"pingTimeout\":10000}]}"));
        // With neither WhenEquals nor WhenContains set, the rule fires on connect, so each client
        // on "/private" is greeted with a welcome frame.
        host.Server.AddWebSocketRule("/private", new WsRule { Frames = { WsFrame.OfText("{\"id\":\"w1\",\"type\":\"welcome\"}") } });
        await host.Composition.StartWithPrivateStream("KuCoin");
    }

    /// <summary>KC-API-SIGN = base64(HMAC-SHA256(timestamp + method + path?query + body)); the passphrase is signed too (key version 3).</summary>
    private static void AssertSigned(RecordedRequest request)
    {
        // Rebuilds the signed path as the server recorded it, adding "?" and the query only when
        // one exists: "/api/v1/position" with "symbol=XBTUSDTM" gives
        // "/api/v1/position?symbol=XBTUSDTM".
        var pathAndQuery = request.Path + (request.Query.Length > 0 ? "?" + request.Query : "");
        Assert.Equal(Key, request.Headers["KC-API-KEY"]);
        // The timestamp is read from the request's own header, so the expected signature does not
        // depend on the test's clock.
        Assert.Equal(ConnectorTestKit.HmacSha256Base64(Secret, request.Headers["KC-API-TIMESTAMP"] + request.Method + pathAndQuery + request.Body), request.Headers["KC-API-SIGN"]);
        // The passphrase header must carry an HMAC of the passphrase under the secret, not the
        // passphrase itself.
        Assert.Equal(ConnectorTestKit.HmacSha256Base64(Secret, Passphrase), request.Headers["KC-API-PASSPHRASE"]);
        Assert.Equal("3", request.Headers["KC-API-KEY-VERSION"]);
    }

    private static void AddInstruments(LoopbackServer server)
    {
        // One day ahead in milliseconds (86400000 ms is 24 h). NEW-USDT starts trading then and so
        // is upcoming, while the futures contract starts two days earlier, one day in the past.
        var start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 86400000;
        // The spot and futures lists share one path and are told apart only by the tradeType
        // query; BTC-USDT has no tradingStartTime, and NEW-USDT has the future one.
        server.AddHttpRoute("GET", "/api/ua/v2/market/instrument", Ok("{\"list\":[{\"symbol\":\"BTC-USDT\",\"baseCurrency\":\"BTC\",\"quoteCurrency\":\"USDT\",\"tickSize\":\"0.1\",\"baseOrderStep\":\"0.00001\",\"quoteOrderStep\":\"0.01\",\"tradingStatus\":\"TradingEnabled\",\"minBaseOrderSize\":\"0.00001\",\"minFunds\":\"0.1\"}," +
            "{\"symbol\":\"NEW-USDT\",\"baseCurrency\":\"NEW\",\"quoteCurrency\":\"USDT\",\"tickSize\":\"0.0001\",\"baseOrderStep\":\"1\",\"tradingStatus\":\"TradingEnabled\",\"tradingStartTime\":" + start + "}]}"), query: "tradeType=SPOT");
        // XBTUSDTM has lot size 1 and unit size 0.001, which the tests expect back as quantity
        // precision 0 and contract size 0.001.
        server.AddHttpRoute("GET", "/api/ua/v2/market/instrument", Ok("{\"list\":[{\"symbol\":\"XBTUSDTM\",\"baseCurrency\":\"XBT\",\"quoteCurrency\":\"USDT\",\"settlementCurrency\":\"USDT\",\"contractType\":\"0\",\"isInverse\":false,\"tickSize\":\"0.1\",\"lotSize\":\"1\",\"unitSize\":\"0.001\",\"tradingStatus\":\"Open\",\"marketStage\":\"NORMAL\",\"tradingStartTime\":" + (start - 2 * 86400000) + "}]}"), query: "tradeType=FUTURES");
    }

    /// <summary>
    /// Spot instruments come from Execute and futures only from ExecuteAll; afterwards the cache
    /// must also hold NEW-USDT, which does not trade yet.
    /// </summary>
    [Fact]
    public async Task Instruments_of_both_markets_with_precisions_and_contract_size()
    {
        await using var host = new KuCoinHost();
        AddInstruments(host.Server);
        var useCase = host.Get<GetInstrumentsUseCase>();

        var spot = await useCase.Execute("KuCoin", MarketType.Spot);
        var all = await useCase.ExecuteAll("KuCoin");

        var btc = spot.Single(i => i.Symbol.Value == "BTC-USDT");
        Assert.Equal((1, 5, "BTC", "USDT"), (btc.PricePrecision, btc.QuantityPrecision, btc.BaseAsset, btc.QuoteAsset));
        // XBT is KuCoin's name for BTC; the contract is 0.001 BTC.
        var xbt = all.Single(i => i.MarketType == MarketType.Futures && i.Symbol.Value == "XBTUSDTM");
        Assert.Equal(("BTC", 0.001m, 0), (xbt.BaseAsset, xbt.ContractSize, xbt.QuantityPrecision));
        Assert.NotNull(useCase.TryFindCached("KuCoin", "NEW-USDT", MarketType.Spot));
    }

    [Fact]
    public async Task Spot_trades_reach_the_subscriber()
    {
        await using var host = new KuCoinHost();
        // The trade frame is sent only after the client's subscribe message names the trade
        // channel, so receiving it proves the subscription went out.
        host.Server.AddWebSocketRule("/spot", new WsRule { WhenContains = "\"channel\":\"trade\"",
            Frames = { WsFrame.OfText("{\"T\":\"trade\",\"d\":{\"s\":\"BTC-USDT\",\"p\":\"50000.5\",\"q\":\"0.01\",\"S\":\"sell\",\"t\":1700000000123,\"i\":\"42\"}}") } });
        var trades = new ConnectorTestKit.Collector<Trade>();

        using var subscription = host.Get<SubscribeToTradesUseCase>().Execute(BtcSpot, "s1", trades.Add);

        var trade = await trades.WaitFor(_ => true);
        // String fields become decimals; "S":"sell" gives TradeSide.Sell and "i":"42" the
        // aggregate trade id 42.
        Assert.Equal((50000.5m, 0.01m, TradeSide.Sell, 42L), (trade.Price.Value, trade.Quantity.Value, trade.Side, trade.AggregateTradeId));
    }

    /// <summary>
    /// Plays a depth-50 snapshot ending at sequence 10, then increments that must continue it; "O"
    /// is the first and "C" the last sequence number an increment covers.
    /// </summary>
    [Fact]
    public async Task Order_book_merges_increments_into_the_snapshot_drops_the_snapshot_channel_and_resyncs_on_a_gap()
    {
        await using var host = new KuCoinHost();
        host.Server.AddWebSocketRule("/spot", new WsRule { WhenContains = "\"depth\":\"50\"",
            Frames = { WsFrame.OfText("{\"T\":\"obu\",\"dp\":\"50\",\"d\":{\"s\":\"BTC-USDT\",\"b\":[[\"100\",\"1\"],[\"99\",\"2\"]],\"a\":[[\"101\",\"1\"],[\"102\",\"3\"]],\"M\":1700000000000,\"C\":10}}") } });
        var books = new ConnectorTestKit.Collector<OrderBookUpdate>();

        using var subscription = host.Get<SubscribeToOrderBookUseCase>().Execute(BtcSpot, "s1", books.Add);
        await books.WaitFor(_ => true);
        // The increment is sent only once the client has subscribed to it; sent earlier, it would
        // reach no listener.
        await host.Server.WaitForMessageAsync(m => m.Text.Contains("increment@10ms") && m.Text.Contains("SUBSCRIBE"), ConnectorTestKit.Timeout);
        // Covers sequence 11 alone, right after the snapshot's 10. Bid 100 with quantity 0 removes
        // that level, bid 99.5 is added with 4, and ask 101 changes from 1 to 2.
        await host.Server.SendAsync("/spot", "{\"T\":\"obu\",\"dp\":\"increment@10ms\",\"d\":{\"s\":\"BTC-USDT\",\"O\":11,\"C\":11,\"b\":[[\"100\",\"0\"],[\"99.5\",\"4\"]],\"a\":[[\"101\",\"2\"]],\"M\":1700000000100}}");

        var merged = await books.WaitFor(b => b.Bids.Any(l => l.Price.Value == 99.5m));
        // Bid 100 is gone and 99.5:4 sits ahead of 99:2; the asks keep 102:3 and now hold 101:2.
        Assert.Equal("99.5:4 99:2", string.Join(" ", merged.Bids.Select(l => l.Price.Value + ":" + l.Quantity.Value)));
        Assert.Equal("102:3 101:2", string.Join(" ", merged.Asks.Select(l => l.Price.Value + ":" + l.Quantity.Value)));
        // Once an increment has been merged, the client must drop the depth-50 snapshot channel.
        await host.Server.WaitForMessageAsync(m => m.Text.Contains("UNSUBSCRIBE") && m.Text.Contains("\"depth\":\"50\""), ConnectorTestKit.Timeout);

        // The next increment must start at 12: one starting at 20 is a gap, and the snapshot is taken again.
        host.Server.ClearRecords();
        // Records were cleared just before, so any SUBSCRIBE seen next was sent after this
        // increment, which starts at 20 instead of 12.
        await host.Server.SendAsync("/spot", "{\"T\":\"obu\",\"dp\":\"increment@10ms\",\"d\":{\"s\":\"BTC-USDT\",\"O\":20,\"C\":21,\"b\":[[\"98\",\"1\"]],\"a\":[],\"M\":1700000000200}}");
        // Matching "SUBSCRIBE" together with its quotes keeps an "UNSUBSCRIBE" message from
        // matching, because there the letter N comes before SUBSCRIBE.
        await host.Server.WaitForMessageAsync(m => m.Text.Contains("\"SUBSCRIBE\"") && m.Text.Contains("\"depth\":\"50\""), ConnectorTestKit.Timeout);
        // The gapped increment's bid at 98 must never reach a subscriber.
        Assert.DoesNotContain(books.Items, b => b.Bids.Any(l => l.Price.Value == 98m));
    }

    [Fact]
    public async Task Chart_loads_history_and_follows_the_kline_stream_and_recent_trades()
    {
        await using var host = new KuCoinHost();
        // Both the kline and trade routes answer only for tradeType=SPOT, the market of BtcSpot.
        host.Server.AddHttpRoute("GET", "/api/ua/v2/market/kline", Ok("{\"list\":[[1700000000,\"1\",\"2\",\"0.5\",\"1.5\",\"10\",\"15\"],[1700000060,\"1.5\",\"2.5\",\"1\",\"2\",\"20\",\"40\"]]}"), query: "tradeType=SPOT");
        host.Server.AddHttpRoute("GET", "/api/ua/v2/market/trade", Ok("{\"list\":[{\"tradeId\":\"9\",\"price\":\"100.5\",\"size\":\"0.2\",\"side\":\"sell\",\"ts\":1700000000123000000}]}"), query: "tradeType=SPOT");
        // The live candle opens at the current minute: seconds are integer-divided by 60 and
        // multiplied back, so 1700000059 becomes 1700000040.
        host.Server.AddWebSocketRule("/spot", new WsRule { WhenContains = "\"channel\":\"kline\"",
            Frames = { WsFrame.OfText("{\"T\":\"kline\",\"d\":{\"s\":\"BTC-USDT\",\"i\":\"1min\",\"O\":" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60 * 60 + ",\"o\":1,\"h\":2,\"l\":0.5,\"c\":1.5,\"v\":20,\"a\":30}}") } });
        var chart = host.Get<ChartDataUseCase>();

        var history = await chart.LoadHistory(BtcSpot, ChartTimeFrame.OneMinute, limit: 100);
        // Accepts only a candle that is still open and closes at 1.5, as the kline frame's candle
        // does.
        var live = await ConnectorTestKit.First(chart.SubscribeRealtime(BtcSpot, ChartTimeFrame.OneMinute), c => !c.IsClosed && c.Close == 1.5m);
        // The trade's ts is in nanoseconds: 1700000000123000000 ns is the 1700000000123 ms the
        // assertion reads back.
        var recent = await host.Get<IRecentTradesRestServiceFactory>().GetService("KuCoin", MarketType.Spot)!.GetRecentTrades(new Symbol("BTC-USDT"), 10);

        Assert.Equal(2, history.Length);
        Assert.Equal((1700000000L, 2m, 10m), (history[0].OpenTime, history[1].Close, history[1].Volume));
        Assert.Equal(2m, live.High);
        Assert.Equal((100.5m, 1700000000123L), (recent.Single().Price.Value, recent.Single().TradeTime.ToUnixTimeMilliseconds()));
    }

    [Fact]
    public async Task Screener_rows_with_change_percent_and_funding_and_the_ticker_stream()
    {
        await using var host = new KuCoinHost();
        AddInstruments(host.Server);
        // The spot ticker gives open and priceChange, from which the percent is derived, while the
        // futures ticker gives priceChangePercent directly.
        host.Server.AddHttpRoute("GET", "/api/ua/v2/market/ticker", Ok("{\"list\":[{\"symbol\":\"BTC-USDT\",\"lastPrice\":\"100\",\"high\":\"110\",\"low\":\"90\",\"bestAskPrice\":\"101\",\"bestBidPrice\":\"99\",\"quoteVolume\":\"2000\",\"open\":\"95\",\"priceChange\":\"5\"}]}"), query: "tradeType=SPOT");
        host.Server.AddHttpRoute("GET", "/api/ua/v2/market/ticker", Ok("{\"list\":[{\"symbol\":\"XBTUSDTM\",\"lastPrice\":\"50000\",\"high\":\"51000\",\"low\":\"49000\",\"bestAskPrice\":\"50001\",\"bestBidPrice\":\"49999\",\"quoteVolume\":\"1000000\",\"priceChangePercent\":\"0.02\"}]}"), query: "tradeType=FUTURES");
        // Rate 0.0001 and granularity 28800000 ms feed the futures ticker's FundingRate and
        // FundingIntervalHours.
        host.Server.AddHttpRoute("GET", "/api/ua/v2/market/funding-rate", Ok("{\"list\":[{\"symbol\":\"XBTUSDTM\",\"nextFundingRate\":\"0.0001\",\"fundingTime\":1700028800000,\"currentGranularity\":28800000}]}"));

        // Both markets are requested together, with no filter and no sort fields.
        var rows = await host.Get<ScreenerUseCase>().Execute(
            new[] { ("KuCoin", MarketType.Spot), ("KuCoin", MarketType.Futures) }, null, Array.Empty<(ScreenerSortField, bool)>());
        var futuresTicker = (await host.Get<ITickerServiceFactory>().GetService("KuCoin", MarketType.Futures)!.GetTickers()).Single();

        // Spot change = priceChange / open: 5 / 95 %; futures passes priceChangePercent through; quote volume is halved.
        var spot = rows.Single(r => r.MarketType == MarketType.Spot).Ticker;
        // 5 / 95 × 100 = 5.26315…, which rounds to 5.2632 at four places; quote volume 2000 is
        // expected as 1000.
        Assert.Equal((5.2632m, 1000m, "USDT"), (Math.Round(spot.PriceChangePercent, 4), spot.QuoteVolume, spot.QuoteAsset));
        Assert.Equal(0.02m, rows.Single(r => r.MarketType == MarketType.Futures).Ticker.PriceChangePercent);
        // The rate comes back multiplied by 100 (0.0001 becomes 0.01), and the interval comes back
        // in hours (28800000 ms / 3600000 = 8).
        Assert.Equal((0.01m, 8), (futuresTicker.FundingRate, futuresTicker.FundingIntervalHours));

        var stream = host.Get<ITickerStreamServiceFactory>().GetService("KuCoin", MarketType.Spot)!;
        // First subscribes at once, before RegisterSubscriber and Update, so the first ticker
        // cannot slip past; SelectMany flattens each emitted batch into single tickers.
        var ticker = ConnectorTestKit.First(stream.Stream.SelectMany(t => t));
        using var subscriber = stream.RegisterSubscriber();
        // The subscriber's symbol list is set only here, after the wait has been armed.
        subscriber.Update(new[] { "BTC-USDT" });
        Assert.Equal(100m, (await ticker).LastPrice);
    }

    /// <summary>
    /// Watches an instrument flagged as pre-launch, with a deadline five seconds out. The served
    /// list already shows XBTUSDTM trading since a day ago, and the test expects it back as a
    /// listed contract.
    /// </summary>
    [Fact]
    public async Task Pre_launch_monitor_emits_the_listed_contract()
    {
        await using var host = new KuCoinHost();
        AddInstruments(host.Server);
        var upcoming = new Instrument("KuCoin", "XBTUSDTM", MarketType.Futures, 1, 0, "BTC", "USDT", true);

        var listed = await ConnectorTestKit.First(host.Get<MonitorUpcomingInstrumentUseCase>().Execute(upcoming, DateTime.UtcNow.AddSeconds(5)));

        // The emitted instrument must carry the list's 0.001 contract size and no longer be
        // flagged as pre-launch.
        Assert.Equal(("XBTUSDTM", 0.001m, false), (listed.Symbol.Value, listed.ContractSize, listed.IsPreLaunch));
    }

    [Fact]
    public async Task Listings_are_seeded_from_the_instrument_lists()
    {
        await using var host = new KuCoinHost();
        AddInstruments(host.Server);
        // An empty announcement list leaves the instrument lists as the only source of listings.
        host.Server.AddHttpRoute("GET", "/api/ua/v2/market/announcement", Ok("{\"items\":[]}"));

        await host.Get<ListingsCoordinator>().StartAsync(CancellationToken.None);
        var listings = await host.Get<GetListingsUseCase>().Execute(new ListingFilter { Exchanges = new[] { "KuCoin" } }, CancellationToken.None);

        // NEW-USDT starts trading a day from now, so it is Upcoming, and XBTUSDTM started a day
        // ago, so it is Live. BTC-USDT has no start time and must not be listed at all.
        Assert.Equal(ListingStatus.Upcoming, listings.Single(l => l.Symbol.Value == "NEW-USDT" && l.MarketType == MarketType.Spot).Status);
        Assert.Equal(ListingStatus.Live, listings.Single(l => l.Symbol.Value == "XBTUSDTM" && l.MarketType == MarketType.Futures).Status);
        Assert.DoesNotContain(listings, l => l.Symbol.Value == "BTC-USDT");
    }

    [Fact]
    public async Task Futures_top_of_book_feed_gives_best_bid_and_ask()
    {
        await using var host = new KuCoinHost();
        // The quote frame answers a depth-1 subscription on the futures socket path.
        host.Server.AddWebSocketRule("/futures", new WsRule { WhenContains = "\"depth\":\"1\"",
            Frames = { WsFrame.OfText("{\"T\":\"obu\",\"dp\":\"1\",\"d\":{\"s\":\"XBTUSDTM\",\"b\":[[\"49999\",\"5\"]],\"a\":[[\"50001\",\"7\"]],\"M\":1700000000000}}") } });
        var feed = host.Get<ITopOfBookFeedFactory>().GetFeed("KuCoin", MarketType.Futures)!;

        // As with the ticker stream, the wait is armed before the subscriber names its symbol.
        var quote = ConnectorTestKit.First(feed.Quotes);
        using var subscriber = feed.RegisterSubscriber();
        subscriber.Update(new[] { "XBTUSDTM" });

        // Awaiting the same task three times reads a single quote; it does not wait for three.
        Assert.Equal(("XBTUSDTM", 49999m, 50001m), ((await quote).Symbol, (await quote).Bid, (await quote).Ask));
    }

    /// <summary>
    /// Besides the order POST, the position, cross leverage and position mode routes are
    /// registered, all on the futures host; the position route matches only the XBTUSDTM query.
    /// </summary>
    private static void AddFuturesTradingRoutes(LoopbackServer futures)
    {
        futures.AddHttpRoute("GET", "/api/v1/position", Ok("{\"symbol\":\"XBTUSDTM\",\"marginMode\":\"CROSS\",\"leverage\":\"5\",\"currentQty\":0}"), query: "symbol=XBTUSDTM");
        futures.AddHttpRoute("GET", "/api/v2/getCrossUserLeverage", Ok("{\"symbol\":\"XBTUSDTM\",\"leverage\":\"5\"}"));
        futures.AddHttpRoute("GET", "/api/v2/position/getPositionMode", Ok("{\"positionMode\":0}"));
        futures.AddHttpRoute("POST", "/api/v1/orders", Ok("{\"orderId\":\"5c35c02703aa673ceec2a168\",\"clientOid\":\"x\"}"));
    }

    /// <summary>
    /// PlaceLimit returns only a bool, and the outcome arrives through SubscribeToResults, so the
    /// collector is subscribed before the order is placed.
    /// </summary>
    [Fact]
    public async Task Futures_limit_order_is_executed_on_the_futures_host_in_contracts()
    {
        await using var host = new KuCoinHost();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        AddFuturesTradingRoutes(host.Futures);
        await PrivateStreamUp(host);
        var results = new ConnectorTestKit.Collector<OrderExecutionResult>();
        using var resultSubscription = host.Get<PlaceOrderUseCase>().SubscribeToResults((_, result) => results.Add(result));

        Assert.True(host.Get<PlaceOrderUseCase>().PlaceLimit(XbtFutures, OrderSide.Buy, 49000m, 0.005m, source: OrderIntentSource.OrderBook));

        var placed = await results.WaitFor(_ => true);
        Assert.True(placed.Success, placed.ErrorMessage);
        var post = host.Futures.Requests.Last(r => r.Method == "POST" && r.Path == "/api/v1/orders");
        AssertSigned(post);
        // 0.005 BTC at 0.001 per contract is sent as size "5", together with the cross margin mode
        // that the position route reports.
        foreach (var part in new[] { "\"symbol\":\"XBTUSDTM\"", "\"side\":\"buy\"", "\"size\":\"5\"", "\"price\":\"49000\"", "\"type\":\"limit\"", "\"marginMode\":\"CROSS\"" })
            Assert.Contains(part, post.Body);
        // The placed order must be kept in the active order store under its id and symbol.
        Assert.NotNull(host.Get<IActiveOrderStore>().Get(placed.OrderId!.Value, "XBTUSDTM"));
    }

    [Fact]
    public async Task A_stop_becomes_a_conditional_market_order_marked_as_pending_stop()
    {
        await using var host = new KuCoinHost();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        AddFuturesTradingRoutes(host.Futures);
        await PrivateStreamUp(host);

        var result = await host.Get<ExecuteOrderUseCase>().Execute(new OrderIntent(XbtFutures, new Price(48000m), new Quantity(0.002m), OrderSide.Sell, OrderType.StopLoss,
            TimeInForce.GTC, OrderIntentSource.Chart, bestBidPrice: 49999m, bestAskPrice: 50001m, stopPrice: 48000m));

        Assert.True(result.Success, result.ErrorMessage);
        var post = host.Futures.Requests.Last(r => r.Method == "POST" && r.Path == "/api/v1/orders");
        // A sell stop at 48000, under the 49999 bid, must go out as a market order with stop
        // "down" and stopPrice 48000; 0.002 BTC is 2 contracts, and the client order id starts
        // with "PS".
        foreach (var part in new[] { "\"stop\":\"down\"", "\"stopPrice\":\"48000\"", "\"type\":\"market\"", "\"size\":\"2\"", "\"clientOid\":\"PS" })
            Assert.Contains(part, post.Body);
    }

    [Fact]
    public async Task An_insufficient_balance_refusal_becomes_a_failed_result_with_its_reason()
    {
        await using var host = new KuCoinHost();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        host.Futures.AddHttpRoute("GET", "/api/v1/position", Ok("{\"symbol\":\"XBTUSDTM\",\"marginMode\":\"CROSS\",\"leverage\":\"5\",\"currentQty\":0}"), query: "symbol=XBTUSDTM");
        host.Futures.AddHttpRoute("GET", "/api/v2/getCrossUserLeverage", Ok("{\"symbol\":\"XBTUSDTM\",\"leverage\":\"5\"}"));
        host.Futures.AddHttpRoute("GET", "/api/v2/position/getPositionMode", Ok("{\"positionMode\":0}"));
        // The refusal arrives with the default HTTP status 200; only the body's code 300003 and
        // its message mark it as failed.
        host.Futures.AddHttpRoute("POST", "/api/v1/orders", "{\"code\":\"300003\",\"msg\":\"Balance insufficient!\"}");
        await PrivateStreamUp(host);

        var result = await host.Get<ExecuteOrderUseCase>().Execute(new OrderIntent(XbtFutures, new Price(49000m), new Quantity(0.005m), OrderSide.Buy, OrderType.Limit, TimeInForce.GTC, OrderIntentSource.OrderBook));

        Assert.False(result.Success);
        // The failure carries a resource key, not the exchange's message text.
        Assert.Equal("Trading.Error.InsufficientFunds", result.ErrorMessage);
        // A refused order must leave nothing for KuCoin in the active order store.
        Assert.DoesNotContain(host.Get<IActiveOrderStore>().GetAll(), o => o.ExchangeId == "KuCoin");
    }

    [Fact]
    public async Task Modify_cancels_and_places_the_unfilled_rest_and_cancel_deletes()
    {
        await using var host = new KuCoinHost();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        AddFuturesTradingRoutes(host.Futures);
        const string orderId = "5c35c02703aa673ceec2a168";
        // The order as the exchange reports it: 5 contracts with 1 filled and leverage 10, values
        // the replacement body is checked against.
        host.Futures.AddHttpRoute("GET", "/api/v1/orders/" + orderId, Ok("{\"id\":\"" + orderId + "\",\"symbol\":\"XBTUSDTM\",\"type\":\"limit\",\"side\":\"buy\",\"price\":\"49000\",\"size\":5,\"filledSize\":1,\"status\":\"open\",\"isActive\":true,\"marginMode\":\"CROSS\",\"leverage\":\"10\",\"timeInForce\":\"GTC\",\"clientOid\":\"abc\"}"));
        host.Futures.AddHttpRoute("DELETE", "/api/v1/orders/" + orderId, Ok("{\"cancelledOrderIds\":[\"" + orderId + "\"]}"));
        await PrivateStreamUp(host);
        var placed = await host.Get<ExecuteOrderUseCase>().Execute(new OrderIntent(XbtFutures, new Price(49000m), new Quantity(0.005m), OrderSide.Buy, OrderType.Limit, TimeInForce.GTC, OrderIntentSource.OrderBook));

        var modified = await host.Get<ModifyOrderUseCase>().Execute("KuCoin", MarketType.Futures, "XBTUSDTM", placed.OrderId!.Value, placed.ClientOrderId!, 48500m, 0.005m, OrderSide.Buy, DateTimeOffset.UtcNow);
        // Read before the cancel below, so it is the replacement order's POST.
        var replaced = host.Futures.Requests.Last(r => r.Method == "POST" && r.Path == "/api/v1/orders");
        var cancelled = await host.Get<CancelOrderUseCase>().Execute("KuCoin", MarketType.Futures, "XBTUSDTM", placed.OrderId!.Value, placed.ClientOrderId!, DateTimeOffset.UtcNow);

        Assert.True(modified.Success, modified.ErrorMessage);
        // 5 contracts with 1 filled: the 4 left go again at the new price with the order's own leverage.
        foreach (var part in new[] { "\"size\":\"4\"", "\"price\":\"48500\"", "\"leverage\":\"10\"" })
            Assert.Contains(part, replaced.Body);
        Assert.True(cancelled.Success, cancelled.ErrorMessage);
        // The DELETE must be signed like the other calls, over its method and path.
        AssertSigned(host.Futures.Requests.Last(r => r.Method == "DELETE"));
    }

    [Fact]
    public async Task Open_orders_of_both_markets_with_the_filled_part_taken_off()
    {
        await using var host = new KuCoinHost();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        // 10 contracts with 2 filled leave 8, and 8 × 0.001 gives the 0.008 BTC remaining that
        // marks the order as partially filled.
        host.Futures.AddHttpRoute("GET", "/api/v1/orders", Ok("{\"currentPage\":1,\"pageSize\":200,\"totalNum\":1,\"totalPage\":1,\"items\":[{\"id\":\"ord-1\",\"symbol\":\"XBTUSDTM\",\"type\":\"limit\",\"side\":\"sell\",\"price\":\"52000\",\"size\":10,\"filledSize\":2,\"status\":\"open\",\"isActive\":true,\"clientOid\":\"\",\"createdAt\":1700000000000}]}"), query: "status=active");
        // The stop order must come back as a second open order, of kind StopLoss, with its stop
        // price as the price.
        host.Futures.AddHttpRoute("GET", "/api/v1/stopOrders", Ok("{\"currentPage\":1,\"totalPage\":1,\"items\":[{\"id\":\"stp-1\",\"symbol\":\"XBTUSDTM\",\"type\":\"market\",\"side\":\"sell\",\"stop\":\"down\",\"stopPrice\":\"45000\",\"size\":4,\"reduceOnly\":true,\"status\":\"open\",\"isActive\":true,\"clientOid\":\"SLabc\",\"createdAt\":1700000000000}]}"));
        // Spot open orders are read in two steps: first the symbols holding active orders, then
        // the orders of each symbol, requested by query.
        host.Server.AddHttpRoute("GET", "/api/v1/hf/orders/active/symbols", Ok("{\"symbols\":[\"BTC-USDT\"]}"));
        // Size 1.5 with dealSize 0.4 leaves 1.1 remaining.
        host.Server.AddHttpRoute("GET", "/api/v1/hf/orders/active", Ok("[{\"id\":\"sp-1\",\"symbol\":\"BTC-USDT\",\"side\":\"buy\",\"price\":\"90\",\"size\":\"1.5\",\"dealSize\":\"0.4\",\"active\":true,\"clientOid\":\"\",\"createdAt\":1700000000000}]"), query: "symbol=BTC-USDT");
        // No spot stop orders, so the spot list holds only the limit order.
        host.Server.AddHttpRoute("GET", "/api/v1/stop-order", Ok("{\"currentPage\":1,\"items\":[]}"));

        var futures = await host.Get<KuCoinClassicFuturesOpenOrdersLoader>().LoadOpenOrders();
        var spot = await host.Get<KuCoinClassicSpotOpenOrdersLoader>().LoadOpenOrders();

        // Two futures entries: the open limit order first, then the stop order.
        Assert.Equal(2, futures.Count);
        Assert.Equal((52000m, 0.008m, OrderStatus.PartiallyFilled), (futures[0].Price, futures[0].RemainingQuantity, futures[0].Status));
        Assert.Equal((ActiveOrderKind.StopLoss, 45000m), (futures[1].Kind, futures[1].Price));
        Assert.Equal((1.1m, OrderStatus.PartiallyFilled), (spot.Single().RemainingQuantity, spot.Single().Status));
    }

    /// <summary>
    /// Changing leverage posts a signed body to the cross-leverage route on the futures host, and
    /// the maximum is read from the contract detail.
    /// </summary>
    [Fact]
    public async Task Cross_leverage_is_changed_and_the_maximum_read()
    {
        await using var host = new KuCoinHost();
        await SaveCredentials(host);
        AddFuturesTradingRoutes(host.Futures);
        host.Futures.AddHttpRoute("POST", "/api/v2/changeCrossUserLeverage", Ok("true"));
        host.Futures.AddHttpRoute("GET", "/api/v1/contracts/XBTUSDTM", Ok("{\"symbol\":\"XBTUSDTM\",\"maxLeverage\":75}"));
        var useCase = host.Get<ChangeLeverageUseCase>();

        var changed = await useCase.Execute(XbtFutures, 10);

        Assert.True(changed.Success, changed.ErrorMessage);
        var request = host.Futures.Requests.Last(r => r.Path == "/api/v2/changeCrossUserLeverage");
        // The body must match exactly, with the leverage written as a string.
        Assert.Equal("{\"symbol\":\"XBTUSDTM\",\"leverage\":\"10\"}", request.Body);
        AssertSigned(request);
        Assert.Equal(75, await useCase.GetMaxLeverage(XbtFutures));
    }

    /// <summary>
    /// A rejected key must not be stored, while an accepted one must be stored after its signed
    /// account call has succeeded.
    /// </summary>
    [Fact]
    public async Task Credentials_are_validated_by_a_signed_call_and_saved_and_a_rejected_key_is_not()
    {
        await using var host = new KuCoinHost();
        var useCase = host.Get<ManageCredentialsUseCase>();
        // Cleared first, so HasCredentials reflects only what ValidateAndSave does.
        await useCase.DeleteCredentials("KuCoin");
        // Answers 401 with an error code whatever the signature, so these keys cannot pass
        // validation.
        host.Server.AddHttpRoute("GET", "/api/v1/accounts", "{\"code\":\"400003\",\"msg\":\"KC-API-KEY not exists\"}", 401);

        var rejected = await useCase.ValidateAndSave(new KuCoinCredentials("KuCoin", "bad", "bad", "bad"), MarketType.Spot);

        Assert.NotEqual(CredentialValidationResult.Success, rejected);
        Assert.False(await useCase.HasCredentials("KuCoin"));

        // A second host with its own composition, whose accounts route accepts the call.
        await using var good = new KuCoinHost();
        // The route answers only when type=trade is in the query, so validation must ask for trade
        // accounts.
        good.Server.AddHttpRoute("GET", "/api/v1/accounts", Ok("[{\"id\":\"1\",\"currency\":\"USDT\",\"type\":\"trade\",\"balance\":\"150\",\"available\":\"100\",\"holds\":\"50\"}]"), query: "type=trade");
        var accepted = await good.Get<ManageCredentialsUseCase>().ValidateAndSave(new KuCoinCredentials("KuCoin", Key, Secret, Passphrase), MarketType.Spot);

        Assert.Equal(CredentialValidationResult.Success, accepted);
        Assert.True(await good.Get<ManageCredentialsUseCase>().HasCredentials("KuCoin"));
        AssertSigned(good.Server.Requests.Last(r => r.Path == "/api/v1/accounts"));
    }

    [Fact]
    public async Task Balances_of_spot_and_futures()
    {
        await using var host = new KuCoinHost();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        // BTC's all-zero balance must be left out, which the single-balance assertion checks.
        host.Server.AddHttpRoute("GET", "/api/v1/accounts", Ok("[{\"id\":\"1\",\"currency\":\"USDT\",\"type\":\"trade\",\"balance\":\"150\",\"available\":\"100\",\"holds\":\"50\"},{\"id\":\"2\",\"currency\":\"BTC\",\"type\":\"trade\",\"balance\":\"0\",\"available\":\"0\",\"holds\":\"0\"}]"), query: "type=trade");
        // Total is expected from marginBalance 1000, not from accountEquity 1010.
        host.Futures.AddHttpRoute("GET", "/api/v1/account-overview", Ok("{\"accountEquity\":\"1010\",\"unrealisedPNL\":\"10\",\"marginBalance\":\"1000\",\"positionMargin\":\"100\",\"orderMargin\":\"20\",\"frozenFunds\":\"0\",\"availableBalance\":\"880\",\"currency\":\"USDT\"}"), query: "currency=USDT");
        host.Futures.AddHttpRoute("GET", "/api/v1/positions", Ok("[{\"symbol\":\"XBTUSDTM\",\"currentQty\":3,\"avgEntryPrice\":\"50000\",\"unrealisedPnl\":\"1.5\",\"leverage\":\"5\",\"marginMode\":\"CROSS\"}]"));
        var useCase = host.Get<GetAccountInfoUseCase>();

        var spot = await useCase.Execute("KuCoin", MarketType.Spot);
        var futures = await useCase.Execute("KuCoin", MarketType.Futures);

        var usdt = Assert.Single(spot!.Balances);
        Assert.Equal(("USDT", 100m, 50m, 150m), (usdt.Asset, usdt.Free, usdt.Locked, usdt.Total));
        var margin = Assert.Single(futures!.Balances);
        // Locked = position margin + order margin.
        Assert.Equal((1000m, 120m), (margin.Total, margin.Locked));
        AssertSigned(host.Futures.Requests.Last(r => r.Path == "/api/v1/account-overview"));
    }

    [Fact]
    public async Task Private_sockets_of_both_hosts_give_execution_reports_and_balances()
    {
        await using var host = new KuCoinHost();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        // Each host hands out its own token, "tkn" for spot and "tknf" for futures, pointing at
        // its own "/private" path; the last two assertions find these tokens in the socket URLs.
        host.Server.AddHttpRoute("POST", "/api/v1/bullet-private", Ok("{\"token\":\"tkn\",\"instanceServers\":[{\"endpoint\":\"" + host.Server.WsBaseUrl + "/private\",\"protocol\":\"websocket\",\"encrypt\":false,\"pingInterval\":18000,\"pingTimeout\":10000}]}"));
        host.Futures.AddHttpRoute("POST", "/api/v1/bullet-private", Ok("{\"token\":\"tknf\",\"instanceServers\":[{\"endpoint\":\"" + host.Futures.WsBaseUrl + "/private\",\"protocol\":\"websocket\",\"encrypt\":false,\"pingInterval\":18000,\"pingTimeout\":10000}]}"));
        host.Server.AddWebSocketRule("/private", new WsRule { Frames = { WsFrame.OfText("{\"id\":\"w1\",\"type\":\"welcome\"}") } });
        host.Futures.AddWebSocketRule("/private", new WsRule { Frames = { WsFrame.OfText("{\"id\":\"w2\",\"type\":\"welcome\"}") } });
        var useCase = host.Get<SubscribeToUserDataUseCase>();
        var reports = new ConnectorTestKit.Collector<IExecutionReport>();
        var balances = new ConnectorTestKit.Collector<IAccountPositionUpdate>();

        using var reportSubscription = useCase.SubscribeExecutionReports(reports.Add);
        using var balanceSubscription = useCase.SubscribeAccountPositions(balances.Add);
        // The pushes below are sent only after all three topic subscriptions have arrived, so none
        // reaches a socket before it is subscribed.
        await host.Server.WaitForMessageAsync(m => m.Text.Contains("\"subscribe\",\"topic\":\"/spotMarket/tradeOrdersV2\""), ConnectorTestKit.Timeout);
        await host.Server.WaitForMessageAsync(m => m.Text.Contains("\"subscribe\",\"topic\":\"/account/balance\""), ConnectorTestKit.Timeout);
        await host.Futures.WaitForMessageAsync(m => m.Text.Contains("\"subscribe\",\"topic\":\"/contractMarket/tradeOrders\""), ConnectorTestKit.Timeout);
        // A partial fill, with 0.4 of 1 matched in trade 77, is expected as a Trade execution with
        // status PartiallyFilled.
        await host.Server.SendAsync("/private", "{\"type\":\"message\",\"topic\":\"/spotMarket/tradeOrdersV2\",\"subject\":\"orderChange\",\"channelType\":\"private\",\"data\":{\"symbol\":\"BTC-USDT\",\"orderType\":\"limit\",\"side\":\"buy\",\"type\":\"match\",\"orderId\":\"o-77\",\"clientOid\":\"c-77\",\"price\":\"100\",\"size\":\"1\",\"filledSize\":\"0.4\",\"remainSize\":\"0.6\",\"matchPrice\":\"100\",\"matchSize\":\"0.4\",\"tradeId\":\"77\",\"liquidity\":\"taker\",\"status\":\"match\",\"ts\":1700000000000000000,\"orderTime\":1700000000000000000}}");
        await host.Server.SendAsync("/private", "{\"type\":\"message\",\"topic\":\"/account/balance\",\"subject\":\"account.balance\",\"data\":{\"currency\":\"USDT\",\"available\":\"60\",\"hold\":\"40\",\"total\":\"100\",\"relationEvent\":\"trade.hold\",\"time\":\"1700000000000\"}}");
        // 3 filled contracts are expected back as a cumulative 0.003 BTC.
        await host.Futures.SendAsync("/private", "{\"type\":\"message\",\"topic\":\"/contractMarket/tradeOrders\",\"subject\":\"orderChange\",\"channelType\":\"private\",\"data\":{\"symbol\":\"XBTUSDTM\",\"orderType\":\"limit\",\"side\":\"sell\",\"type\":\"filled\",\"orderId\":\"f-1\",\"clientOid\":\"cf-1\",\"price\":\"51000\",\"size\":\"3\",\"filledSize\":\"3\",\"remainSize\":\"0\",\"status\":\"done\",\"ts\":1700000000000000000}}");

        var spot = await reports.WaitFor(r => r.Symbol == "BTC-USDT");
        Assert.Equal((ExecutionType.Trade, OrderStatus.PartiallyFilled, 0.4m, 77L, "c-77"), (spot.ExecutionType, spot.OrderStatus, spot.LastExecutedQuantity, spot.TradeId, spot.ClientOrderId));
        var futures = await reports.WaitFor(r => r.Symbol == "XBTUSDTM");
        Assert.Equal((OrderStatus.Filled, 0.003m, OrderSide.Sell), (futures.OrderStatus, futures.CumulativeFilledQuantity, futures.Side));
        // Available 60 and hold 40 must become Free and Locked.
        var balance = (await balances.WaitFor(_ => true)).Balances.Single();
        Assert.Equal(("USDT", 60m, 40m), (balance.Asset, balance.Free, balance.Locked));
        Assert.Contains(host.Server.Requests, r => r.Path == "/private" && r.Query.Contains("token=tkn"));
        Assert.Contains(host.Futures.Requests, r => r.Path == "/private" && r.Query.Contains("token=tknf"));
    }

    [Fact]
    public async Task Trade_history_for_the_chart_with_futures_sizes_in_coins()
    {
        await using var host = new KuCoinHost();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        // Liquidity "maker" and fee 0.01 are expected as IsMaker true and Commission 0.01.
        host.Server.AddHttpRoute("GET", "/api/v1/hf/fills", Ok("{\"items\":[{\"symbol\":\"BTC-USDT\",\"tradeId\":\"123\",\"orderId\":\"o1\",\"side\":\"buy\",\"price\":\"100\",\"size\":\"0.5\",\"fee\":\"0.01\",\"feeCurrency\":\"USDT\",\"liquidity\":\"maker\",\"createdAt\":1700000000000}],\"lastId\":123}"));
        host.Futures.AddHttpRoute("GET", "/api/v1/fills", Ok("{\"currentPage\":1,\"totalPage\":1,\"items\":[{\"symbol\":\"XBTUSDTM\",\"tradeId\":\"5\",\"orderId\":\"o2\",\"side\":\"sell\",\"price\":\"50000\",\"size\":\"2\",\"fee\":\"0.1\",\"feeCurrency\":\"USDT\",\"liquidity\":\"taker\",\"tradeTime\":1700000000000000000}]}"));
        var useCase = host.Get<GetCompletedTradesForChartUseCase>();

        var spot = await useCase.LoadFillsAndTradesSnapshot("KuCoin", MarketType.Spot, "BTC-USDT");
        var futures = await useCase.LoadFillsAndTradesSnapshot("KuCoin", MarketType.Futures, "XBTUSDTM");

        var s = Assert.Single(spot.Fills);
        Assert.Equal((123L, 0.5m, true, 0.01m), (s.TradeId, s.Quantity, s.IsMaker, s.Commission));
        var f = Assert.Single(futures.Fills);
        // 2 contracts of 0.001 BTC; the nanosecond trade time comes back in milliseconds.
        Assert.Equal((0.002m, OrderSide.Sell, 1700000000000L), (f.Quantity, f.Side, f.Time));
        AssertSigned(host.Futures.Requests.Last(r => r.Path == "/api/v1/fills"));
    }
}
