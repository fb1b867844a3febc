using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Google.Protobuf;
using StandInServer;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Listings;
using TradeSystem.Core.Screener;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Mexc.Futures.Trading;
using TradeSystem.Services.Mexc.Proto;
using TradeSystem.UseCases.Account;
using TradeSystem.UseCases.Chart;
using TradeSystem.UseCases.Exchange;
using TradeSystem.UseCases.Listings;
using TradeSystem.UseCases.Position;
using TradeSystem.UseCases.Trading;
using TradeSystem.UseCases.UserData;

namespace TradeSystem.Tests;

/// <summary>
/// MEXC (014) through the program's composition, against the stand-in: spot on the v3 API (query signed with
/// HMAC-SHA256 hex, key in X-MEXC-APIKEY), futures on a base ending in /api/v1/ (headers ApiKey, Request-Time and
/// Signature = HMAC of key + time + sorted parameters) and the JSON socket on /edge. What a hidden string keeps out of
/// 014's build (futures instruments, orders, positions and user data, spot tickers, both order-book streams) has no test.
/// </summary>
public class MexcTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private const string ApiKey = "mx-key";
    private const string Secret = "mx-secret";

    private static readonly Instrument BtcSpot = new("mexc", "BTCUSDT", MarketType.Spot, 2, 6, "BTC", "USDT");
    private static readonly Instrument BtcFutures = new("mexc", "BTC_USDT", MarketType.Futures, 1, 0, "BTC", "USDT");

    private static TestHost Host() => TestHost.Create(
        "mexc.futures.rest=/api/v1/", "mexc.futures.ws=/edge", "mexc.spot.ws=/ws", "mexc.spot.privatews=/ws");

    /// <summary>Runs <paramref name="body"/> with MEXC keys saved, and removes them afterwards (the file is shared by the run).</summary>
    private static async Task WithCredentials(TestHost host, Func<Task> body)
    {
        var storage = host.Get<ICredentialStorage>();
        await storage.Save(new ExchangeCredentials("mexc", ApiKey, Secret, new[] { MarketType.Spot, MarketType.Futures }));
        try { await body(); }
        finally { await storage.Delete("mexc"); }
    }

    private static string Hmac(string message) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(message))).ToLowerInvariant();

    /// <summary>A spot request is signed over its whole query before "&amp;signature=", and carries the key in its header.</summary>
    private static void AssertSpotSigned(RecordedRequest request)
    {
        var at = request.Query.LastIndexOf("&signature=", StringComparison.Ordinal);
        Assert.True(at > 0, request.Query);
        Assert.Equal(Hmac(request.Query[..at]), request.Query[(at + "&signature=".Length)..]);
        Assert.Equal(ApiKey, request.Headers["X-MEXC-APIKEY"]);
    }

    private static async Task<OrderExecutionResult> PlaceLimitAndWait(TestHost host, decimal price, decimal quantity)
    {
        var placeOrder = host.Get<PlaceOrderUseCase>();
        var done = new TaskCompletionSource<OrderExecutionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var results = placeOrder.SubscribeToResults((intent, result) => { if (intent.Instrument == BtcSpot) done.TrySetResult(result); });
        Assert.True(placeOrder.PlaceLimit(BtcSpot, OrderSide.Buy, price, quantity));
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    // Only symbols with status "1" that allow spot trading; price precision from quotePrecision (0 falls back to
    // quoteAssetPrecision), quantity precision from baseAssetPrecision.
    [Fact]
    public async Task Spot_instruments_keep_trading_symbols_with_their_precisions()
    {
        await using var host = Host();
        host.Server.AddHttpRoute("GET", "/api/v3/exchangeInfo", """
            {"symbols":[
              {"symbol":"ETHUSDT","status":"1","baseAsset":"ETH","quoteAsset":"USDT","isSpotTradingAllowed":true,"baseAssetPrecision":5,"quotePrecision":0,"quoteAssetPrecision":4},
              {"symbol":"BTCUSDT","status":"1","baseAsset":"BTC","quoteAsset":"USDT","isSpotTradingAllowed":true,"baseAssetPrecision":6,"quotePrecision":2,"quoteAssetPrecision":2},
              {"symbol":"OFFUSDT","status":"3","baseAsset":"OFF","quoteAsset":"USDT","isSpotTradingAllowed":true,"baseAssetPrecision":2,"quotePrecision":2},
              {"symbol":"NOSPOTUSDT","status":"1","baseAsset":"NOSPOT","quoteAsset":"USDT","isSpotTradingAllowed":false,"baseAssetPrecision":2,"quotePrecision":2}]}
            """);

        var instruments = await host.Get<GetInstrumentsUseCase>().Execute("mexc", MarketType.Spot);

        Assert.Equal(new[] { ("mexc", "BTCUSDT", 2, 6, "BTC"), ("mexc", "ETHUSDT", 4, 5, "ETH") },
            instruments.Select(i => (i.ExchangeId, i.Symbol.Value, i.PricePrecision, i.QuantityPrecision, i.BaseAsset)));
    }

    // Spot history from /api/v3/klines (open time in ms turned into seconds); futures history from the contract
    // kline path under the /api/v1/ base, with its start time sent in seconds and Min1 as the interval.
    [Fact]
    public async Task Chart_history_loads_spot_and_futures_candles()
    {
        await using var host = Host();
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/api/v3/klines", Query = "symbol=BTCUSDT&interval=1m",
            Body = """[[1700000000000,"100.5","110","90","105","12.5",1700000059999,"1300"]]""" });
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/api/v1/contract/kline/BTC_USDT", Query = "interval=Min1&start=1700000000",
            Body = """{"success":true,"code":0,"data":{"time":[1700000000,1700000060],"open":[1,2],"close":[1.5,2.5],"high":[2,3],"low":[0.5,1.5],"vol":[10,20]}}""" });
        var chart = host.Get<ChartDataUseCase>();

        var spot = await chart.LoadHistory(BtcSpot, ChartTimeFrame.OneMinute, limit: 1);
        var futures = await chart.LoadHistory(BtcFutures, ChartTimeFrame.OneMinute, startTime: 1700000000000, limit: 2);

        var s = Assert.Single(spot);
        Assert.Equal((1700000000L, 100.5m, 110m, 90m, 105m, 12.5m, true), (s.OpenTime, s.Open, s.High, s.Low, s.Close, s.Volume, s.IsClosed));
        Assert.Equal(new[] { (1700000000L, 1.5m, 10m), (1700000060L, 2.5m, 20m) }, futures.Select(c => (c.OpenTime, c.Close, c.Volume)));
    }

    // The futures 24h tickers ("contract/ticker" under the /api/v1/ base): riseFallRate is a fraction, shown in percent.
    [Fact]
    public async Task Futures_tickers_give_the_change_in_percent()
    {
        await using var host = Host();
        host.Server.AddHttpRoute("GET", "/api/v1/contract/ticker", """{"success":true,"code":0,"data":[{"symbol":"BTC_USDT","lastPrice":50000.5,"riseFallRate":0.0123,"amount24":1000000,"volume24":20,"high24Price":51000,"lower24Price":49000,"bid1":50000,"ask1":50001},{"lastPrice":1}]}""");

        var tickers = await host.Get<ITickerServiceFactory>().GetService("mexc", MarketType.Futures)!.GetTickers();

        var t = Assert.Single(tickers);
        Assert.Equal(("BTC_USDT", 50000.5m, 1.23m, 1000000m, 50000m, 50001m), (t.Symbol, t.LastPrice, t.PriceChangePercent, t.QuoteVolume, t.BidPrice, t.AskPrice));
    }

    // The screener's futures ticker and kline streams: one sub frame per stream; a kline push of another interval
    // has its own stream key and does not reach the Min1 subscriber.
    [Fact]
    public async Task Futures_ticker_and_kline_streams_feed_the_screener()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/edge");
        var tickerStream = host.Get<ITickerStreamServiceFactory>().GetService("mexc", MarketType.Futures)!;
        var klineStream = host.Get<IKlineStreamServiceFactory>().GetService("mexc", MarketType.Futures)!;
        var ticker = tickerStream.Stream.Where(l => l.Count > 0).FirstAsync().Timeout(Wait).ToTask();
        var kline = klineStream.Stream.FirstAsync().Timeout(Wait).ToTask();

        using var tickerRegistration = tickerStream.RegisterSubscriber();
        tickerRegistration.Update(new[] { "BTC_USDT" });
        using var klineRegistration = klineStream.RegisterSubscriber();
        klineRegistration.Update(new[] { ("BTC_USDT", ScreenerTimeFrame.M1) });
        await host.Server.WaitForMessageAsync(m => m.Text == """{"method":"sub.ticker","param":{"symbol":"BTC_USDT"}}""", Wait);
        await host.Server.WaitForMessageAsync(m => m.Text == """{"method":"sub.kline","param":{"symbol":"BTC_USDT","interval":"Min1"}}""", Wait);

        await host.Server.SendAsync("/edge", """{"channel":"push.ticker","data":{"symbol":"BTC_USDT","lastPrice":50010,"riseFallRate":0.01,"amount24":123,"high24Price":51000,"lower24Price":49000,"bid1":50009,"ask1":50011},"symbol":"BTC_USDT","ts":1700000000000}""");
        await host.Server.SendAsync("/edge", """{"channel":"push.kline","data":{"a":5,"c":99,"h":100,"interval":"Min5","l":98,"o":99,"q":1,"symbol":"BTC_USDT","t":1700000000},"symbol":"BTC_USDT","ts":1700000000050}""");
        await host.Server.SendAsync("/edge", """{"channel":"push.kline","data":{"a":1000,"c":101,"h":102,"interval":"Min1","l":99,"o":100,"q":10,"symbol":"BTC_USDT","t":1700000000},"symbol":"BTC_USDT","ts":1700000000100}""");

        var t = Assert.Single(await ticker);
        Assert.Equal(("BTC_USDT", 50010m, 1m, 50009m), (t.Symbol, t.LastPrice, t.PriceChangePercent, t.BidPrice));
        var k = await kline;
        Assert.Equal(("BTC_USDT", ScreenerTimeFrame.M1, 101m, 1000m), (k.Symbol, k.TimeFrame, k.ClosePrice, k.QuoteVolume));
    }

    // The screener's spot kline stream: one SUBSCRIPTION frame for the kline channel; the protobuf push is handed on
    // as the kline body's JSON, whose o/h/l/c are the prices and v the base volume (times close: quote volume).
    [Fact]
    public async Task Spot_kline_stream_reads_the_protobuf_kline_push()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/ws");
        var klineStream = host.Get<IKlineStreamServiceFactory>().GetService("mexc", MarketType.Spot)!;
        var kline = klineStream.Stream.FirstAsync().Timeout(Wait).ToTask();

        using var registration = klineStream.RegisterSubscriber();
        registration.Update(new[] { ("BTCUSDT", ScreenerTimeFrame.M1) });
        const string channel = "spot@public.kline.v3.api.pb@BTCUSDT@Min1";
        await host.Server.WaitForMessageAsync(m => m.Text == $$"""{"method":"SUBSCRIPTION","params":["{{channel}}"]}""", Wait);
        await host.Server.SendBinaryAsync("/ws", new PushDataV3ApiWrapper
        {
            Channel = channel, Symbol = "BTCUSDT", SendTime = 1700000000100,
            PublicSpotKline = new PublicSpotKlineV3Api { Interval = "Min1", WindowStart = 1700000000, OpeningPrice = "100",
                ClosingPrice = "101", HighestPrice = "102", LowestPrice = "99", Volume = "2.5", Amount = "252", WindowEnd = 1700000060 },
        }.ToByteArray());

        var k = await kline;
        Assert.Equal(("BTCUSDT", ScreenerTimeFrame.M1, 100m, 102m, 99m, 101m, 252.5m),
            (k.Symbol, k.TimeFrame, k.OpenPrice, k.HighPrice, k.LowPrice, k.ClosePrice, k.QuoteVolume));
    }

    // At start the listings coordinator seeds from the contract list (future openingTime: Upcoming; opened within
    // 30 days: Live; older or state other than 0: left out) and from spot exchangeInfo (recent firstOpenTime: Live).
    [Fact]
    public async Task Listings_are_seeded_from_the_contract_list_and_exchangeInfo_at_start()
    {
        await using var host = Host();
        var tag = "Q" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var now = DateTimeOffset.UtcNow;
        long Ms(double days) => now.AddDays(days).ToUnixTimeMilliseconds();
        host.Server.AddHttpRoute("GET", "/api/v1/contract/detail",
            $$"""{"success":true,"code":0,"data":[{"symbol":"{{tag}}NEW_USDT","baseCoin":"NEW","quoteCoin":"USDT","contractSize":1,"state":0,"openingTime":{{Ms(1)}},"createTime":{{Ms(-1)}}},"""
            + $$"""{"symbol":"{{tag}}LIVE_USDT","baseCoin":"LIVE","quoteCoin":"USDT","contractSize":1,"state":0,"openingTime":0,"createTime":{{Ms(-1)}}},"""
            + $$"""{"symbol":"{{tag}}OLD_USDT","baseCoin":"OLD","quoteCoin":"USDT","contractSize":1,"state":0,"openingTime":0,"createTime":{{Ms(-40)}}},"""
            + $$"""{"symbol":"{{tag}}HALT_USDT","baseCoin":"HALT","quoteCoin":"USDT","contractSize":1,"state":1,"openingTime":0,"createTime":{{Ms(-1)}}}]}""");
        host.Server.AddHttpRoute("GET", "/api/v3/exchangeInfo",
            $$"""{"symbols":[{"symbol":"{{tag}}SPOTUSDT","status":"1","baseAsset":"SPOT","quoteAsset":"USDT","isSpotTradingAllowed":true,"firstOpenTime":{{Ms(-2)}}},"""
            + $$"""{"symbol":"{{tag}}AGEDUSDT","status":"1","baseAsset":"AGED","quoteAsset":"USDT","isSpotTradingAllowed":true,"firstOpenTime":{{Ms(-40)}}}]}""");

        await host.Composition.StartAsync();
        var listings = await host.Get<GetListingsUseCase>().Execute(
            new ListingFilter { Exchanges = new[] { "mexc" }, SymbolContains = tag }, CancellationToken.None);
        await host.Composition.StopAsync();

        Assert.Equal(new[] { $"{tag}LIVE_USDT/Futures/Live", $"{tag}NEW_USDT/Futures/Upcoming", $"{tag}SPOTUSDT/Spot/Live" },
            listings.Select(l => $"{l.Symbol.Value}/{l.MarketType}/{l.Status}").OrderBy(x => x, StringComparer.Ordinal));
    }

    // Error path: an exchangeInfo answer without its symbols array is a failed load, so the spot listings stored
    // before stay rather than being removed as gone.
    [Fact]
    public async Task ExchangeInfo_without_symbols_keeps_the_stored_spot_listings()
    {
        var tag = "Q" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
        var opened = DateTimeOffset.UtcNow.AddDays(-2).ToUnixTimeMilliseconds();
        await using (var first = Host())
        {
            first.Server.AddHttpRoute("GET", "/api/v3/exchangeInfo",
                $$"""{"symbols":[{"symbol":"{{tag}}SPOTUSDT","status":"1","baseAsset":"SPOT","quoteAsset":"USDT","isSpotTradingAllowed":true,"firstOpenTime":{{opened}}}]}""");
            await first.Composition.StartAsync();
            await first.Composition.StopAsync();
        }

        await using var host = Host();
        host.Server.AddHttpRoute("GET", "/api/v3/exchangeInfo", """{"code":10001,"msg":"busy"}""");
        await host.Composition.StartAsync();
        var listings = await host.Get<GetListingsUseCase>().Execute(
            new ListingFilter { Exchanges = new[] { "mexc" }, SymbolContains = tag }, CancellationToken.None);
        await host.Composition.StopAsync();

        Assert.Equal($"{tag}SPOTUSDT", Assert.Single(listings).Symbol.Value);
    }

    // The futures top of book (the flip screener's input) from push.depth.full.
    [Fact]
    public async Task Futures_top_of_book_follows_the_full_depth_channel()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/edge");
        var feed = host.Get<ITopOfBookFeedFactory>().GetFeed("mexc", MarketType.Futures)!;
        var quote = feed.Quotes.FirstAsync().Timeout(Wait).ToTask();

        using var registration = feed.RegisterSubscriber();
        registration.Update(new[] { "BTC_USDT" });
        await host.Server.WaitForMessageAsync(m => m.Text == """{"method":"sub.depth.full","param":{"symbol":"BTC_USDT"}}""", Wait);
        await host.Server.SendAsync("/edge", """{"channel":"push.depth.full","data":{"asks":[[50001,5,1],[50002,7,1]],"bids":[[50000,3,1],[49999,9,1]],"version":1},"symbol":"BTC_USDT","ts":1700000000200}""");

        var q = await quote;
        Assert.Equal(("BTC_USDT", 50000m, 3m, 50001m, 5m), (q.Symbol, q.Bid, q.BidQuantity, q.Ask, q.AskQuantity));
    }

    // A limit order from the use case is placed by the auto-execution (signed query on POST /api/v3/order);
    // the exchange's text order id comes back as a number, and cancelling by that number sends the text id again.
    [Fact]
    public async Task Spot_limit_order_is_placed_signed_and_cancelled_by_the_exchange_id()
    {
        await using var host = Host();
        host.Server.AddHttpRoute("POST", "/api/v3/order", """{"symbol":"BTCUSDT","orderId":"C02__443776347957968896088","price":"50000","origQty":"0.001","type":"LIMIT","side":"BUY","transactTime":1700000000000}""");
        host.Server.AddHttpRoute("DELETE", "/api/v3/order", """{"symbol":"BTCUSDT","orderId":"C02__443776347957968896088","status":"CANCELED"}""");
        await WithCredentials(host, async () =>
        {
            await host.Composition.StartAsync();

            var placed = await PlaceLimitAndWait(host, 50000m, 0.001m);

            Assert.True(placed.Success, placed.ErrorMessage);
            Assert.NotEqual(0, placed.OrderId);
            var post = host.Server.Requests.Single(r => r.Method == "POST" && r.Path == "/api/v3/order");
            var sent = HttpUtility.ParseQueryString(post.Query);
            Assert.Equal(("BTCUSDT", "BUY", "LIMIT", "0.001", "50000"), (sent["symbol"], sent["side"], sent["type"], sent["quantity"], sent["price"]));
            AssertSpotSigned(post);

            var cancelled = await host.Get<CancelOrderUseCase>().Execute("mexc", MarketType.Spot, "BTCUSDT", placed.OrderId!.Value, "", DateTimeOffset.UtcNow);

            Assert.True(cancelled.Success, cancelled.ErrorMessage);
            var delete = host.Server.Requests.Single(r => r.Method == "DELETE" && r.Path == "/api/v3/order");
            Assert.Equal("C02__443776347957968896088", HttpUtility.ParseQueryString(delete.Query)["orderId"]);
            AssertSpotSigned(delete);
            await host.Composition.StopAsync();
        });
    }

    // Error path: a rejection (HTTP 400 with the exchange's code) is a failed result with the mapped text.
    [Fact]
    public async Task Rejected_spot_order_is_a_failed_result_with_the_mapped_message()
    {
        await using var host = Host();
        host.Server.AddHttpRoute("POST", "/api/v3/order", """{"code":30004,"msg":"Insufficient position"}""", status: 400);
        await WithCredentials(host, async () =>
        {
            await host.Composition.StartAsync();

            var result = await PlaceLimitAndWait(host, 50000m, 0.002m);

            Assert.False(result.Success);
            Assert.Equal("Insufficient balance", result.ErrorMessage);
            await host.Composition.StopAsync();
        });
    }

    // Spot balances (signed GET /api/v3/account, zero balances left out) and futures balances (signed by headers
    // over key + time, available and frozen as free and locked).
    [Fact]
    public async Task Spot_and_futures_balances_are_read_with_signed_requests()
    {
        await using var host = Host();
        host.Server.AddHttpRoute("GET", "/api/v3/account", """{"canTrade":true,"accountType":"SPOT","balances":[{"asset":"USDT","free":"100.5","locked":"1"},{"asset":"BTC","free":"0","locked":"0"}]}""");
        host.Server.AddHttpRoute("GET", "/api/v1/private/account/assets", """{"success":true,"code":0,"data":[{"currency":"USDT","positionMargin":1,"frozenBalance":2,"availableBalance":97,"cashBalance":100,"equity":101,"unrealized":1},{"currency":"BTC","frozenBalance":0,"availableBalance":0,"equity":0}]}""");
        await WithCredentials(host, async () =>
        {
            var useCase = host.Get<GetAccountInfoUseCase>();
            var spot = await useCase.Execute("mexc", MarketType.Spot);
            var futures = await useCase.Execute("mexc", MarketType.Futures);

            var s = Assert.Single(spot!.Balances);
            Assert.Equal(("USDT", 100.5m, 1m), (s.Asset, s.Free, s.Locked));
            AssertSpotSigned(host.Server.Requests.Single(r => r.Path == "/api/v3/account"));

            var f = Assert.Single(futures!.Balances);
            Assert.Equal(("USDT", 97m, 2m), (f.Asset, f.Free, f.Locked));
            var request = host.Server.Requests.Single(r => r.Path == "/api/v1/private/account/assets");
            Assert.Equal(ApiKey, request.Headers["ApiKey"]);
            Assert.Equal(Hmac(ApiKey + request.Headers["Request-Time"]), request.Headers["Signature"]);
        });
    }

    // Futures fills come in contracts; with the contract sizes the started composition loads, they become base
    // quantities (2 and 3 contracts of 0.0001 BTC), from which the position's average price is worked back. The
    // request is signed over its parameters in sorted order.
    [Fact]
    public async Task Futures_fills_in_contracts_give_base_quantities_and_the_average_price()
    {
        await using var host = Host();
        host.Server.AddHttpRoute("GET", "/api/v1/contract/detail", """{"success":true,"code":0,"data":[{"symbol":"BTC_USDT","baseCoin":"BTC","quoteCoin":"USDT","contractSize":0.0001,"minVol":1,"volUnit":1,"maxLeverage":200,"state":0}]}""");
        host.Server.AddHttpRoute("GET", "/api/v1/private/order/list/order_deals", """
            {"success":true,"code":0,"data":[
              {"id":"2","symbol":"BTC_USDT","side":1,"vol":3,"price":110,"feeCurrency":"USDT","fee":0.1,"timestamp":1700000060000,"profit":0,"orderId":"457","taker":false},
              {"id":"1","symbol":"BTC_USDT","side":1,"vol":2,"price":100,"feeCurrency":"USDT","fee":0.1,"timestamp":1700000000000,"profit":0,"orderId":"456","taker":true}]}
            """);
        await WithCredentials(host, async () =>
        {
            await host.Composition.StartAsync();
            await ServiceTestSupport.Eventually(() => host.Get<MexcFuturesContractMetadataCache>().Count > 0, "the contract sizes to load");

            var average = await host.Get<ComputePositionAverageUseCase>().Compute("mexc", MarketType.Futures, "BTC_USDT", "BTC", AverageCostMethod.Fifo, 0.0005m);

            Assert.True(average!.IsComplete);
            Assert.Equal((106m, 0.0005m), (average.AvgPrice, average.Quantity));
            var request = host.Server.Requests.First(r => r.Path == "/api/v1/private/order/list/order_deals");
            Assert.Equal(new[] { "end_time", "page_num", "page_size", "start_time", "symbol" },
                request.Query.Split('&').Select(p => p.Split('=')[0]));
            Assert.Equal(Hmac(ApiKey + request.Headers["Request-Time"] + request.Query), request.Headers["Signature"]);
            await host.Composition.StopAsync();
        });
    }

    // The futures fill endpoint gives at most 100 fills a page, so the chart's 500 fills are read page by page until a
    // short page: 100 on page 1 and one more on page 2 give 101.
    [Fact]
    public async Task Futures_fill_history_reads_on_past_the_first_page_of_100()
    {
        await using var host = Host();
        string Fill(int id) => $$"""{"id":"{{id}}","symbol":"BTC_USDT","side":1,"vol":1,"price":100,"feeCurrency":"USDT","fee":0,"timestamp":{{1700000000000 + id}},"profit":0,"orderId":"{{id}}","taker":true}""";
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/api/v1/private/order/list/order_deals", Query = "page_num=1",
            Body = $$"""{"success":true,"code":0,"data":[{{string.Join(",", Enumerable.Range(1, 100).Select(Fill))}}]}""" });
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/api/v1/private/order/list/order_deals", Query = "page_num=2",
            Body = $$"""{"success":true,"code":0,"data":[{{Fill(101)}}]}""" });
        await WithCredentials(host, async () =>
        {
            var futures = await host.Get<GetCompletedTradesForChartUseCase>().LoadFillsAndTradesSnapshot("mexc", MarketType.Futures, "BTC_USDT");

            Assert.Equal(Enumerable.Range(1, 101).Select(id => (long)id), futures.Fills.Select(f => f.TradeId).Order());
        });
    }
}
