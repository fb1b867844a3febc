/*
 * End-to-end tests drive the program's composition for the Aster exchange id against an in-process
 * HTTP and WebSocket server. Each test builds a fresh TestHost, registers canned HTTP routes and
 * WebSocket rules, resolves a use case or factory from the container, and asserts on what comes
 * back and on the requests the server recorded. Streaming tests first wait in StreamRequested
 * until the connector has asked for a stream and a client is connected, and only then push frames.
 * Callbacks run on other threads, so collected lists are locked and checks poll through
 * Eventually. Signed bodies are checked by AssertEip712Signed, which rebuilds the EIP-712 digest
 * with Keccak, Word and Concat and verifies the ECDSA signature with the key's public point.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using StandInServer;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.MarketData;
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
using TradeSystem.UseCases.Account;
using TradeSystem.UseCases.Chart;
using TradeSystem.UseCases.Exchange;
using TradeSystem.UseCases.Listings;
using TradeSystem.UseCases.MarketData;
using TradeSystem.UseCases.Position;
using TradeSystem.UseCases.Screener;
using TradeSystem.UseCases.Trading;
using TradeSystem.UseCases.UserData;

namespace TradeSystem.Tests;

/// <summary>
/// Aster (007): spot and USDT-M futures through the program's composition, against the stand-in. Signed requests carry an
/// EIP-712 signature made with the API wallet's key (chain 1666); public streams are SUBSCRIBE frames on /stream and
/// /fstream; the private streams are /ws/{listenKey}.
/// </summary>
public class AsterTests
{
    /// <summary>
    /// Upper bound for every wait in the tests: the Eventually deadline, WaitForClientAsync, the
    /// Timeout on observed streams and WaitAsync on result tasks. A test that hangs fails after 30
    /// seconds instead of running on.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    // A well-known test key (not a wallet in use) and its address; the signer is the API wallet, the user the main wallet.
    private const string PrivateKey = "4c0ab6625fdd4b97f9725e3f91fdaabefeb6d482746a4af40f53399132fc61c1";
    /// <summary>
    /// Sent as the form's "signer" field and expected back unchanged. The signature check does not
    /// derive this address; it verifies against the public key computed from PrivateKey.
    /// </summary>
    private const string Signer = "0x2c7536E3605D9C16a7a3D7b1898e529396a65c23";
    /// <summary>
    /// The main wallet, expected as the form's "user" field and as the saved credentials'
    /// WalletAddress.
    /// </summary>
    private const string User = "0x2222222222222222222222222222222222222222";

    /// <summary>
    /// Futures instrument with price precision 1 and quantity precision 3, the same figures the
    /// futures exchangeInfo yields for BTCUSDT. Order sizes are therefore cut to three decimals
    /// (0.5129 -&gt; 0.512).
    /// </summary>
    private static readonly Instrument BtcFutures = new("Aster", new Symbol("BTCUSDT"), MarketType.Futures, 1, 3);

    /// <summary>
    /// Shared by several tests: one tradable perpetual with a 0.10 tick and a 0.001 step, and a
    /// quarterly ETH contract that every consumer is expected to leave out.
    /// </summary>
    private const string FuturesExchangeInfo = """
        {"symbols":[
          {"symbol":"BTCUSDT","status":"TRADING","contractType":"PERPETUAL","baseAsset":"BTC","quoteAsset":"USDT","pricePrecision":2,"quantityPrecision":3,
           "filters":[{"filterType":"PRICE_FILTER","tickSize":"0.10"},{"filterType":"LOT_SIZE","stepSize":"0.001","minQty":"0.001"}]},
          {"symbol":"ETHUSDT_240329","status":"TRADING","contractType":"CURRENT_QUARTER","baseAsset":"ETH","quoteAsset":"USDT"}]}
        """;

    /// <summary>
    /// Each call builds a new host with its own server. The settings point the spot and futures
    /// public sockets at /stream and /fstream and both private sockets at /ws, and these are the
    /// paths the tests wait on and send to.
    /// </summary>
    private static TestHost Host() => TestHost.Create(
        "aster.spot.ws=/stream", "aster.futures.ws=/fstream", "aster.spot.privatews=/ws", "aster.futures.privatews=/ws");

    /// <summary>
    /// Saves the key pair with signer and main wallet before returning, so the first signed request
    /// a test triggers already finds credentials.
    /// </summary>
    private static async Task<TestHost> HostWithCredentials()
    {
        var host = Host();
        await host.Get<ICredentialStorage>().Save(new AsterCredentials("Aster", Signer, PrivateKey, User));
        return host;
    }

    /// <summary>
    /// Polls every 20 ms. The condition is checked before the deadline, so one that is already true
    /// returns at once; one that stays false throws TimeoutException once 30 s have passed since
    /// the call.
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
    /// Waits until <paramref name="stream"/> is asked for on <paramref name="path"/>: in the combined-stream URL of a
    /// new socket or in a SUBSCRIBE frame on an open one, and a client is connected there.
    /// </summary>
    private static async Task StreamRequested(TestHost host, string path, string stream)
    {
        // The query is URL-escaped, so it is unescaped before the substring check. A stream counts
        // as asked for if it appears in the query of a socket's opening request or in the text of
        // any frame the client sent on that path.
        await Eventually(() => host.Server.Requests.Any(r => r.Path == path && Uri.UnescapeDataString(r.Query).Contains(stream))
            || host.Server.Messages.Any(m => m.Path == path && m.Text.Contains(stream)));
        // Being asked for is not enough: the wait also covers a client being connected on the
        // path, so frames are not pushed before anyone listens.
        await host.Server.WaitForClientAsync(path, Wait);
    }

    /// <summary>
    /// Renders levels as price:quantity in list order, so an expected string also pins the order in
    /// which the book hands its levels over.
    /// </summary>
    private static string Levels(IReadOnlyList<OrderBookLevel> levels) =>
        string.Join(",", levels.Select(l => $"{l.Price.Value}:{l.Quantity.Value}"));

    // Futures keep perpetuals only, price precision comes from the tick size (0.10 -> 1), not from pricePrecision.
    [Fact]
    public async Task Instruments_come_from_exchangeInfo_of_each_market()
    {
        await using var host = Host();
        host.Server.AddHttpRoute("GET", "/fapi/v3/exchangeInfo", FuturesExchangeInfo);
        host.Server.AddHttpRoute("GET", "/api/v3/exchangeInfo",
            """{"symbols":[{"symbol":"ASTERUSDT","status":"TRADING","baseAsset":"ASTER","quoteAsset":"USDT","pricePrecision":4,"quantityPrecision":2}]}""");

        var useCase = host.Get<GetInstrumentsUseCase>();
        var futures = await useCase.Execute("Aster", MarketType.Futures);
        var spot = await useCase.Execute("Aster", MarketType.Spot);

        // Assert.Single proves the CURRENT_QUARTER contract was dropped. Quantity precision 3
        // matches both stepSize 0.001 and quantityPrecision 3, so only the price precision (1, not
        // 2) shows which source is read.
        var btc = Assert.Single(futures);
        Assert.Equal(("BTCUSDT", 1, 3, "BTC", MarketType.Futures), (btc.Symbol.Value, btc.PricePrecision, btc.QuantityPrecision, btc.BaseAsset, btc.MarketType));
        Assert.Equal("ASTERUSDT", Assert.Single(spot).Symbol.Value);
    }

    // A load that found nothing (both markets failed) is not kept: the next call asks the exchange again.
    // A call cancelled while one market still loads throws instead of keeping the other market alone.
    [Fact]
    public async Task All_instruments_load_on_the_call_after_a_failed_or_cancelled_one()
    {
        await using var host = Host();
        var useCase = host.Get<GetInstrumentsUseCase>();
        // No routes are registered yet, so both exchangeInfo requests fail; the call returns an
        // empty list instead of throwing.
        Assert.Empty(await useCase.ExecuteAll("Aster"));

        host.Server.AddHttpRoute("GET", "/fapi/v3/exchangeInfo", FuturesExchangeInfo);
        // The spot answer is held for 3 s while the token fires after 1 s. Futures has loaded and
        // spot is still pending when the call is cancelled.
        var spot = new HttpRoute { Method = "GET", Path = "/api/v3/exchangeInfo", DelayMs = 3000,
            Body = """{"symbols":[{"symbol":"ASTERUSDT","status":"TRADING","baseAsset":"ASTER","quoteAsset":"USDT"}]}""" };
        host.Server.AddHttpRoute(spot);
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => useCase.ExecuteAll("Aster", cancel.Token));

        // With the delay gone, the third call must ask both markets again and return both symbols.
        // This shows that neither the empty result nor the cancelled one was kept.
        spot.DelayMs = 0;
        Assert.Equal(new[] { "ASTERUSDT", "BTCUSDT" }, (await useCase.ExecuteAll("Aster")).Select(i => i.Symbol.Value));
    }

    // REST snapshot plus buffered depth diffs give the book; aggTrade gives trades (m=true: the seller took).
    [Fact]
    public async Task Order_book_and_trades_stream_through_the_use_cases()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/fstream");
        // Snapshot at update 100 with bids 100:1, 99:2 and asks 101:1, 102:3. The Query limits the
        // route to BTCUSDT.
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/fapi/v3/depth", Query = "symbol=BTCUSDT",
            Body = """{"lastUpdateId":100,"bids":[["100","1"],["99","2"]],"asks":[["101","1"],["102","3"]]}""" });

        var books = new List<OrderBookUpdate>();
        var trades = new List<Trade>();
        // Callbacks arrive on other threads, so every append and every read of these lists takes
        // the list's lock.
        using var book = host.Get<SubscribeToOrderBookUseCase>().Execute(BtcFutures, "s1", u => { lock (books) books.Add(u); });
        using var tape = host.Get<SubscribeToTradesUseCase>().Execute(BtcFutures, "s1", t => { lock (trades) trades.Add(t); });
        await StreamRequested(host, "/fstream", "btcusdt@depth@100ms");
        await StreamRequested(host, "/fstream", "btcusdt@aggTrade");

        // This diff spans 95..105 and so covers the snapshot's 100. It removes bid 100 (quantity
        // 0), adds bid 98:5 and sets ask 101 to 2.
        await host.Server.SendAsync("/fstream", """{"stream":"btcusdt@depth@100ms","data":{"e":"depthUpdate","E":1700000000000,"s":"BTCUSDT","U":95,"u":105,"pu":94,"b":[["100","0"],["98","5"]],"a":[["101","2"]]}}""");
        // pu 105 equals the last applied u, so this diff continues the book. It adds bid 100.5:1
        // and ends at update 110.
        await host.Server.SendAsync("/fstream", """{"stream":"btcusdt@depth@100ms","data":{"e":"depthUpdate","E":1700000000100,"s":"BTCUSDT","U":106,"u":110,"pu":105,"b":[["100.5","1"]],"a":[]}}""");
        await host.Server.SendAsync("/fstream", """{"stream":"btcusdt@aggTrade","data":{"e":"aggTrade","E":1700000000200,"s":"BTCUSDT","a":555,"p":"100.7","q":"0.25","T":1700000000199,"m":true}}""");
        // The wait is on update 110 rather than on a number of publishes, so the test does not
        // depend on how many intermediate books are sent.
        await Eventually(() => { lock (books) lock (trades) return books.Any(b => b.LastUpdateId == 110) && trades.Count == 1; });

        var last = books.Last();
        // Traced: 100.5:1 comes from the second diff, 99:2 from the snapshot and 98:5 from the
        // first diff, while bid 100 was removed. On the ask side, 102:3 is untouched and 101 was
        // raised from 1 to 2.
        Assert.Equal("100.5:1,99:2,98:5", Levels(last.Bids));
        Assert.Equal("102:3,101:2", Levels(last.Asks));
        Assert.Equal((100.7m, 0.25m, TradeSide.Sell), (trades[0].Price.Value, trades[0].Quantity.Value, trades[0].Side));

        // A depth change re-publishes the live book at once.
        var before = books.Count;
        host.Get<ChangeOrderBookDepthUseCase>().Execute(BtcFutures, OrderBookDepthMode.Minimal);
        await Eventually(() => { lock (books) return books.Count > before; });
    }

    // Rule: a diff whose pu is not the last applied u is a gap: the book is rebuilt from a new snapshot, and the
    // changes of the diffs before the gap are gone.
    [Fact]
    public async Task Order_book_gap_reloads_the_snapshot()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/fstream");
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/fapi/v3/depth", Query = "symbol=BTCUSDT",
            Body = """{"lastUpdateId":100,"bids":[["100","1"],["99","2"]],"asks":[["101","1"],["102","3"]]}""" });

        var books = new List<OrderBookUpdate>();
        using var book = host.Get<SubscribeToOrderBookUseCase>().Execute(BtcFutures, "s1", u => { lock (books) books.Add(u); });
        await StreamRequested(host, "/fstream", "btcusdt@depth@100ms");

        // The first diff is applied over the snapshot, or held until the snapshot is in.
        await host.Server.SendAsync("/fstream", """{"stream":"btcusdt@depth@100ms","data":{"e":"depthUpdate","E":1,"s":"BTCUSDT","U":95,"u":105,"pu":94,"b":[["98","5"]],"a":[]}}""");
        // After this diff the book is at 105 with bids 100:1, 99:2, 98:5.
        await Eventually(() => { lock (books) return books.Any(b => b.LastUpdateId == 105); });
        // pu 100 differs from the last applied 105, so this is a gap. A second snapshot (again at
        // 100) is fetched, and this diff's range 101..120 covers 101, so it is applied over the
        // fresh snapshot.
        await host.Server.SendAsync("/fstream", """{"stream":"btcusdt@depth@100ms","data":{"e":"depthUpdate","E":2,"s":"BTCUSDT","U":101,"u":120,"pu":100,"b":[["97","4"]],"a":[]}}""");
        await Eventually(() => { lock (books) return books.Any(b => b.LastUpdateId == 120); });

        // Two depth requests: the initial snapshot and the one the gap caused.
        Assert.Equal(2, host.Server.Requests.Count(r => r.Path == "/fapi/v3/depth"));
        // Bid 98:5 from the first diff is gone because the book was rebuilt; only 97:4 from the
        // gap diff is added to the snapshot's 100:1 and 99:2.
        Assert.Equal("100:1,99:2,97:4", Levels(books.Last().Bids));
    }

    // REST history (the last, still open candle is not closed) and the live kline stream.
    [Fact]
    public async Task Chart_loads_history_and_follows_the_kline_stream()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/fstream");
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/fapi/v3/klines", Query = "symbol=BTCUSDT&interval=1m",
            Body = """[[1700000000000,"100","110","90","105","12.5",1700000059999,"1300",42,"6","600","0"],[1700000060000,"105","106","104","105.5","1",4102444800000,"105",3,"0","0","0"]]""" });
        var chart = host.Get<ChartDataUseCase>();

        var history = await chart.LoadHistory(BtcFutures, ChartTimeFrame.OneMinute, limit: 2);
        Assert.Equal(2, history.Length);
        // OpenTime is in seconds: the row's 1700000000000 ms becomes 1700000000.
        Assert.Equal((1700000000L, 100m, 110m, 90m, 105m, true), (history[0].OpenTime, history[0].Open, history[0].High, history[0].Low, history[0].Close, history[0].IsClosed));
        Assert.False(history[1].IsClosed);

        var candles = new List<Candle>();
        using var live = chart.SubscribeRealtime(BtcFutures, ChartTimeFrame.OneMinute).Subscribe(c => { lock (candles) candles.Add(c); });
        await StreamRequested(host, "/fstream", "btcusdt@kline_1m");
        await host.Server.SendAsync("/fstream", """{"stream":"btcusdt@kline_1m","data":{"e":"kline","E":1700000120500,"s":"BTCUSDT","k":{"t":1700000120000,"T":1700000179999,"s":"BTCUSDT","i":"1m","o":"105.5","c":"107","h":"108","l":"105","v":"5","n":7,"x":false,"q":"535"}}}""");
        // Kline t 1700000120000 ms gives OpenTime 1700000120, and the close 107 comes from "c"
        // while x is false.
        await Eventually(() => { lock (candles) return candles.Any(c => c.OpenTime == 1700000120 && c.Close == 107m); });
    }

    // A trade for the open candle, then within the same 100 ms a kline of the next period: the sampled trade update
    // of the older candle is not sent after the newer one.
    [Fact]
    public async Task A_sampled_trade_update_does_not_follow_a_newer_kline()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/fstream");
        host.Server.AddHttpRoute(new HttpRoute { Method = "GET", Path = "/fapi/v3/klines", Query = "symbol=BTCUSDT&interval=1m",
            Body = """[[1700000040000,"105","106","104","105.5","1",1700000099999,"105",3,"0","0","0"]]""" });

        var candles = new List<Candle>();
        using var live = host.Get<ChartDataUseCase>().SubscribeRealtime(BtcFutures, ChartTimeFrame.OneMinute).Subscribe(c => { lock (candles) candles.Add(c); });
        await StreamRequested(host, "/fstream", "btcusdt@kline_1m");
        // The realtime chart also subscribes to aggTrade to update the open candle between klines.
        // Both streams must be asked for before frames are sent.
        await StreamRequested(host, "/fstream", "btcusdt@aggTrade");
        // The trade at 1700000041000 ms falls in the candle opening at 1700000040000, so it yields
        // a sampled update of that older candle.
        await host.Server.SendAsync("/fstream", """{"stream":"btcusdt@aggTrade","data":{"e":"aggTrade","E":1700000041000,"s":"BTCUSDT","a":1,"p":"106","q":"1","T":1700000041000,"m":false}}""");
        // A kline of the next candle (opening 1700000100000) arrives within the same 100 ms window
        // as the trade.
        await host.Server.SendAsync("/fstream", """{"stream":"btcusdt@kline_1m","data":{"e":"kline","E":1700000100500,"s":"BTCUSDT","k":{"t":1700000100000,"T":1700000159999,"s":"BTCUSDT","i":"1m","o":"106","c":"107","h":"107","l":"106","v":"5","n":7,"x":false,"q":"535"}}}""");
        await Eventually(() => { lock (candles) return candles.Any(c => c.OpenTime == 1700000100); });
        // 300 ms spans three sampling windows, so a pending update of the older candle would have
        // gone out by now. The last candle must still be the newer one.
        await Task.Delay(300);

        lock (candles) Assert.Equal(1700000100, candles.Last().OpenTime);
    }

    // Screener rows from the 24h tickers joined with the instruments (quote asset), bid/ask from bookTicker, and
    // non-perpetuals dropped; the futures tickers carry funding in percent (0.0001 -> 0.01) with its interval.
    [Fact]
    public async Task Screener_rows_join_tickers_book_tops_and_funding()
    {
        await using var host = Host();
        host.Server.AddHttpRoute("GET", "/fapi/v3/exchangeInfo", FuturesExchangeInfo);
        // The second ticker belongs to the quarterly contract, so only BTCUSDT can give a row.
        host.Server.AddHttpRoute("GET", "/fapi/v3/ticker/24hr", """[{"symbol":"BTCUSDT","lastPrice":"100","priceChangePercent":"2.5","quoteVolume":"1000000","highPrice":"105","lowPrice":"95","count":1234},{"symbol":"ETHUSDT_240329","lastPrice":"1"}]""");
        host.Server.AddHttpRoute("GET", "/fapi/v3/ticker/bookTicker", """[{"symbol":"BTCUSDT","bidPrice":"99.9","askPrice":"100.1"}]""");
        // fundingInfo supplies the interval (4 h) and premiumIndex the rate; both are matched by
        // symbol onto the futures tickers.
        host.Server.AddHttpRoute("GET", "/fapi/v3/fundingInfo", """[{"symbol":"BTCUSDT","fundingIntervalHours":4}]""");
        host.Server.AddHttpRoute("GET", "/fapi/v3/premiumIndex", """[{"symbol":"BTCUSDT","lastFundingRate":"0.0001","nextFundingTime":1700003600000}]""");

        // Asks for the futures market only, with no filter and no sort fields.
        var rows = await host.Get<ScreenerUseCase>().Execute(new[] { ("Aster", MarketType.Futures) }, null, Array.Empty<(ScreenerSortField, bool)>());
        // The ticker service is read directly as well because the funding fields are checked on
        // its tickers, not on the screener row.
        var tickers = await host.Get<ITickerServiceFactory>().GetService("Aster", MarketType.Futures)!.GetTickers();

        var t = Assert.Single(rows).Ticker;
        // Last price, change and trade count come from the 24h ticker, bid and ask from
        // bookTicker, and the quote asset USDT from the instrument list.
        Assert.Equal(("BTCUSDT", 100m, 2.5m, 99.9m, 100.1m, 1234L, "USDT"), (t.Symbol, t.LastPrice, t.PriceChangePercent, t.BidPrice, t.AskPrice, t.TradeCount, t.QuoteAsset));
        var funded = Assert.Single(tickers);
        Assert.Equal((0.01m, 4), (funded.FundingRate, funded.FundingIntervalHours));
    }

    // The screener's ticker and kline streams (all-market ticker array filtered to the registered symbols).
    [Fact]
    public async Task Ticker_and_kline_streams_feed_the_screener()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/fstream");
        var tickerStream = host.Get<ITickerStreamServiceFactory>().GetService("Aster", MarketType.Futures)!;
        var klineStream = host.Get<IKlineStreamServiceFactory>().GetService("Aster", MarketType.Futures)!;
        // The FirstAsync tasks subscribe before any registration, so the first emissions cannot be
        // missed. Where skips empty lists.
        var tickers = tickerStream.Stream.Where(l => l.Count > 0).FirstAsync().Timeout(Wait).ToTask();
        var kline = klineStream.Stream.FirstAsync().Timeout(Wait).ToTask();

        using var tickerRegistration = tickerStream.RegisterSubscriber();
        // Only BTCUSDT is registered, so the ETHUSDT entry of the all-market array must be
        // filtered out.
        tickerRegistration.Update(new[] { "BTCUSDT" });
        using var klineRegistration = klineStream.RegisterSubscriber();
        klineRegistration.Update(new[] { ("BTCUSDT", ScreenerTimeFrame.M5) });
        await StreamRequested(host, "/fstream", "!ticker@arr");
        await StreamRequested(host, "/fstream", "btcusdt@kline_5m");

        await host.Server.SendAsync("/fstream", """{"stream":"!ticker@arr","data":[{"e":"24hrTicker","s":"BTCUSDT","c":"100.5","P":"3","q":"2000","h":"106","l":"94","n":99},{"e":"24hrTicker","s":"ETHUSDT","c":"2000"}]}""");
        await host.Server.SendAsync("/fstream", """{"stream":"btcusdt@kline_5m","data":{"e":"kline","E":1700000000500,"s":"BTCUSDT","k":{"t":1700000000000,"T":1700000299999,"s":"BTCUSDT","i":"5m","o":"100","c":"103","h":"104","l":"99","v":"5","n":7,"x":false,"q":"515"}}}""");

        var list = await tickers;
        // Single shows ETHUSDT was dropped; LastPrice 100.5 comes from field "c".
        Assert.Equal(("BTCUSDT", 100.5m), (Assert.Single(list).Symbol, list[0].LastPrice));
        var k = await kline;
        // Close comes from "c" (103), quote volume from "q" (515), and the timeframe matches the
        // M5 registration.
        Assert.Equal((103m, 515m, ScreenerTimeFrame.M5), (k.ClosePrice, k.QuoteVolume, k.TimeFrame));
    }

    // Rule: a bookTicker request that times out does not end the poll; the next poll, after the back-off, brings the
    // tickers their bid/ask.
    [Fact]
    public async Task Ticker_stream_polls_bookTicker_again_after_a_timeout()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/fstream");
        // The 2 s delay outlasts the 1 s client timeout set below, so the first bookTicker poll
        // fails by timeout.
        var bookTicker = new HttpRoute { Method = "GET", Path = "/fapi/v3/ticker/bookTicker", DelayMs = 2000,
            Body = """[{"symbol":"BTCUSDT","bidPrice":"99.9","askPrice":"100.1"}]""" };
        host.Server.AddHttpRoute(bookTicker);
        // Shortens the timeout of the keyed futures client. HttpClient rejects changes to Timeout
        // once it has sent a request, so this happens before the ticker stream is resolved and
        // starts polling.
        host.Composition.Services.GetRequiredKeyedService<HttpClient>("aster.futures").Timeout = TimeSpan.FromSeconds(1);
        var tickerStream = host.Get<ITickerStreamServiceFactory>().GetService("Aster", MarketType.Futures)!;
        // Completes on the first list carrying bid 99.9, which only a successful bookTicker poll
        // can supply.
        var quoted = tickerStream.Stream.Where(l => l.Any(t => t.BidPrice == 99.9m)).FirstAsync().Timeout(Wait).ToTask();

        using var registration = tickerStream.RegisterSubscriber();
        registration.Update(new[] { "BTCUSDT" });
        await StreamRequested(host, "/fstream", "!ticker@arr");
        // Waits until the slow first poll has been sent before dropping the delay, so that poll
        // still times out.
        await Eventually(() => host.Server.Requests.Any(r => r.Path == bookTicker.Path));
        bookTicker.DelayMs = 0;
        // A ticker frame goes out every 200 ms, so a list is published after a later poll
        // succeeds. If the 30 s Timeout faults the task, IsCompleted is true as well: the loop
        // ends and the await below throws.
        while (!quoted.IsCompleted)
        {
            await host.Server.SendAsync("/fstream", """{"stream":"!ticker@arr","data":[{"e":"24hrTicker","s":"BTCUSDT","c":"100","n":1}]}""");
            await Task.Delay(200);
        }

        Assert.Equal(100.1m, Assert.Single(await quoted).AskPrice);
    }

    // The pre-launch monitor polls the instrument list and hands on the listed instrument with its precisions.
    [Fact]
    public async Task Prelaunch_monitor_emits_the_instrument_once_it_trades()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/fstream");
        host.Server.AddHttpRoute("GET", "/fapi/v3/exchangeInfo", FuturesExchangeInfo);
        // Starts with precisions 0 and 0. The emitted instrument must carry 1 and 3 from the
        // futures exchangeInfo (tick 0.10, step 0.001).
        var upcoming = new Instrument("Aster", new Symbol("BTCUSDT"), MarketType.Futures, 0, 0);

        // FirstAsync takes the first emission and Timeout bounds the wait. exchangeInfo already
        // lists BTCUSDT as TRADING, so an early poll can find it.
        var listed = await host.Get<MonitorUpcomingInstrumentUseCase>().Execute(upcoming, null).FirstAsync().Timeout(Wait);

        Assert.Equal((1, 3), (listed.PricePrecision, listed.QuantityPrecision));
    }

    // At start the listings coordinator seeds the store from exchangeInfo: a future onboard date is Upcoming.
    [Fact]
    public async Task Listings_are_seeded_from_exchangeInfo_at_start()
    {
        await using var host = Host();
        // Onboard dates are relative to now: one hour (3,600,000 ms) ahead for NEWUSDT and one
        // hour back for LIVEUSDT.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        host.Server.AddHttpRoute("GET", "/fapi/v3/exchangeInfo",
            "{\"symbols\":[{\"symbol\":\"NEWUSDT\",\"status\":\"PENDING_TRADING\",\"contractType\":\"PERPETUAL\",\"baseAsset\":\"NEW\",\"quoteAsset\":\"USDT\",\"onboardDate\":" + (now + 3_600_000) + "},"
            + "{\"symbol\":\"LIVEUSDT\",\"status\":\"TRADING\",\"contractType\":\"PERPETUAL\",\"baseAsset\":\"LIVE\",\"quoteAsset\":\"USDT\",\"onboardDate\":" + (now - 3_600_000) + "}]}");

        // The seeding runs in the composition's start, so StartAsync comes before the query;
        // StopAsync at the end stops the started services.
        await host.Composition.StartAsync();
        var listings = await host.Get<GetListingsUseCase>().Execute(
            new ListingFilter { Exchanges = new[] { "Aster" }, MarketType = MarketType.Futures }, CancellationToken.None);

        // Ordered by symbol so the expected string does not depend on the store's order.
        Assert.Equal("LIVEUSDT/Live,NEWUSDT/Upcoming",
            string.Join(",", listings.OrderBy(l => l.Symbol.Value).Select(l => $"{l.Symbol.Value}/{l.Status}")));
        await host.Composition.StopAsync();
    }

    // The futures top-of-book feed (the flip screener's input) from bookTicker.
    [Fact]
    public async Task Top_of_book_feed_follows_bookTicker()
    {
        await using var host = Host();
        host.Server.AddWebSocketRule("/fstream");
        var feed = host.Get<ITopOfBookFeedFactory>().GetFeed("Aster", MarketType.Futures)!;
        // Quotes is observed before registration, so the first quote cannot be missed.
        var quote = feed.Quotes.FirstAsync().Timeout(Wait).ToTask();

        using var registration = feed.RegisterSubscriber();
        registration.Update(new[] { "BTCUSDT" });
        await StreamRequested(host, "/fstream", "btcusdt@bookTicker");
        // b/B give bid price and quantity, a/A ask price and quantity.
        await host.Server.SendAsync("/fstream", """{"stream":"btcusdt@bookTicker","data":{"e":"bookTicker","s":"BTCUSDT","b":"99.9","B":"3","a":"100.1","A":"4","T":1700000000700,"E":1700000000701}}""");

        var q = await quote;
        Assert.Equal(("BTCUSDT", 99.9m, 3m, 100.1m, 4m), (q.Symbol, q.Bid, q.BidQuantity, q.Ask, q.AskQuantity));
    }

    // A limit order from the use case is executed by the auto-execution: one-way mode checked, quantity cut to the
    // instrument's step (0.5129 -> 0.512), the form body signed with EIP-712 by the API wallet's key.
    [Fact]
    public async Task Limit_order_is_placed_with_a_valid_EIP712_signature()
    {
        await using var host = await HostWithCredentials();
        // dualSidePosition false is one-way mode, so the order goes out with positionSide BOTH.
        host.Server.AddHttpRoute("GET", "/fapi/v3/positionSide/dual", """{"dualSidePosition":false}""");
        host.Server.AddHttpRoute("POST", "/fapi/v3/order", """{"orderId":777,"clientOrderId":"abc","symbol":"BTCUSDT","status":"NEW","type":"LIMIT","side":"BUY","price":"100","origQty":"0.512","executedQty":"0"}""");
        // The listen key route and its socket let StartWithPrivateStream open the private stream
        // on /ws/LK1.
        host.Server.AddHttpRoute("POST", "/fapi/v3/listenKey", """{"listenKey":"LK1"}""");
        host.Server.AddWebSocketRule("/ws/LK1");
        await host.Composition.StartWithPrivateStream("Aster");
        var placeOrder = host.Get<PlaceOrderUseCase>();
        var result = new TaskCompletionSource<OrderExecutionResult>();
        // The outcome arrives through this callback rather than from PlaceLimit. TrySetResult
        // keeps only the first result.
        using var results = placeOrder.SubscribeToResults((_, r) => result.TrySetResult(r));

        Assert.True(placeOrder.PlaceLimit(BtcFutures, OrderSide.Buy, 100m, 0.5129m));
        var placed = await result.Task.WaitAsync(Wait);

        Assert.True(placed.Success, placed.ErrorMessage);
        Assert.Equal(777, placed.OrderId);
        var body = host.Server.Requests.Single(r => r.Method == "POST" && r.Path == "/fapi/v3/order").Body;
        // ParseQueryString decodes the form-encoded body into named fields.
        var form = HttpUtility.ParseQueryString(body);
        // 0.5129 cut to the 0.001 step gives 0.512, not the rounded 0.513. timeInForce GTC and
        // positionSide BOTH are filled in by the execution.
        Assert.Equal(("BTCUSDT", "BUY", "LIMIT", "100", "0.512", "GTC", "BOTH"),
            (form["symbol"], form["side"], form["type"], form["price"], form["quantity"], form["timeInForce"], form["positionSide"]));
        Assert.Equal((Signer, User), (form["signer"], form["user"]));
        // Verifies that the text before &signature=, as sent, is what was signed.
        AssertEip712Signed(body);
        await host.Composition.StopAsync();
    }

    // Rules: hedge mode is refused and a quantity below one step is refused, both before any order is sent; an
    // exchange error becomes a failed result with its code and message key.
    [Theory]
    [InlineData("hedge", "Trading.Error.HedgeModeManual", null)]
    [InlineData("tiny", "Trading.Error.VolumeTooSmall", null)]
    [InlineData("rejected", "Trading.Error.InsufficientFunds", -2019)]
    public async Task Futures_order_refusals_become_failed_results(string scenario, string error, int? code)
    {
        await using var host = await HostWithCredentials();
        // In a $$ raw string, {{...}} interpolates, so only the hedge scenario reports
        // dualSidePosition true.
        host.Server.AddHttpRoute("GET", "/fapi/v3/positionSide/dual", $$"""{"dualSidePosition":{{(scenario == "hedge" ? "true" : "false")}}}""");
        // The order route always rejects with -2019 at HTTP 400; only the rejected scenario
        // reaches it.
        host.Server.AddHttpRoute("POST", "/fapi/v3/order", """{"code":-2019,"msg":"Margin is insufficient."}""", status: 400);
        var intent = new OrderIntentBuilder().WithInstrument(BtcFutures).WithSide(OrderSide.Buy).WithType(OrderType.Limit)
            .WithPrice(100m).WithQuantity(scenario == "tiny" ? 0.0009m : 0.5m).WithSource(OrderIntentSource.Manual).Build();

        // Calls the execution service directly, so the result comes straight back from Execute.
        var result = await host.Get<IOrderExecutionServiceFactory>().GetService("Aster", MarketType.Futures)!.Execute(intent);

        Assert.False(result.Success);
        // StartsWith because the message begins with the key and may carry more after it.
        Assert.StartsWith(error, result.ErrorMessage);
        Assert.Equal(code, result.ErrorCode);
        // Refusals send no order (zero POSTs); the exchange rejection comes from exactly one POST.
        Assert.Equal(code is null ? 0 : 1, host.Server.Requests.Count(r => r.Method == "POST" && r.Path == "/fapi/v3/order"));
    }

    // Rule (spot): a market buy with an intended quote amount is sized in quote, cut to the quote precision
    // (25.555 -> 25.55), with no base quantity; the spot order is signed the same way.
    [Fact]
    public async Task Spot_market_buy_is_sized_in_quote()
    {
        await using var host = await HostWithCredentials();
        host.Server.AddHttpRoute("POST", "/api/v3/order", """{"orderId":88,"clientOrderId":"s1","symbol":"BTCUSDT","status":"FILLED","executedQty":"0.001"}""");
        // Spot instrument with quotePrecision 2, which sets the decimals of quoteOrderQty.
        var spot = new Instrument("Aster", new Symbol("BTCUSDT"), MarketType.Spot, 2, 5, "BTC", "USDT", quotePrecision: 2);
        var buy = new OrderIntentBuilder().WithInstrument(spot).WithSide(OrderSide.Buy).WithType(OrderType.Market).WithPrice(100m)
            .WithQuantity(0m).WithIntendedQuoteAmount(25.555m).WithSource(OrderIntentSource.OrderBook).Build();

        var result = await host.Get<IOrderExecutionServiceFactory>().GetService("Aster", MarketType.Spot)!.Execute(buy);

        Assert.True(result.Success, result.ErrorMessage);
        var body = host.Server.Requests.Single(r => r.Path == "/api/v3/order").Body;
        var form = HttpUtility.ParseQueryString(body);
        // 25.555 to two decimals: the cut gives 25.55 where rounding would give 25.56. quantity is
        // absent, so the lookup returns null.
        Assert.Equal(("MARKET", "BUY", "25.55", null), (form["type"], form["side"], form["quoteOrderQty"], form["quantity"]));
        AssertEip712Signed(body);
    }

    // A limit order is moved in place (PUT with the remaining quantity) and cancelled (DELETE by order id).
    [Fact]
    public async Task Modify_amends_the_remaining_quantity_and_cancel_deletes()
    {
        await using var host = await HostWithCredentials();
        // The order shows origQty 0.5 and executedQty 0.2, so 0.3 remains.
        host.Server.AddHttpRoute("GET", "/fapi/v3/order", """{"orderId":777,"clientOrderId":"abc","symbol":"BTCUSDT","status":"PARTIALLY_FILLED","type":"LIMIT","side":"BUY","price":"100","origQty":"0.5","executedQty":"0.2","timeInForce":"GTC"}""");
        host.Server.AddHttpRoute("PUT", "/fapi/v3/order", """{"orderId":777,"clientOrderId":"abc","symbol":"BTCUSDT","status":"PARTIALLY_FILLED","type":"LIMIT","side":"BUY","price":"99","origQty":"0.5"}""");
        host.Server.AddHttpRoute("DELETE", "/fapi/v3/order", """{"orderId":777,"clientOrderId":"abc","symbol":"BTCUSDT","status":"CANCELED"}""");

        // The quantity passed is 0.3, which equals the remaining 0.5 − 0.2, so the PUT field below
        // cannot tell the passed value from a computed remainder.
        var modified = await host.Get<ModifyOrderUseCase>().Execute("Aster", MarketType.Futures, "BTCUSDT", 777, "abc", 99m, 0.3m, OrderSide.Buy, DateTimeOffset.UtcNow);
        var cancelled = await host.Get<CancelOrderUseCase>().Execute("Aster", MarketType.Futures, "BTCUSDT", 777, "abc", DateTimeOffset.UtcNow);

        Assert.True(modified.Success, modified.ErrorMessage);
        var put = HttpUtility.ParseQueryString(host.Server.Requests.Single(r => r.Method == "PUT").Body);
        Assert.Equal(("777", "99", "0.3", "BUY"), (put["orderId"], put["price"], put["quantity"], put["side"]));
        Assert.True(cancelled.Success);
        // Cancel carries its parameters in the query string, not in a body.
        var delete = HttpUtility.ParseQueryString(host.Server.Requests.Single(r => r.Method == "DELETE").Query);
        Assert.Equal(("BTCUSDT", "777"), (delete["symbol"], delete["orderId"]));
    }

    // Rules: cancelling an order the exchange no longer knows (-2011) counts as done; moving a stop is cancel + place,
    // and when the new stop is rejected the old one is put back at its old trigger; a rejected restore is a failure.
    [Fact]
    public async Task Cancel_of_a_gone_order_succeeds_and_a_rejected_stop_move_restores_the_old_stop()
    {
        // A separate host block, so the gone-order case shares no routes with the stop-move runs
        // below.
        await using (var host = await HostWithCredentials())
        {
            host.Server.AddHttpRoute("DELETE", "/fapi/v3/order", """{"code":-2011,"msg":"Unknown order sent."}""", status: 400);

            // Cancels order id 5 with no client id; the only DELETE answer is the -2011 rejection.
            var cancelled = await host.Get<IOrderExecutionServiceFactory>().GetService("Aster", MarketType.Futures)!.Cancel("BTCUSDT", 5, null);

            Assert.True(cancelled.Success);
        }

        // The stop move runs twice: once with the restore of the old stop accepted, once with
        // every POST rejected.
        foreach (var restoreAccepted in new[] { true, false })
        {
            await using var host = await HostWithCredentials();
            if (restoreAccepted)
                host.Server.AddHttpRoute(new HttpRoute { Method = "POST", Path = "/fapi/v3/order", BodyContains = "stopPrice=90&",
                    Body = """{"orderId":901,"clientOrderId":"SLdef","symbol":"BTCUSDT","status":"NEW","type":"STOP_MARKET","side":"SELL","stopPrice":"90"}""" });
            // The lookup gives the old trigger 90, origQty 0 and closePosition true, which the
            // restore reuses.
            host.Server.AddHttpRoute("GET", "/fapi/v3/order", """{"orderId":900,"clientOrderId":"SLabc","symbol":"BTCUSDT","status":"NEW","type":"STOP_MARKET","side":"SELL","price":"0","stopPrice":"90","origQty":"0","closePosition":true,"workingType":"MARK_PRICE"}""");
            host.Server.AddHttpRoute("DELETE", "/fapi/v3/order", """{"orderId":900,"clientOrderId":"SLabc","symbol":"BTCUSDT","status":"CANCELED"}""");
            // Every other POST, including the new stop at 95, is rejected with -2021.
            host.Server.AddHttpRoute("POST", "/fapi/v3/order", """{"code":-2021,"msg":"Order would immediately trigger."}""", status: 400);

            var moved = await host.Get<IOrderExecutionServiceFactory>().GetService("Aster", MarketType.Futures)!
                .Modify("BTCUSDT", 900, "SLabc", 95m, 0m, OrderSide.Sell, ActiveOrderKind.StopLoss);

            Assert.False(moved.Success);
            Assert.StartsWith(restoreAccepted ? "Trading.Error.ModifyRestored" : "Trading.Error.ModifyFailed", moved.ErrorMessage);
            var posts = host.Server.Requests.Where(r => r.Method == "POST" && r.Path == "/fapi/v3/order")
                .Select(r => HttpUtility.ParseQueryString(r.Body)).ToList();
            // POSTs in order: the new stop at 95, then the restore at 90. The cancel of the old
            // stop goes by DELETE and is not in this list.
            Assert.Equal(new[] { "95", "90" }, posts.Select(p => p["stopPrice"]));
            // Both the move and the restore keep type STOP_MARKET and closePosition true from the
            // old order.
            Assert.All(posts, p => Assert.Equal(("STOP_MARKET", "true"), (p["type"], p["closePosition"])));
        }
    }

    // The user-data sync loads the open orders into the active-order store: remaining quantity, stop kind by trigger.
    // Other exchanges' keys are removed first: the composite loader fails as a whole when one of them does.
    [Fact]
    public async Task Open_orders_are_loaded_into_the_active_order_store()
    {
        await using var host = await HostWithCredentials();
        var credentials = host.Get<ICredentialStorage>();
        foreach (var exchange in (await credentials.GetAllExchangeIds()).Where(id => id != "Aster"))
            await credentials.Delete(exchange);
        // Order 1 has origQty 1 and executedQty 0.4, so remaining 0.6 and kind Regular. Order 2 is
        // STOP_MARKET with stopPrice 90 and origQty 0, so price 90, remaining 0 and kind StopLoss.
        host.Server.AddHttpRoute("GET", "/fapi/v3/openOrders", """[{"orderId":1,"clientOrderId":"x1","symbol":"BTCUSDT","status":"NEW","type":"LIMIT","side":"BUY","price":"95","origQty":"1","executedQty":"0.4","time":1700000000000},{"orderId":2,"clientOrderId":"SLabc","symbol":"BTCUSDT","status":"NEW","type":"STOP_MARKET","side":"SELL","price":"0","stopPrice":"90","origQty":"0","closePosition":true}]""");

        await host.Get<IUserDataSyncServiceFactory>().LoadOpenOrdersForSymbol("Aster", MarketType.Futures, "BTCUSDT");

        // Filtered by exchange id as well, since a lookup by symbol alone could also hold other
        // exchanges' orders.
        var orders = host.Get<IActiveOrderStore>().GetBySymbol("BTCUSDT").Where(o => o.ExchangeId == "Aster").OrderBy(o => o.OrderId).ToList();
        Assert.Equal("1:95:0.6:Regular,2:90:0:StopLoss", string.Join(",", orders.Select(o => $"{o.OrderId}:{o.Price}:{o.RemainingQuantity}:{o.Kind}")));
    }

    // An order placed from a window takes the filled part from a later load, and a resync of Aster keeps it open.
    [Fact]
    public async Task A_window_order_takes_the_fill_from_a_load_and_stays_open_after_a_resync()
    {
        await using var host = await HostWithCredentials();
        var credentials = host.Get<ICredentialStorage>();
        foreach (var exchange in (await credentials.GetAllExchangeIds()).Where(id => id != "Aster"))
            await credentials.Delete(exchange);
        host.Server.AddHttpRoute("GET", "/fapi/v3/openOrders", """[{"orderId":1,"clientOrderId":"x1","symbol":"BTCUSDT","status":"NEW","type":"LIMIT","side":"BUY","price":"95","origQty":"1","executedQty":"0.4","time":1700000000000}]""");
        var store = host.Get<IActiveOrderStore>();
        // A pending order already in the store from window w1, with quantities of 1, before any
        // load.
        store.AddOrUpdate(new ActiveOrder(1, "x1", "BTCUSDT", "Aster", MarketType.Futures, 95m, 1m, 1m, OrderSide.Buy, OrderStatus.Pending, sourceWindowId: "w1"));
        var sync = host.Get<IUserDataSyncServiceFactory>();

        await sync.LoadOpenOrdersForSymbol("Aster", MarketType.Futures, "BTCUSDT");
        // The load updates this existing entry from executedQty 0.4: 1 − 0.4 = 0.6.
        Assert.Equal(0.6m, store.Get(1, "BTCUSDT")?.RemainingQuantity);
        // A reload of the whole exchange must keep the window order open with the same remainder,
        // neither dropping nor resetting it.
        await sync.ReloadOpenOrdersForExchangeAsync("Aster", CancellationToken.None);
        Assert.Equal(0.6m, store.Get(1, "BTCUSDT")?.RemainingQuantity);
    }

    // Leverage change, maximum from the brackets, current from the position.
    [Fact]
    public async Task Leverage_is_changed_and_read()
    {
        await using var host = await HostWithCredentials();
        host.Server.AddHttpRoute("POST", "/fapi/v3/leverage", """{"leverage":10,"maxNotionalValue":"1000000","symbol":"BTCUSDT"}""");
        // Max leverage 50 is both the first bracket and the largest, so the test does not tell
        // which of the two picks it.
        host.Server.AddHttpRoute("GET", "/fapi/v3/leverageBrackets", """[{"symbol":"BTCUSDT","brackets":[{"initialLeverage":50},{"initialLeverage":20}]}]""");
        // Current leverage comes from positionRisk's "leverage" of 10; the other position fields
        // are not checked.
        host.Server.AddHttpRoute("GET", "/fapi/v3/positionRisk", """[{"symbol":"BTCUSDT","positionAmt":"0.5","entryPrice":"100","leverage":"10","positionSide":"BOTH","unRealizedProfit":"1.5","marginType":"cross"}]""");
        var useCase = host.Get<ChangeLeverageUseCase>();

        var changed = await useCase.Execute(BtcFutures, 10);

        Assert.True(changed.Success);
        var form = HttpUtility.ParseQueryString(host.Server.Requests.Single(r => r.Path == "/fapi/v3/leverage").Body);
        Assert.Equal(("BTCUSDT", "10"), (form["symbol"], form["leverage"]));
        Assert.Equal(50, await useCase.GetMaxLeverage(BtcFutures));
        Assert.Equal(10, await useCase.GetCurrentLeverage(BtcFutures));
    }

    // Keys that both markets accept are saved with both market types; a signature rejection (-1022) is reported as
    // invalid credentials and nothing is saved.
    [Fact]
    public async Task Credentials_are_validated_against_both_markets_before_saving()
    {
        await using (var host = Host())
        {
            host.Server.AddHttpRoute("GET", "/fapi/v3/account", """{"canTrade":true,"totalWalletBalance":"1","availableBalance":"1","assets":[],"positions":[]}""");
            host.Server.AddHttpRoute("GET", "/api/v3/account", """{"canTrade":true,"balances":[]}""");
            var useCase = host.Get<ManageCredentialsUseCase>();

            Assert.Equal(CredentialValidationResult.Success, await useCase.ValidateAndSave(new AsterCredentials("Aster", Signer, PrivateKey, User)));
            var saved = Assert.IsType<AsterCredentials>(await useCase.GetCredentials("Aster"));
            Assert.Equal(User, saved.WalletAddress);
            // Both markets accepted, so both types are saved, in the order Spot, Futures.
            Assert.Equal(new[] { MarketType.Spot, MarketType.Futures }, saved.ValidMarketTypes);
        }

        await using (var host = Host())
        {
            // Both markets reject with -1022 at HTTP 401.
            host.Server.AddHttpRoute("GET", "/fapi/v3/account", """{"code":-1022,"msg":"Signature for this request is not valid."}""", status: 401);
            host.Server.AddHttpRoute("GET", "/api/v3/account", """{"code":-1022,"msg":"Signature for this request is not valid."}""", status: 401);
            var useCase = host.Get<ManageCredentialsUseCase>();
            // Clears any stored Aster keys first, so the false HasCredentials below can only mean
            // ValidateAndSave saved nothing.
            await useCase.DeleteCredentials("Aster");

            Assert.Equal(CredentialValidationResult.InvalidCredentials, await useCase.ValidateAndSave(new AsterCredentials("Aster", Signer, PrivateKey, User)));
            Assert.False(await useCase.HasCredentials("Aster"));
        }
    }

    // Balances of both markets; spot leaves out empty assets and adds free and locked.
    [Fact]
    public async Task Account_info_gives_the_balances_of_each_market()
    {
        await using var host = await HostWithCredentials();
        host.Server.AddHttpRoute("GET", "/fapi/v3/account", """{"canTrade":true,"totalWalletBalance":"1000.5","availableBalance":"900","assets":[{"asset":"USDT","walletBalance":"1000.5","availableBalance":"900"}],"positions":[]}""");
        // BTC has free and locked 0 and is left out; USDT's total is 50 + 5 = 55.
        host.Server.AddHttpRoute("GET", "/api/v3/account", """{"canTrade":true,"updateTime":1700000000000,"balances":[{"asset":"USDT","free":"50","locked":"5"},{"asset":"BTC","free":"0","locked":"0"}]}""");
        var useCase = host.Get<GetAccountInfoUseCase>();

        var futures = await useCase.Execute("Aster", MarketType.Futures);
        var spot = await useCase.Execute("Aster", MarketType.Spot);

        Assert.Equal(1000.5m, futures!.TotalWalletBalance);
        Assert.Equal("USDT", Assert.Single(futures.Balances).Asset);
        var usdt = Assert.Single(spot!.Balances);
        Assert.Equal(("USDT", 55m), (usdt.Asset, usdt.Total));
    }

    // The private stream opens with a listen key and turns ORDER_TRADE_UPDATE into an execution report.
    [Fact]
    public async Task User_data_stream_reports_order_fills()
    {
        await using var host = await HostWithCredentials();
        // Listen keys and sockets for both markets; the report checked below is sent on the
        // futures socket.
        host.Server.AddHttpRoute("POST", "/fapi/v3/listenKey", """{"listenKey":"LK1"}""");
        host.Server.AddHttpRoute("POST", "/api/v3/listenKey", """{"listenKey":"SLK"}""");
        host.Server.AddWebSocketRule("/ws/LK1");
        host.Server.AddWebSocketRule("/ws/SLK");
        var report = new TaskCompletionSource<IExecutionReport>();
        // Only a BTCUSDT report completes the task, so no other report can win the race.
        using var subscription = host.Get<SubscribeToUserDataUseCase>().SubscribeExecutionReports(r => { if (r.Symbol == "BTCUSDT") report.TrySetResult(r); });

        await host.Server.WaitForClientAsync("/ws/LK1", Wait);
        // x TRADE and X FILLED give ExecutionType.Trade and OrderStatus.Filled. l is the last
        // executed 0.5 and n the commission 0.02.
        await host.Server.SendAsync("/ws/LK1", """{"e":"ORDER_TRADE_UPDATE","E":1700000001000,"T":1700000001000,"o":{"s":"BTCUSDT","c":"abc","S":"BUY","o":"LIMIT","f":"GTC","q":"0.5","p":"100","ap":"100","sp":"0","x":"TRADE","X":"FILLED","i":777,"l":"0.5","z":"0.5","L":"100","N":"USDT","n":"0.02","T":1700000001000,"t":9,"m":true,"R":false,"wt":"CONTRACT_PRICE","ot":"LIMIT","ps":"BOTH","cp":false,"rp":"0"}}""");

        var r = await report.Task.WaitAsync(Wait);
        Assert.Equal((777L, ExecutionType.Trade, OrderStatus.Filled, 0.5m, 0.02m), (r.OrderId, r.ExecutionType, r.OrderStatus, r.LastExecutedQuantity, r.CommissionAmount));
        // The listen key request is signed too: its body carries a 0x signature.
        Assert.Contains(host.Server.Requests, q => q.Method == "POST" && q.Path == "/fapi/v3/listenKey" && q.Body.Contains("signature=0x"));
    }

    // Rule: a stream waiting for keys connects as soon as they are saved, not on its next check a minute later.
    [Fact]
    public async Task User_data_stream_connects_once_keys_are_saved()
    {
        await using var host = Host();
        var credentials = host.Get<ICredentialStorage>();
        // Removes any Aster keys before subscribing, so the stream starts out without keys.
        await credentials.Delete("Aster");
        host.Server.AddHttpRoute("POST", "/fapi/v3/listenKey", """{"listenKey":"LK1"}""");
        host.Server.AddWebSocketRule("/ws/LK1");
        using var subscription = host.Get<SubscribeToUserDataUseCase>().SubscribeExecutionReports(_ => { });
        // Nothing outside shows the stream finding no keys; this gives it the time to.
        await Task.Delay(TimeSpan.FromSeconds(2));

        await credentials.Save(new AsterCredentials("Aster", Signer, PrivateKey, User));

        // The 10 s limit separates a connection triggered by the save from one made on the next
        // periodic check.
        await host.Server.WaitForClientAsync("/ws/LK1", TimeSpan.FromSeconds(10));
    }

    // The futures trade history, and the position's average price worked back from it.
    [Fact]
    public async Task Trade_history_and_the_average_price_of_the_position()
    {
        await using var host = await HostWithCredentials();
        // Two buys of 0.5: id 2 at 110 and id 1 at 100, listed newest first.
        host.Server.AddHttpRoute("GET", "/fapi/v3/userTrades", """[{"symbol":"BTCUSDT","id":2,"orderId":777,"side":"BUY","price":"110","qty":"0.5","realizedPnl":"0","commission":"0.02","commissionAsset":"USDT","time":1700000001000,"maker":true,"buyer":true,"positionSide":"BOTH"},{"symbol":"BTCUSDT","id":1,"orderId":776,"side":"BUY","price":"100","qty":"0.5","realizedPnl":"0","commission":"0.01","commissionAsset":"USDT","time":1700000000000,"maker":false,"buyer":true,"positionSide":"BOTH"}]""");

        var trades = await host.Get<GetUserTradeHistoryUseCase>().Execute(MarketType.Futures, "BTCUSDT");
        // FIFO over a 1 BTC position: (0.5 × 100 + 0.5 × 110) / 1 = 105.
        var average = await host.Get<ComputePositionAverageUseCase>().Compute("Aster", MarketType.Futures, "BTCUSDT", "BTC", AverageCostMethod.Fifo, 1m);

        // Ids are sorted in the assertion, so the order the use case returns does not matter.
        Assert.Equal(new long[] { 1, 2 }, trades.Select(t => t.TradeId).OrderBy(id => id));
        Assert.Contains(trades, t => t.TradeId == 2 && t.Side == OrderSide.Buy && t.Price == 110m && t.IsMaker);
        Assert.True(average!.IsComplete);
        Assert.Equal(105m, average.AvgPrice);
    }

    // A full page of 1000 fills whose oldest millisecond holds one more fill; the next page is asked up to and
    // including that millisecond, so the fill left off the first page still counts.
    [Fact]
    public async Task Fills_sharing_the_oldest_millisecond_of_a_full_page_are_fetched()
    {
        await using var host = await HostWithCredentials();
        const long T = 1700000000000;
        static string Fill(int id, long time, string price, string qty) =>
            $$"""{"symbol":"BTCUSDT","id":{{id}},"orderId":{{id}},"side":"BUY","price":"{{price}}","qty":"{{qty}}","realizedPnl":"0","commission":"0","commissionAsset":"USDT","time":{{time}},"maker":false,"buyer":true,"positionSide":"BOTH"}""";
        // Ids 2..1001. Id 2 is at T and the rest at T + id, so T is the page's oldest time, and
        // 1000 fills of 0.001 at 100 make 1 BTC.
        var firstPage = Enumerable.Range(2, 1000).Select(id => Fill(id, id == 2 ? T : T + id, "100", "0.001"));
        // Answers the page ending at T: fill 2 again plus fill 1, also at T, for 1 BTC at 200. It
        // is registered before the unfiltered route.
        host.Server.AddHttpRoute("GET", "/fapi/v3/userTrades", $"[{Fill(2, T, "100", "0.001")},{Fill(1, T, "200", "1")}]", query: $"endTime={T}");
        // Any other userTrades request gets the full first page.
        host.Server.AddHttpRoute("GET", "/fapi/v3/userTrades", $"[{string.Join(",", firstPage)}]");

        // FIFO over 2 BTC needs 1 BTC at 100 from the first page plus fill 1's 1 BTC at 200.
        var average = await host.Get<ComputePositionAverageUseCase>().Compute("Aster", MarketType.Futures, "BTCUSDT", "BTC", AverageCostMethod.Fifo, 2m);

        Assert.True(average!.IsComplete);
        // (1 × 100 + 1 × 200) / 2 = 150; without fill 1 the history would cover only 1 of the 2
        // BTC.
        Assert.Equal(150m, average.AvgPrice);
    }

    /// <summary>
    /// Checks, independently of the connector's signer, that the signature at the end of <paramref name="body"/> is the
    /// API wallet's ECDSA signature of the EIP-712 digest of the text before it: domain AsterSignTransaction / 1 /
    /// chain 1666 / zero contract, type Message(string msg).
    /// </summary>
    private static void AssertEip712Signed(string body)
    {
        // The signature is the last field, so everything before the last &signature= is the signed
        // text.
        var at = body.LastIndexOf("&signature=", StringComparison.Ordinal);
        var message = body[..at];
        // Hex after the marker with the 0x prefix removed. The 65 bytes are r (32), s (32) and v
        // (1).
        var signature = Convert.FromHexString(body[(at + "&signature=".Length)..].Replace("0x", ""));
        Assert.Equal(65, signature.Length);
        // v is only range-checked; verification below uses r and s against the known public key.
        Assert.Contains(signature[64], new byte[] { 27, 28 });

        // Domain separator: the hash of the domain type string, hashes of name and version, chain
        // id as a 32-byte word, and 32 zero bytes for a zero verifying contract.
        var domain = Keccak(Concat(
            Keccak("EIP712Domain(string name,string version,uint256 chainId,address verifyingContract)"u8.ToArray()),
            Keccak("AsterSignTransaction"u8.ToArray()), Keccak("1"u8.ToArray()), Word(1666), new byte[32]));
        // A string member is encoded as the Keccak of its UTF-8 bytes, so the struct hash is
        // keccak(typeHash || keccak(message)).
        var structHash = Keccak(Concat(Keccak("Message(string msg)"u8.ToArray()), Keccak(Encoding.UTF8.GetBytes(message))));
        // EIP-712 digest: keccak(0x19 0x01 || domainSeparator || structHash).
        var digest = Keccak(Concat(new byte[] { 0x19, 0x01 }, domain, structHash));

        // secp256k1, the curve of Ethereum keys.
        var curve = SecNamedCurves.GetByName("secp256k1");
        var domainParameters = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
        // The public key is d × G for the hex private key d; Normalize gives the affine point the
        // verifier uses.
        var publicKey = new ECPublicKeyParameters(curve.G.Multiply(new Org.BouncyCastle.Math.BigInteger(PrivateKey, 16)).Normalize(), domainParameters);
        var verifier = new ECDsaSigner();
        verifier.Init(false, publicKey);
        // BigInteger(1, bytes) reads r and s as unsigned big-endian numbers.
        Assert.True(verifier.VerifySignature(digest,
            new Org.BouncyCastle.Math.BigInteger(1, signature[..32]), new Org.BouncyCastle.Math.BigInteger(1, signature[32..64])));
    }

    private static byte[] Keccak(byte[] data)
    {
        // KeccakDigest(256) is the original Keccak used by Ethereum, whose padding differs from
        // SHA3-256, so a SHA3 hash would not match.
        var digest = new KeccakDigest(256);
        digest.BlockUpdate(data, 0, data.Length);
        var output = new byte[32];
        digest.DoFinal(output, 0);
        return output;
    }

    /// <summary>
    /// Big-endian 32-byte word from the value's low eight bytes. For example, 1666 = 0x0682 puts
    /// 0x06 in byte 30 and 0x82 in byte 31, with the rest zero.
    /// </summary>
    private static byte[] Word(long value)
    {
        var word = new byte[32];
        for (var i = 0; i < 8; i++) word[31 - i] = (byte)(value >> (8 * i));
        return word;
    }

    /// <summary>
    /// Joins the parts in argument order, as the EIP-712 encodings above require.
    /// </summary>
    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
