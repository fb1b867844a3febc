/*
 * Tests drive the exchange connectors for spot and perpetual futures through the program's service
 * composition, using an in-process test server that answers the HTTP routes and WebSocket rules
 * each test registers. Each test builds its own TestHost and registers the JSON answers and socket
 * frames it needs. It then resolves a use case or service from the host and asserts both on the
 * result and on the requests and messages the server recorded. Shared helpers build gzip frames,
 * poll for conditions until a deadline, and recompute the HMAC signature of recorded queries.
 * Tests that make signed calls start from HostWithCredentials, which saves a key pair before any
 * request is made.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using StandInServer;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Notifications;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Listings;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;
using TradeSystem.Core.Screener;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Spot.Position;
using TradeSystem.UseCases.Account;
using TradeSystem.UseCases.Chart;
using TradeSystem.UseCases.Exchange;
using TradeSystem.UseCases.Listings;
using TradeSystem.UseCases.MarketData;
using TradeSystem.UseCases.Notifications;
using TradeSystem.UseCases.Position;
using TradeSystem.UseCases.Screener;
using TradeSystem.UseCases.Trading;
using TradeSystem.UseCases.UserData;

namespace TradeSystem.Tests;

/// <summary>
/// BingX (008): spot and USDT-M perpetual through the program's composition, against the stand-in. Signed requests
/// carry timestamp and an HMAC-SHA256 of the sorted query, the key in X-BX-APIKEY; the market sockets take
/// {"reqType":"sub"} frames and push gzip frames; the private sockets are opened with ?listenKey=.
/// </summary>
public class BingXTests
{
    /// <summary>
    /// Upper bound for every wait in the file: Eventually's deadline, the Rx Timeout operators and
    /// the server's wait calls. A wrong expectation fails after about thirty seconds instead of
    /// hanging.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// HostWithCredentials saves this key pair, and AssertSigned recomputes the signature with
    /// Secret and compares the header with ApiKey, so both checks depend on these exact values.
    /// </summary>
    private const string ApiKey = "KEY1";
    private const string Secret = "SECRET1";

    /// <summary>
    /// Perpetual instrument with two price decimals and two quantity decimals. The quantity
    /// decimals drive the cuts checked in the order tests: 0.509 becomes 0.5 and 1.009 becomes 1.
    /// </summary>
    private static readonly Instrument EthFutures = new("BingX", new Symbol("ETH-USDT"), MarketType.Futures, 2, 2);
    /// <summary>
    /// Spot instrument with 2 price decimals and 6 quantity decimals, the same pair
    /// Instruments_of_both_markets expects from tickSize 0.01 and stepSize 0.000001.
    /// </summary>
    private static readonly Instrument BtcSpot = new("BingX", new Symbol("BTC-USDT"), MarketType.Spot, 2, 6);

    /// <summary>
    /// One-contract list shared by the instrument, screener, pre-launch and listings-style tests.
    /// Its precisions of 2 become the instrument's precisions, and its currency becomes the
    /// screener row's quote asset.
    /// </summary>
    private const string Contracts = """{"code":0,"msg":"","data":[{"symbol":"ETH-USDT","quantityPrecision":2,"pricePrecision":2,"currency":"USDT","asset":"ETH","status":1,"tradeMinQuantity":0.01,"tradeMinUSDT":2}]}""";

    /// <summary>
    /// Each host points the four socket endpoints at paths on its own test server: spot market
    /// data, futures market data, spot private and futures private. A rule on "/swap-market"
    /// therefore reaches only the futures market socket.
    /// </summary>
    private static TestHost Host() => TestHost.Create(
        "bingx.spot.ws=/market", "bingx.futures.ws=/swap-market", "bingx.spot.privatews=/spot-private", "bingx.futures.privatews=/swap-private");

    /// <summary>
    /// Saves the key pair in the host's credential storage before returning, so signed calls made
    /// afterwards can find it. The caller owns the returned host and disposes it with await using.
    /// </summary>
    private static async Task<TestHost> HostWithCredentials()
    {
        var host = Host();
        await host.Get<ICredentialStorage>().Save(new ExchangeCredentials("BingX", ApiKey, Secret));
        return host;
    }

    /// <summary>
    /// Socket rule that answers a subscribe frame for the given stream with the given frames, each
    /// gzip-compressed as the market sockets push them. The match is a plain substring with no
    /// spaces, so it fires only when the client writes the reqType key directly followed by the
    /// dataType key.
    /// </summary>
    private static WsRule OnSubscribe(string stream, params string[] gzipFrames) => new()
    {
        WhenContains = $"\"reqType\":\"sub\",\"dataType\":\"{stream}\"",
        Frames = gzipFrames.Select(text => new WsFrame { Text = text, Gzip = true }).ToList(),
    };

    /// <summary>
    /// Compresses text exactly as the rule frames are compressed. It is used for frames the tests
    /// push themselves with SendBinaryAsync, such as "Ping" or a fill.
    /// </summary>
    private static byte[] Gzip(string text) => new WsFrame { Text = text, Gzip = true }.ToBytes();

    /// <summary>
    /// Polls the condition every 20 ms. It returns as soon as the condition holds and throws
    /// TimeoutException once Wait has passed. The conditions read lists that callbacks fill on
    /// other threads, so callers take the list's lock inside the condition.
    /// </summary>
    private static async Task Eventually(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in time");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Renders levels as "price:quantity" joined by commas, in the order the book gives them. For
    /// example, bids 2999.5 x 4 and 2999 x 2 give "2999.5:4,2999:2", so a whole side of the book
    /// compares as one string.
    /// </summary>
    private static string Levels(IReadOnlyList<OrderBookLevel> levels) =>
        string.Join(",", levels.Select(l => $"{l.Price.Value}:{l.Quantity.Value}"));

    /// <summary>The query's signature is the HMAC-SHA256 (hex) of everything before it, and the key is in the header.</summary>
    private static void AssertSigned(RecordedRequest request)
    {
        // Takes the last "&signature=" so that the canonical part is everything before it. For
        // "symbol=X&timestamp=5&signature=ab" the canonical part is "symbol=X&timestamp=5". The at
        // > 0 check also rejects a signature sent as the first parameter, with nothing signed
        // before it.
        var at = request.Query.LastIndexOf("&signature=", StringComparison.Ordinal);
        Assert.True(at > 0, "no signature in " + request.Query);
        var canonical = request.Query[..at];
        // Recomputes HMAC-SHA256 over the canonical text with Secret as the key and formats it as
        // lowercase hex, the form the sent value is compared against.
        var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        Assert.Equal(expected, request.Query[(at + "&signature=".Length)..]);
        Assert.Equal(ApiKey, request.Headers["X-BX-APIKEY"]);
        // The timestamp must lie inside the signed part, so it cannot change without invalidating
        // the signature.
        Assert.Contains("timestamp=", canonical);
    }

    /// <summary>
    /// Parses the raw query with URL decoding, and a missing name gives null. The tuple asserts
    /// below rely on that null to prove a parameter was not sent at all.
    /// </summary>
    private static System.Collections.Specialized.NameValueCollection Query(RecordedRequest request) => HttpUtility.ParseQueryString(request.Query);

    // Spot precisions come from tickSize/stepSize and suspended symbols (status 0) are left out; futures from contracts.
    [Fact]
    public async Task Instruments_of_both_markets()
    {
        // BTC-USDT is active; OLD-USDT has status 0 and must be dropped, so Assert.Single below
        // fails if it leaks through.
        await using var host = Host();
        host.Server.AddHttpRoute("GET", "/openApi/spot/v1/common/symbols",
            """{"code":0,"msg":"","data":{"symbols":[{"symbol":"BTC-USDT","minQty":0.0001,"minNotional":5,"status":1,"tickSize":0.01,"stepSize":0.000001},{"symbol":"OLD-USDT","status":0,"tickSize":0.1,"stepSize":1}]}}""");
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/quote/contracts", Contracts);
        var useCase = host.Get<GetInstrumentsUseCase>();

        // Assert.Single on each market proves that the suspended spot symbol is left out and that
        // each market reads only its own endpoint.
        var spot = Assert.Single(await useCase.Execute("BingX", MarketType.Spot));
        var futures = Assert.Single(await useCase.Execute("BingX", MarketType.Futures));

        // Tick size 0.01 gives 2 price decimals and step 0.000001 gives 6 quantity decimals. The
        // spot row has no asset field, so the expected base asset BTC can only come from the
        // symbol.
        Assert.Equal(("BTC-USDT", 2, 6, "BTC"), (spot.Symbol.Value, spot.PricePrecision, spot.QuantityPrecision, spot.BaseAsset));
        Assert.Equal(("ETH-USDT", 2, 2, "ETH", MarketType.Futures), (futures.Symbol.Value, futures.PricePrecision, futures.QuantityPrecision, futures.BaseAsset, futures.MarketType));
    }

    // The incrDepth stream ("all" then "update" frames, gzip) gives the book, the trade stream the trades; the
    // socket answers the server's gzip "Ping" with "Pong".
    [Fact]
    public async Task Order_book_and_trades_stream_through_the_use_cases()
    {
        await using var host = Host();
        // In answer to the subscribe, the depth stream sends a full book ("all", id 10) and then
        // an update (id 11), which directly follows it.
        host.Server.AddWebSocketRule("/swap-market", OnSubscribe("ETH-USDT@incrDepth",
            """{"code":0,"dataType":"ETH-USDT@incrDepth","ts":1700000000300,"data":{"action":"all","lastUpdateId":10,"bids":[["3000","1"],["2999","2"]],"asks":[["3001","1.5"],["3002","3"]]}}""",
            """{"code":0,"dataType":"ETH-USDT@incrDepth","ts":1700000000400,"data":{"action":"update","lastUpdateId":11,"bids":[["3000","0"],["2999.5","4"]],"asks":[["3001","2"]]}}"""));
        host.Server.AddWebSocketRule("/swap-market", OnSubscribe("ETH-USDT@trade",
            """{"code":0,"dataType":"ETH-USDT@trade","data":[{"T":1700000000123,"s":"ETH-USDT","m":true,"p":"3000.5","q":"1.25"}]}"""));

        var books = new List<(long Id, string Bids, string Asks)>();
        var trades = new List<Trade>();
        // The callbacks run on the socket's thread, so each list is filled and read under its own
        // lock.
        using var book = host.Get<SubscribeToOrderBookUseCase>().Execute(EthFutures, "s1", u => { lock (books) books.Add((u.LastUpdateId, Levels(u.Bids), Levels(u.Asks))); });
        using var tape = host.Get<SubscribeToTradesUseCase>().Execute(EthFutures, "s1", t => { lock (trades) trades.Add(t); });
        // Waits for both the book with id 11 and the single trade, because the two streams arrive
        // independently.
        await Eventually(() => { lock (books) lock (trades) return books.Any(b => b.Id == 11) && trades.Count == 1; });

        // Applying update 11 to the full book removes bid 3000 (quantity 0), adds 2999.5 x 4, and
        // changes ask 3001 from 1.5 to 2. Levels 2999 and 3002 are untouched.
        Assert.Equal((11L, "2999.5:4,2999:2", "3002:3,3001:2"), books.Last());
        // A trade frame with "m":true is expected as TradeSide.Sell, and "T" in milliseconds
        // becomes the trade time.
        Assert.Equal((3000.5m, 1.25m, TradeSide.Sell, 1700000000123L), (trades[0].Price.Value, trades[0].Quantity.Value, trades[0].Side, trades[0].TradeTime.ToUnixTimeMilliseconds()));

        // The server pushes a gzip "Ping", and the client must answer with a text "Pong" on the
        // same path. WaitForMessageAsync fails after Wait if no such reply is recorded.
        await host.Server.SendBinaryAsync("/swap-market", Gzip("Ping"));
        await host.Server.WaitForMessageAsync(m => m.Path == "/swap-market" && m.Text == "Pong", Wait);
    }

    // Rule: an update whose lastUpdateId is not the previous + 1 drops the book and subscribes again, so the server
    // sends a full book ("all") that replaces it; the update after the gap is never applied.
    [Fact]
    public async Task Order_book_gap_subscribes_again_for_a_full_book()
    {
        await using var host = Host();
        // The rule answers every subscribe to the depth stream with the same full book (id 10), so
        // a second subscribe yields a second book equal to the first.
        host.Server.AddWebSocketRule("/swap-market", OnSubscribe("ETH-USDT@incrDepth",
            """{"code":0,"dataType":"ETH-USDT@incrDepth","ts":1,"data":{"action":"all","lastUpdateId":10,"bids":[["3000","1"]],"asks":[["3001","1"]]}}"""));

        var books = new List<(long Id, string Bids)>();
        using var book = host.Get<SubscribeToOrderBookUseCase>().Execute(EthFutures, "s1", u => { lock (books) books.Add((u.LastUpdateId, Levels(u.Bids))); });
        // Waits for the first full book so the gap frame arrives on an established book.
        await Eventually(() => { lock (books) return books.Count == 1; });

        // Id 13 follows 10 instead of 11, which is the gap. Its bid 2990 x 7 must never appear in
        // a delivered book.
        await host.Server.SendBinaryAsync("/swap-market", Gzip("""{"code":0,"dataType":"ETH-USDT@incrDepth","ts":2,"data":{"action":"update","lastUpdateId":13,"bids":[["2990","7"]],"asks":[]}}"""));
        // The second book is the one the server sends in answer to the new subscribe, not the
        // gapped update.
        await Eventually(() => { lock (books) return books.Count == 2; });

        // Exactly two subscribe frames are expected: the initial one and the one the gap triggers.
        Assert.Equal(2, host.Server.Messages.Count(m => m.Text.Contains("\"reqType\":\"sub\",\"dataType\":\"ETH-USDT@incrDepth\"")));
        // The last book still has id 10 and only 3000:1, which shows the book was replaced and
        // 2990 was never applied.
        Assert.Equal((10L, "3000:1"), books.Last());
    }

    // REST history of both markets (spot rows come newest first and are put in time order; times in seconds) and the
    // live kline stream of the futures.
    [Fact]
    public async Task Chart_loads_history_and_follows_the_kline_stream()
    {
        await using var host = Host();
        // The route answers only this symbol and interval. Rows are arrays, and the assert on
        // Close shows the close is the fifth element (102 for the newer row).
        host.Server.AddHttpRoute("GET", "/openApi/spot/v2/market/kline",
            """{"code":0,"msg":"","data":[[1700000060000,101,103,100,102,5.5,1700000119999,560],[1700000000000,100,102,99,101,4,1700000059999,400]]}""", query: "symbol=BTC-USDT&interval=1m");
        // Futures history rows are objects with string prices. The route matches only the
        // ETH-USDT, 1m query.
        host.Server.AddHttpRoute("GET", "/openApi/swap/v3/quote/klines",
            """{"code":0,"msg":"","data":[{"open":"3000","close":"3010","high":"3020","low":"2990","volume":"12","time":1700000000000}]}""", query: "symbol=ETH-USDT&interval=1m");
        // The live frame carries T 1700000060000 and close 3015. The test waits for a candle
        // opening at 1700000060, so this T is taken as the candle's open time.
        host.Server.AddWebSocketRule("/swap-market", OnSubscribe("ETH-USDT@kline_1m",
            """{"code":0,"dataType":"ETH-USDT@kline_1m","s":"ETH-USDT","data":[{"c":"3015","o":"3010","h":"3020","l":"3005","v":"3","T":1700000060000}]}"""));
        var chart = host.Get<ChartDataUseCase>();

        // The limits 2 and 1 match the number of rows each route returns.
        var spot = await chart.LoadHistory(BtcSpot, ChartTimeFrame.OneMinute, limit: 2);
        var futures = await chart.LoadHistory(EthFutures, ChartTimeFrame.OneMinute, limit: 1);
        var candles = new List<Candle>();
        using var live = chart.SubscribeRealtime(EthFutures, ChartTimeFrame.OneMinute).Subscribe(c => { lock (candles) candles.Add(c); });
        // Millisecond times become seconds: 1700000060000 / 1000 = 1700000060.
        await Eventually(() => { lock (candles) return candles.Any(c => c.OpenTime == 1700000060 && c.Close == 3015m); });

        // The rows arrived newest first; after ordering, the older candle (1700000000) comes
        // first.
        Assert.Equal(new[] { 1700000000L, 1700000060L }, spot.Select(c => c.OpenTime));
        // The closes follow the new order: 101 belongs to the older row and 102 to the newer one.
        Assert.Equal((101m, 102m), (spot[0].Close, spot[1].Close));
        // The single futures candle has its open time in seconds and a high of 3020 parsed from
        // the string.
        Assert.Equal((1700000000L, 3020m), (Assert.Single(futures).OpenTime, futures[0].High));
    }

    // Screener rows from the perpetual tickers joined with the contracts; the tickers carry funding in percent.
    [Fact]
    public async Task Screener_rows_from_tickers_and_contracts()
    {
        await using var host = Host();
        // The contracts are needed because screener rows join each ticker with its contract, which
        // supplies the quote asset "USDT".
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/quote/contracts", Contracts);
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/quote/ticker",
            """{"code":0,"msg":"","data":[{"symbol":"ETH-USDT","lastPrice":"3000.1","highPrice":"3100","lowPrice":"2900","quoteVolume":"555","askPrice":"3000.2","bidPrice":"3000","priceChangePercent":"-0.5"}]}""");
        // Funding comes from a separate premium-index endpoint and is matched to the ticker by
        // symbol.
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/quote/premiumIndex",
            """{"code":0,"msg":"","data":[{"symbol":"ETH-USDT","lastFundingRate":"0.0001","nextFundingTime":1700000000000}]}""");

        // Passes one source (this exchange's futures), no filter (null) and no sort fields.
        var rows = await host.Get<ScreenerUseCase>().Execute(new[] { ("BingX", MarketType.Futures) }, null, Array.Empty<(ScreenerSortField, bool)>());
        // Reads the ticker service directly, because funding is checked on the raw tickers rather
        // than on the screener row.
        var tickers = await host.Get<ITickerServiceFactory>().GetService("BingX", MarketType.Futures)!.GetTickers();

        var t = Assert.Single(rows).Ticker;
        Assert.Equal(("ETH-USDT", 3000.1m, -0.5m, 3000m, 3000.2m, 555m, "USDT"), (t.Symbol, t.LastPrice, t.PriceChangePercent, t.BidPrice, t.AskPrice, t.QuoteVolume, t.QuoteAsset));
        // lastFundingRate 0.0001 is a fraction and becomes a percentage: 0.0001 x 100 = 0.01.
        Assert.Equal(0.01m, Assert.Single(tickers).FundingRate);
    }

    // The screener's ticker stream (futures) and kline stream (spot, "1min" interval names).
    [Fact]
    public async Task Ticker_and_kline_streams_feed_the_screener()
    {
        await using var host = Host();
        // The expected values map c 3005 to the last price, q 777 to quote volume, B 3004.5 to bid
        // and A 3005.5 to ask.
        host.Server.AddWebSocketRule("/swap-market", OnSubscribe("ETH-USDT@ticker",
            """{"code":0,"dataType":"ETH-USDT@ticker","data":{"e":"24hTicker","E":1,"s":"ETH-USDT","c":"3005","h":"3100","l":"2900","q":"777","P":"0.6","A":"3005.5","B":"3004.5"}}"""));
        // The spot kline subscribe must use the "1min" name. The rule fires only for
        // "BTC-USDT@kline_1min", so a "1m" name would get no frames.
        host.Server.AddWebSocketRule("/market", OnSubscribe("BTC-USDT@kline_1min",
            """{"code":0,"dataType":"BTC-USDT@kline_1min","data":{"e":"kline","E":1,"s":"BTC-USDT","K":{"t":1700000040000,"T":1700000099999,"s":"BTC-USDT","i":"1min","o":"65000","c":"65010","h":"65020","l":"64990","v":"1.5","n":42,"q":"97500"}}}"""));
        var tickerStream = host.Get<ITickerStreamServiceFactory>().GetService("BingX", MarketType.Futures)!;
        var klineStream = host.Get<IKlineStreamServiceFactory>().GetService("BingX", MarketType.Spot)!;
        // Both first-item tasks start before the subscribers register, so the first frame cannot
        // be missed. Each task fails after Wait if nothing arrives.
        var tickers = tickerStream.Stream.FirstAsync().Timeout(Wait).ToTask();
        var kline = klineStream.Stream.FirstAsync().Timeout(Wait).ToTask();

        // Registering a subscriber and giving it a symbol set is what makes each service subscribe
        // on its socket. Both registrations are disposed when the test ends.
        using var tickerRegistration = tickerStream.RegisterSubscriber();
        tickerRegistration.Update(new[] { "ETH-USDT" });
        using var klineRegistration = klineStream.RegisterSubscriber();
        klineRegistration.Update(new[] { ("BTC-USDT", ScreenerTimeFrame.M1) });

        var t = Assert.Single(await tickers);
        Assert.Equal((3005m, 777m, 3004.5m, 3005.5m), (t.LastPrice, t.QuoteVolume, t.BidPrice, t.AskPrice));
        var k = await kline;
        // n 42 becomes the trade count, q 97500 becomes the quote volume, and the "1min" interval
        // maps back to ScreenerTimeFrame.M1.
        Assert.Equal((65010m, 97500m, 42L, ScreenerTimeFrame.M1), (k.ClosePrice, k.QuoteVolume, (long)k.TradeCount, k.TimeFrame));
    }

    // The pre-launch monitor hands on the contract once it is listed, with its precisions.
    [Fact]
    public async Task Prelaunch_monitor_emits_the_listed_contract()
    {
        await using var host = Host();
        // A rule with no frames only accepts the futures market socket, so the monitor can connect
        // without receiving data.
        host.Server.AddWebSocketRule("/swap-market");
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/quote/contracts", Contracts);

        // The watched instrument starts with precisions 0 and 0. The first emission must instead
        // carry the listed contract's values.
        var listed = await host.Get<MonitorUpcomingInstrumentUseCase>()
            .Execute(new Instrument("BingX", new Symbol("ETH-USDT"), MarketType.Futures, 0, 0), null).FirstAsync().Timeout(Wait);

        // Both 2s come from the contract's pricePrecision and quantityPrecision.
        Assert.Equal((2, 2), (listed.PricePrecision, listed.QuantityPrecision));
    }

    // At start the listings coordinator seeds the store: spot by timeOnline (past: Live, future: Upcoming, old: left
    // out), futures by launch/off time (an off time ahead is a scheduled delisting).
    [Fact]
    public async Task Listings_are_seeded_at_start()
    {
        await using var host = Host();
        // Past and future are two days before and three days after now, in milliseconds, so the
        // expected statuses hold whenever the test runs.
        var now = DateTimeOffset.UtcNow;
        var past = now.AddDays(-2).ToUnixTimeMilliseconds();
        var future = now.AddDays(3).ToUnixTimeMilliseconds();
        // With three $ an interpolation needs three braces, so the JSON's own braces stay literal.
        // SOON has status 0 but is expected as Upcoming because its online time lies ahead. OLD is
        // expected to be left out entirely.
        host.Server.AddHttpRoute("GET", "/openApi/spot/v1/common/symbols", $$$"""{"code":0,"msg":"","data":{"symbols":[{"symbol":"NEW-USDT","status":1,"timeOnline":{{{past}}}},{"symbol":"SOON-USDT","status":0,"timeOnline":{{{future}}}},{"symbol":"OLD-USDT","status":1,"timeOnline":1500000000000}]}}""");
        // NEWF launched in the past and is Live. BYE launched long ago but has an off time ahead,
        // which gives DelistScheduled.
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/quote/contracts", $$"""{"code":0,"msg":"","data":[{"symbol":"NEWF-USDT","asset":"NEWF","currency":"USDT","status":1,"launchTime":{{past}}},{"symbol":"BYE-USDT","asset":"BYE","currency":"USDT","status":1,"launchTime":1500000000000,"offTime":{{future}}}]}""");

        // The store is seeded during StartAsync, so it is read only after start, and the host is
        // stopped at the end.
        await host.Composition.StartAsync();
        var listings = await host.Get<GetListingsUseCase>().Execute(new ListingFilter { Exchanges = new[] { "BingX" } }, CancellationToken.None);

        // Entries are sorted ordinally so the comparison does not depend on the order of the
        // store.
        Assert.Equal("Futures:BYE-USDT:DelistScheduled,Futures:NEWF-USDT:Live,Spot:NEW-USDT:Live,Spot:SOON-USDT:Upcoming",
            string.Join(",", listings.Select(l => $"{l.MarketType}:{l.Symbol.Value}:{l.Status}").Order(StringComparer.Ordinal)));
        await host.Composition.StopAsync();
    }

    // The perpetual top-of-book feed from bookTicker, with the exchange's time.
    [Fact]
    public async Task Top_of_book_feed_follows_bookTicker()
    {
        await using var host = Host();
        // b/B are bid and bid size, a/A are ask and ask size. T (…499), not E (…500), is expected
        // as the exchange time.
        host.Server.AddWebSocketRule("/swap-market", OnSubscribe("ETH-USDT@bookTicker",
            """{"code":0,"dataType":"ETH-USDT@bookTicker","data":{"e":"bookTicker","u":1,"E":1700000000500,"T":1700000000499,"s":"ETH-USDT","b":"3000.1","B":"5","a":"3000.2","A":"6"}}"""));
        var feed = host.Get<ITopOfBookFeedFactory>().GetFeed("BingX", MarketType.Futures)!;
        // The first-quote task starts before registration so the first quote cannot be missed.
        var quote = feed.Quotes.FirstAsync().Timeout(Wait).ToTask();

        using var registration = feed.RegisterSubscriber();
        registration.Update(new[] { "ETH-USDT" });

        var q = await quote;
        Assert.Equal(("ETH-USDT", 3000.1m, 5m, 3000.2m, 6m, 1700000000499L), (q.Symbol, q.Bid, q.BidQuantity, q.Ask, q.AskQuantity, q.ExchangeTimeMs));
    }

    // At start the clock offset to the server is measured; a limit order from the use case is then executed by the
    // auto-execution, signed, timestamped in server time, its quantity cut to the contract's step (0.509 -> 0.5).
    [Fact]
    public async Task Limit_order_is_placed_signed_in_server_time()
    {
        await using var host = await HostWithCredentials();
        // The server clock is 60 s behind the local one. A timestamp taken from the local clock
        // would exceed server time by about 60000 and fail the range check at the end.
        var serverTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60_000;
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/server/time", $$$"""{"code":0,"msg":"","data":{"serverTime":{{{serverTime}}}}}""");
        // The account already reports one-way mode, so no switch request precedes the order.
        host.Server.AddHttpRoute("GET", "/openApi/swap/v1/positionSide/dual", """{"code":0,"msg":"","data":{"dualSidePosition":"false"}}""");
        // The order id is beyond int range, so it must be carried as a long end to end.
        host.Server.AddHttpRoute("POST", "/openApi/swap/v2/trade/order", """{"code":0,"msg":"","data":{"order":{"symbol":"ETH-USDT","orderId":1735950529123455001,"side":"SELL","positionSide":"BOTH","type":"LIMIT","clientOrderID":"cid-1","status":"NEW"}}}""");
        // Orders wait for the private socket.
        host.Server.AddHttpRoute("POST", "/openApi/user/auth/userDataStream", """{"listenKey":"LK-123"}""");
        // Both private socket paths accept a connection; they need no frames for this test.
        host.Server.AddWebSocketRule("/swap-private");
        host.Server.AddWebSocketRule("/spot-private");
        // Starting with the private stream is what lets orders go out, and the server clock offset
        // is also measured during start, before any order.
        await host.Composition.StartWithPrivateStream("BingX");
        var placeOrder = host.Get<PlaceOrderUseCase>();
        // The result callback may run on another thread; TrySetResult ignores a second result
        // instead of throwing.
        var result = new TaskCompletionSource<OrderExecutionResult>();
        using var results = placeOrder.SubscribeToResults((_, r) => result.TrySetResult(r));

        // PlaceLimit only reports whether the intent was accepted. Execution happens afterwards,
        // so the outcome is awaited through the results subscription.
        Assert.True(placeOrder.PlaceLimit(EthFutures, OrderSide.Sell, 3100m, 0.509m));
        var placed = await result.Task.WaitAsync(Wait);

        Assert.True(placed.Success, placed.ErrorMessage);
        Assert.Equal(1735950529123455001, placed.OrderId);
        var request = host.Server.Requests.Single(r => r.Method == "POST" && r.Path == "/openApi/swap/v2/trade/order");
        AssertSigned(request);
        var q = Query(request);
        // 0.509 cut to two decimals gives 0.50, sent as "0.5"; rounding would have given 0.51.
        // BOTH and GTC are the one-way position side and time in force sent with a limit order.
        Assert.Equal(("ETH-USDT", "SELL", "LIMIT", "3100", "0.5", "BOTH", "GTC"), (q["symbol"], q["side"], q["type"], q["price"], q["quantity"], q["positionSide"], q["timeInForce"]));
        // With the offset applied, timestamp minus server time is just the test's elapsed time,
        // which falls in 0 to 10000 ms. Without the offset it would be about 60000.
        Assert.InRange(long.Parse(q["timestamp"]!) - serverTime, 0, 10_000);
        await host.Composition.StopAsync();
    }

    // Rules (perpetual): an account in hedge mode is switched to one-way before the order; a closePosition stop that
    // the exchange refuses (109400) is sent again as a reduce-only stop of fixed size; an error code in an HTTP 200
    // body becomes a failed result carrying that code.
    [Fact]
    public async Task Hedge_mode_is_switched_and_a_refused_position_stop_falls_back_to_a_sized_stop()
    {
        await using var host = await HostWithCredentials();
        // GET reports hedge mode ("true"), and the POST that switches it answers "false".
        host.Server.AddHttpRoute("GET", "/openApi/swap/v1/positionSide/dual", """{"code":0,"msg":"","data":{"dualSidePosition":"true"}}""");
        host.Server.AddHttpRoute("POST", "/openApi/swap/v1/positionSide/dual", """{"code":0,"msg":"","data":{"dualSidePosition":"false"}}""");
        // Every order POST is refused with 109400, including both the closePosition stop and its
        // fallback.
        host.Server.AddHttpRoute("POST", "/openApi/swap/v2/trade/order", """{"code":109400,"msg":"closePosition not allowed","data":{}}""");
        var stop = new OrderIntentBuilder().WithInstrument(EthFutures).WithSide(OrderSide.Sell).WithType(OrderType.StopLoss)
            .WithPrice(2900m).WithStopPrice(2950m).WithQuantity(1.009m).WithSource(OrderIntentSource.Algorithm).Build();

        // Calls the futures execution service directly, so no auto-execution or private socket is
        // involved.
        var result = await host.Get<IOrderExecutionServiceFactory>().GetService("BingX", MarketType.Futures)!.Execute(stop);

        var switched = Query(host.Server.Requests.Single(r => r.Method == "POST" && r.Path == "/openApi/swap/v1/positionSide/dual"));
        // The switch request must ask for dualSidePosition=false.
        Assert.Equal("false", switched["dualSidePosition"]);
        var orders = host.Server.Requests.Where(r => r.Method == "POST" && r.Path == "/openApi/swap/v2/trade/order").Select(Query).ToList();
        // Exactly two order requests are expected, the closePosition attempt and one fallback,
        // with no further retries after the second refusal.
        Assert.Equal(2, orders.Count);
        // The first attempt closes the whole position: closePosition=true and no quantity
        // parameter.
        Assert.Equal(("STOP_MARKET", "2950", "true", null), (orders[0]["type"], orders[0]["stopPrice"], orders[0]["closePosition"], orders[0]["quantity"]));
        // The fallback drops closePosition and adds reduceOnly=true. Its quantity 1.009 is cut to
        // two decimals, giving 1.00, sent as "1".
        Assert.Equal(("STOP_MARKET", "2950", null, "1", "true"), (orders[1]["type"], orders[1]["stopPrice"], orders[1]["closePosition"], orders[1]["quantity"], orders[1]["reduceOnly"]));
        Assert.False(result.Success);
        // The code in the HTTP 200 body of the last refusal is carried into ErrorCode.
        Assert.Equal(109400, result.ErrorCode);
    }

    // Rule (spot): a market buy is sized in quote: quoteOrderQty = quantity x best ask.
    [Fact]
    public async Task Spot_market_buy_is_sized_in_quote()
    {
        await using var host = await HostWithCredentials();
        host.Server.AddHttpRoute("POST", "/openApi/spot/v1/trade/order", """{"code":0,"msg":"","data":{"symbol":"BTC-USDT","orderId":555,"transactTime":1700000000000,"price":"65000","origQty":"0.001","executedQty":"0.001","status":"FILLED","type":"MARKET","side":"BUY","clientOrderID":"scid-1"}}""");
        // Best bid 64990 and best ask 65000 are supplied so the market buy can be sized in quote.
        var buy = new OrderIntentBuilder().WithInstrument(BtcSpot).WithSide(OrderSide.Buy).WithType(OrderType.Market)
            .WithPrice(65000m).WithQuantity(0.001m).WithBestPrices(64990m, 65000m).WithSource(OrderIntentSource.Manual).Build();

        var result = await host.Get<IOrderExecutionServiceFactory>().GetService("BingX", MarketType.Spot)!.Execute(buy);

        Assert.True(result.Success, result.ErrorMessage);
        var q = Query(host.Server.Requests.Single(r => r.Path == "/openApi/spot/v1/trade/order"));
        // 0.001 x 65000 = 65 goes out as quoteOrderQty, with no quantity parameter. The ask is
        // used, since the bid would give 64.99.
        Assert.Equal(("MARKET", "BUY", "65", null), (q["type"], q["side"], q["quoteOrderQty"], q["quantity"]));
    }

    // Rule (spot): a trigger market buy is moved by cancel + place, sized in quote at the new trigger (0.002 x 61000).
    [Fact]
    public async Task Spot_trigger_market_buy_is_moved_sized_in_quote()
    {
        await using var host = await HostWithCredentials();
        // The query returns the existing trigger buy 700, with trigger 60000 and quantity 0.002,
        // nothing filled.
        host.Server.AddHttpRoute("GET", "/openApi/spot/v1/trade/query", """{"code":0,"msg":"","data":{"symbol":"BTC-USDT","orderId":700,"price":"0","stopPrice":"60000","origQty":"0.002","executedQty":"0","status":"NEW","type":"TRIGGER_MARKET","side":"BUY"}}""");
        host.Server.AddHttpRoute("POST", "/openApi/spot/v1/trade/cancel", """{"code":0,"msg":"","data":{"symbol":"BTC-USDT","orderId":700,"status":"CANCELED"}}""");
        host.Server.AddHttpRoute("POST", "/openApi/spot/v1/trade/order", """{"code":0,"msg":"","data":{"symbol":"BTC-USDT","orderId":701,"status":"NEW","type":"TRIGGER_MARKET","side":"BUY"}}""");

        // Moves order 700 to a trigger of 61000 while keeping 0.002. PendingStop tells the spot
        // service that this is a trigger order.
        var moved = await host.Get<IOrderExecutionServiceFactory>().GetService("BingX", MarketType.Spot)!
            .Modify("BTC-USDT", 700, null, 61000m, 0.002m, OrderSide.Buy, ActiveOrderKind.PendingStop);

        Assert.True(moved.Success, moved.ErrorMessage);
        var q = Query(host.Server.Requests.Single(r => r.Path == "/openApi/spot/v1/trade/order"));
        // 0.002 x 61000 = 122 goes out as quoteOrderQty, the new trigger goes out as stopPrice,
        // and no quantity is sent.
        Assert.Equal(("TRIGGER_MARKET", "61000", "122", null), (q["type"], q["stopPrice"], q["quoteOrderQty"], q["quantity"]));
    }

    // A perpetual order is moved with cancelReplace for its remaining quantity (1.5 - 0.4 = 1.1), reduce-only as it was,
    // then cancelled.
    [Fact]
    public async Task Modify_replaces_the_remaining_quantity_and_cancel_deletes()
    {
        await using var host = await HostWithCredentials();
        // The order query reports 1.5 ordered, 0.4 filled and reduceOnly true; cancelReplace must
        // carry that reduce-only flag forward.
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/trade/order", """{"code":0,"msg":"","data":{"order":{"symbol":"ETH-USDT","orderId":1735950529123455001,"side":"BUY","type":"LIMIT","status":"PARTIALLY_FILLED","price":"3000","origQty":"1.5","executedQty":"0.4","reduceOnly":true}}}""");
        host.Server.AddHttpRoute("POST", "/openApi/swap/v1/trade/cancelReplace", """{"code":0,"msg":"","data":{"cancelResult":"true","replaceResult":"true","newOrderResponse":{"orderId":1735950529123455002,"clientOrderID":"cid-2","status":"NEW"}}}""");
        host.Server.AddHttpRoute("DELETE", "/openApi/swap/v2/trade/order", """{"code":0,"msg":"","data":{"order":{"symbol":"ETH-USDT","orderId":1735950529123455002,"status":"CANCELLED"}}}""");

        // Passes the remaining 1.1 (1.5 - 0.4) as the quantity, with the new price 3010.
        var modified = await host.Get<ModifyOrderUseCase>().Execute("BingX", MarketType.Futures, "ETH-USDT", 1735950529123455001, "cid-1", 3010m, 1.1m, OrderSide.Buy, DateTimeOffset.UtcNow);
        var cancelled = await host.Get<CancelOrderUseCase>().Execute("BingX", MarketType.Futures, "ETH-USDT", 1735950529123455002, "cid-2", DateTimeOffset.UtcNow);

        Assert.True(modified.Success, modified.ErrorMessage);
        // The modify result carries the replacement order's id, which the cancel below then uses.
        Assert.Equal(1735950529123455002, modified.OrderId);
        var replace = Query(host.Server.Requests.Single(r => r.Path == "/openApi/swap/v1/trade/cancelReplace"));
        // cancelReplace names the old order id and keeps reduceOnly true, as the queried order had
        // it.
        Assert.Equal(("1735950529123455001", "3010", "1.1", "true"), (replace["cancelOrderId"], replace["price"], replace["quantity"], replace["reduceOnly"]));
        Assert.True(cancelled.Success);
        // The cancel is the only DELETE request, and it must be signed and name the replacement
        // order.
        var delete = host.Server.Requests.Single(r => r.Method == "DELETE");
        AssertSigned(delete);
        Assert.Equal("1735950529123455002", Query(delete)["orderId"]);
    }

    // The user-data sync loads the open orders into the active-order store (remaining quantity, stop kind, trigger
    // as price). Other exchanges' keys are removed first: the composite loader fails as a whole when one of them does.
    // A reload whose request fails keeps the stored orders.
    [Fact]
    public async Task Open_orders_are_loaded_into_the_active_order_store()
    {
        await using var host = await HostWithCredentials();
        var credentials = host.Get<ICredentialStorage>();
        // Removes every other exchange's keys so that the composite loader only reaches this
        // exchange.
        foreach (var exchange in (await credentials.GetAllExchangeIds()).Where(id => id != "BingX"))
            await credentials.Delete(exchange);
        host.Server.AddHttpRoute("GET", "/openApi/spot/v1/trade/openOrders", """{"code":0,"msg":"","data":{"orders":[]}}""");
        // The symbol-filtered route lists a partly filled limit order and an untouched stop-market
        // order.
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/trade/openOrders", """{"code":0,"msg":"","data":{"orders":[{"symbol":"ETH-USDT","orderId":901,"price":"3100","origQty":"2","executedQty":"0.5","status":"PARTIALLY_FILLED","type":"LIMIT","side":"SELL","clientOrderId":"f1","time":1700000000000},{"symbol":"ETH-USDT","orderId":902,"price":"0","stopPrice":"2800","origQty":"2","executedQty":"0","status":"NEW","type":"STOP_MARKET","side":"SELL","time":1700000000000}]}}""", query: "symbol=ETH-USDT");
        // Same path with an error body; the test expects the exchange-wide reload to receive this
        // answer.
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/trade/openOrders", """{"code":100500,"msg":"system busy"}""");
        var sync = host.Get<IUserDataSyncServiceFactory>();
        // Renders this exchange's ETH-USDT orders, ordered by id, as id:price:remaining:kind.
        string Stored() => string.Join(",", host.Get<IActiveOrderStore>().GetBySymbol("ETH-USDT").Where(o => o.ExchangeId == "BingX")
            .OrderBy(o => o.OrderId).Select(o => $"{o.OrderId}:{o.Price}:{o.RemainingQuantity}:{o.Kind}"));

        await sync.LoadOpenOrdersForSymbol("BingX", MarketType.Futures, "ETH-USDT");
        // Order 901 has 2 - 0.5 = 1.5 remaining. Order 902 has price 0, so its stopPrice 2800
        // stands as the price, and STOP_MARKET becomes StopLoss.
        Assert.Equal("901:3100:1.5:Regular,902:2800:2:StopLoss", Stored());

        // The failed reload must surface as an exception.
        await Assert.ThrowsAnyAsync<Exception>(() => sync.ReloadOpenOrdersForExchangeAsync("BingX", CancellationToken.None));
        // After the failed reload, the orders loaded before are still stored unchanged.
        Assert.Equal("901:3100:1.5:Regular,902:2800:2:StopLoss", Stored());
    }

    // Leverage change (one-way: side BOTH) and the maximum and current leverage.
    [Fact]
    public async Task Leverage_is_changed_and_read()
    {
        await using var host = await HostWithCredentials();
        // The POST confirms leverage 10. The GET gives current leverages of 5 and maxima of 75 for
        // both sides.
        host.Server.AddHttpRoute("POST", "/openApi/swap/v2/trade/leverage", """{"code":0,"msg":"","data":{"leverage":10,"symbol":"ETH-USDT"}}""");
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/trade/leverage", """{"code":0,"msg":"","data":{"longLeverage":5,"shortLeverage":5,"maxLongLeverage":75,"maxShortLeverage":75}}""");
        var useCase = host.Get<ChangeLeverageUseCase>();

        var changed = await useCase.Execute(EthFutures, 10);

        Assert.True(changed.Success);
        var q = Query(host.Server.Requests.Single(r => r.Method == "POST" && r.Path == "/openApi/swap/v2/trade/leverage"));
        // The change is sent for side BOTH, the one-way position side.
        Assert.Equal(("ETH-USDT", "10", "BOTH"), (q["symbol"], q["leverage"], q["side"]));
        Assert.Equal(75, await useCase.GetMaxLeverage(EthFutures));
        Assert.Equal(5, await useCase.GetCurrentLeverage(EthFutures));
    }

    // Keys both markets accept are saved with both market types; an error code in the body (100001, bad signature)
    // is reported as invalid credentials and nothing is saved.
    [Fact]
    public async Task Credentials_are_validated_against_both_markets_before_saving()
    {
        // The first block has both balance endpoints answer code 0, so the keys are saved. Each
        // block uses its own host and server.
        await using (var host = Host())
        {
            host.Server.AddHttpRoute("GET", "/openApi/spot/v1/account/balance", """{"code":0,"msg":"","data":{"balances":[]}}""");
            host.Server.AddHttpRoute("GET", "/openApi/swap/v3/user/balance", """{"code":0,"msg":"","data":[]}""");
            var useCase = host.Get<ManageCredentialsUseCase>();

            Assert.Equal(CredentialValidationResult.Success, await useCase.ValidateAndSave(new ExchangeCredentials("BingX", ApiKey, Secret)));
            // Both markets accepted the keys, so both are stored, Spot first and then Futures.
            Assert.Equal(new[] { MarketType.Spot, MarketType.Futures }, (await useCase.GetCredentials("BingX"))!.ValidMarketTypes);
            AssertSigned(host.Server.Requests.First(r => r.Path == "/openApi/swap/v3/user/balance"));
        }

        await using (var host = Host())
        {
            // Both endpoints answer 100001 inside an otherwise normal body.
            host.Server.AddHttpRoute("GET", "/openApi/spot/v1/account/balance", """{"code":100001,"msg":"Signature verification failed","data":{}}""");
            host.Server.AddHttpRoute("GET", "/openApi/swap/v3/user/balance", """{"code":100001,"msg":"Signature verification failed","data":{}}""");
            var useCase = host.Get<ManageCredentialsUseCase>();
            // Removes any keys first, so HasCredentials below can only be true through this save.
            await useCase.DeleteCredentials("BingX");

            Assert.Equal(CredentialValidationResult.InvalidCredentials, await useCase.ValidateAndSave(new ExchangeCredentials("BingX", ApiKey, Secret)));
            Assert.False(await useCase.HasCredentials("BingX"));
        }
    }

    // Balances of both markets: spot leaves out empty assets; futures free is the available margin, locked the used
    // plus frozen margin, and a SHORT position is negative.
    [Fact]
    public async Task Account_info_gives_the_balances_of_each_market()
    {
        await using var host = await HostWithCredentials();
        // USDT has 100.5 free and 1 locked; DOGE has nothing and must be dropped.
        host.Server.AddHttpRoute("GET", "/openApi/spot/v1/account/balance", """{"code":0,"msg":"","data":{"balances":[{"asset":"USDT","free":"100.5","locked":"1"},{"asset":"DOGE","free":"0","locked":"0"}]}}""");
        host.Server.AddHttpRoute("GET", "/openApi/swap/v3/user/balance", """{"code":0,"msg":"","data":[{"asset":"USDT","balance":"1000","equity":"1010","unrealizedProfit":"10","realisedProfit":"0","availableMargin":"900","usedMargin":"100","freezedMargin":"5"}]}""");
        // positionAmt "2" on a SHORT position side.
        host.Server.AddHttpRoute("GET", "/openApi/swap/v2/user/positions", """{"code":0,"msg":"","data":[{"symbol":"ETH-USDT","positionAmt":"2","positionSide":"SHORT","avgPrice":"3000","unrealizedProfit":"-4","leverage":10,"isolated":false,"liquidationPrice":0}]}""");
        var useCase = host.Get<GetAccountInfoUseCase>();

        var spot = await useCase.Execute("BingX", MarketType.Spot);
        var futures = await useCase.Execute("BingX", MarketType.Futures);

        var usdt = Assert.Single(spot!.Balances);
        // 100.5 + 1 = 101.5, and Assert.Single shows the empty DOGE row was left out.
        Assert.Equal(("USDT", 101.5m), (usdt.Asset, usdt.Total));
        var margin = Assert.Single(futures!.Balances);
        // Free is availableMargin 900; Locked is usedMargin 100 plus freezedMargin 5, which gives
        // 105.
        Assert.Equal((900m, 105m), (margin.Free, margin.Locked));
        // The SHORT position of 2 is reported as -2.
        Assert.Equal(-2m, Assert.Single(futures.Positions).PositionAmt);
    }

    // The private perpetual socket opens with a signed listen key, turns ORDER_TRADE_UPDATE (gzip) into an execution
    // report, and answers the server's "Ping" with "Pong".
    [Fact]
    public async Task User_data_stream_reports_order_fills()
    {
        await using var host = await HostWithCredentials();
        // Both private sockets are opened with this listen key in their query.
        host.Server.AddHttpRoute("POST", "/openApi/user/auth/userDataStream", """{"listenKey":"LK-123"}""");
        host.Server.AddWebSocketRule("/swap-private");
        host.Server.AddWebSocketRule("/spot-private");
        var report = new TaskCompletionSource<IExecutionReport>();
        // Subscribing to execution reports opens the private sockets; only ETH-USDT reports
        // complete the task.
        using var subscription = host.Get<SubscribeToUserDataUseCase>().SubscribeExecutionReports(r => { if (r.Symbol == "ETH-USDT") report.TrySetResult(r); });

        // Waits for the client to connect, because frames pushed before it is connected would
        // reach no one.
        await host.Server.WaitForClientAsync("/swap-private", Wait);
        // A partial fill: "l" 0.4 is the last executed quantity, and commission "n" -0.01 is
        // expected as a positive 0.01.
        await host.Server.SendBinaryAsync("/swap-private", Gzip("""{"e":"ORDER_TRADE_UPDATE","E":1700000000000,"o":{"s":"ETH-USDT","c":"cid-1","i":1735950529123455001,"S":"BUY","o":"LIMIT","q":"1.5","p":"3000","sp":"0","ap":"3000","x":"TRADE","X":"PARTIALLY_FILLED","N":"USDT","n":"-0.01","T":1700000000001,"ps":"BOTH","rp":"0","z":"0.4","L":"3000","l":"0.4"}}"""));
        // The Ping goes after the report, and the Pong is checked at the end so both exchanges can
        // complete.
        await host.Server.SendBinaryAsync("/swap-private", Gzip("Ping"));

        var r = await report.Task.WaitAsync(Wait);
        Assert.Equal((1735950529123455001L, ExecutionType.Trade, OrderStatus.PartiallyFilled, 0.4m, 0.01m), (r.OrderId, r.ExecutionType, r.OrderStatus, r.LastExecutedQuantity, r.CommissionAmount));
        // The recorded socket request shows the listen key in the query.
        Assert.Contains(host.Server.Requests, q => q.Path == "/swap-private" && q.Query.Contains("listenKey=LK-123"));
        // The POST that creates the listen key must be signed.
        AssertSigned(host.Server.Requests.First(q => q.Method == "POST" && q.Path == "/openApi/user/auth/userDataStream"));
        await host.Server.WaitForMessageAsync(m => m.Path == "/swap-private" && m.Text == "Pong", Wait);
    }

    // A drop of the private perpetual socket by the server after it was announced as connected is published as
    // Disconnected, so the status shown for it does not stay up.
    [Fact]
    public async Task A_dropped_private_socket_is_reported_disconnected()
    {
        await using var host = await HostWithCredentials();
        host.Server.AddHttpRoute("POST", "/openApi/user/auth/userDataStream", """{"listenKey":"LK-123"}""");
        host.Server.AddWebSocketRule("/swap-private");
        host.Server.AddWebSocketRule("/spot-private");
        // Other connections report too, so states are filtered by this socket's service name.
        var states = new ConnectorTestKit.Collector<ConnectionState>();
        using var observing = host.Get<ObserveConnectionStatusUseCase>().Execute(info => { if (info.ServiceName == "BingX Swap User Data") states.Add(info.State); });
        using var subscription = host.Get<SubscribeToUserDataUseCase>().SubscribeExecutionReports(_ => { });
        // The socket must first be seen connected, so a later Disconnected can only come from the
        // drop.
        await states.WaitFor(s => s == ConnectionState.Connected);

        await host.Server.CloseClientsAsync("/swap-private");

        await states.WaitFor(s => s == ConnectionState.Disconnected);
    }

    // The spot position starts from the fill history and follows fills; one made while the starting position goes out
    // (after the history was read) still counts, and the one the history holds is not counted again. Once nobody
    // follows it, the next subscriber starts from the history again, with the fills made meanwhile.
    [Fact]
    public async Task Spot_position_counts_fills_made_while_it_starts_or_while_nobody_follows_it()
    {
        await using var host = await HostWithCredentials();
        host.Server.AddHttpRoute("POST", "/openApi/user/auth/userDataStream", """{"listenKey":"LK-123"}""");
        host.Server.AddWebSocketRule("/spot-private");
        host.Server.AddWebSocketRule("/swap-private");
        // The route is kept in a variable so its Body can be changed later. The history holds one
        // fill: order 900 buying 0.001.
        var history = new HttpRoute { Method = "GET", Path = "/openApi/spot/v1/trade/myTrades", Body = """{"code":0,"msg":"","data":{"fills":[{"symbol":"BTC-USDT","id":1,"orderId":900,"price":"60000","qty":"0.001","commission":"0","commissionAsset":"USDT","time":1700000000000,"isBuyer":true}]}}""" };
        host.Server.AddHttpRoute(history);
        // Builds a spot execution report fully filling the given order at 60000, with the ordered,
        // last and cumulative quantities all equal.
        string Fill(long orderId, string cumulative) => $$$"""{"dataType":"spot.executionReport","data":{"e":"executionReport","E":1700000000100,"s":"BTC-USDT","S":"BUY","o":"LIMIT","q":"{{{cumulative}}}","p":"60000","x":"TRADE","X":"FILLED","i":{{{orderId}}},"l":"{{{cumulative}}}","z":"{{{cumulative}}}","L":"60000","n":"0","N":"USDT","T":1700000000100}}""";
        // Counts BTC-USDT reports seen by a separate subscriber, which runs on the socket thread,
        // hence Interlocked.
        var seen = 0;
        using var reports = host.Get<SubscribeToUserDataUseCase>().SubscribeExecutionReports(r => { if (r.Symbol == "BTC-USDT") Interlocked.Increment(ref seen); });
        // Waits for the spot private socket, because fills pushed earlier would be lost.
        await host.Server.WaitForClientAsync("/spot-private", Wait);
        var amounts = new List<decimal>();

        var positions = host.Get<BingXSpotPositionStreamService>();
        // On the first position, built from the history as 0.001, the callback pushes fill 900
        // (already in the history) and fill 901 (0.002). It blocks until both reports are seen, so
        // both arrive while the starting position is still going out.
        var position = positions.SubscribePosition(BtcSpot).Subscribe(p =>
        {
            if (amounts.Count == 0)
            {
                host.Server.SendBinaryAsync("/spot-private", Gzip(Fill(900, "0.001"))).Wait();
                host.Server.SendBinaryAsync("/spot-private", Gzip(Fill(901, "0.002"))).Wait();
                Eventually(() => Volatile.Read(ref seen) == 2).Wait();
            }
            lock (amounts) amounts.Add(p.PositionAmt);
        });

        // 0.001 + 0.002 = 0.003 means 901 was counted once and 900 was not counted again.
        await Eventually(() => { lock (amounts) return amounts.Contains(0.003m); });
        Assert.Equal(0.001m, amounts[0]);
        // 0.004 would mean order 900 counted twice: 0.001 + 0.001 + 0.002.
        Assert.DoesNotContain(0.004m, amounts);
        // Disposes the only subscriber, so nobody follows the position any more.
        position.Dispose();
        // Adds fills 901 (0.002) and 902 (0.004) to the history, so a fresh load gives 0.001 +
        // 0.002 + 0.004 = 0.007.
        history.Body = history.Body.Replace("}]}}", """},{"symbol":"BTC-USDT","id":2,"orderId":901,"price":"60000","qty":"0.002","time":1700000000100,"isBuyer":true},{"symbol":"BTC-USDT","id":3,"orderId":902,"price":"60000","qty":"0.004","time":1700000000200,"isBuyer":true}]}}""");
        // The last subscriber lets go of the symbol when its subscribe body ends, which can be just after Dispose.
        await ServiceTestSupport.Eventually(async () => (await positions.SubscribePosition(BtcSpot).FirstAsync().ToTask().WaitAsync(Wait)).PositionAmt == 0.007m,
            "the position reloaded with the fills made while nobody followed it");
    }

    // The perpetual fill history (fees as positive costs) and the position's average price worked back from it.
    // GetUserTradeHistoryUseCase looks its service up by market alone (the first connector's), so the exchange-aware
    // use cases are the ones that reach BingX.
    [Fact]
    public async Task Fill_history_gives_the_average_price_of_the_position()
    {
        await using var host = await HostWithCredentials();
        // Two buys of 1 at 3100 and 3000, newest first, with their commissions given as negative
        // values.
        host.Server.AddHttpRoute("GET", "/openApi/swap/v1/trade/fillHistory", """{"code":0,"msg":"","data":{"fill_history_orders":[{"tradeId":"502","symbol":"ETH-USDT","orderId":"902","side":"BUY","price":"3100","qty":"1","realisedPNL":"0","commission":"-0.31","currency":"USDT","filledTime":"2023-11-14T22:13:21.000+08:00","positionSide":"BOTH"},{"tradeId":"501","symbol":"ETH-USDT","orderId":"901","side":"BUY","price":"3000","qty":"1","realisedPNL":"0","commission":"-0.3","currency":"USDT","filledTime":"2023-11-14T22:13:20.000+08:00","positionSide":"BOTH"}]}}""");

        // Works the average back by FIFO over a current position of 2.
        var average = await host.Get<ComputePositionAverageUseCase>().Compute("BingX", MarketType.Futures, "ETH-USDT", "ETH", AverageCostMethod.Fifo, 2m);

        Assert.True(average!.IsComplete);
        // Both fills are needed to cover the position of 2, so the result is complete: (3000 +
        // 3100) / 2 = 3050.
        Assert.Equal(3050m, average.AvgPrice);
        var request = host.Server.Requests.First(r => r.Path == "/openApi/swap/v1/trade/fillHistory");
        AssertSigned(request);
        Assert.Equal("ETH-USDT", Query(request)["symbol"]);
        // The request must bound the history with a start time.
        Assert.NotNull(Query(request)["startTs"]);
    }
}
