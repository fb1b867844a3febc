/*
 * Drives the Hyperliquid connector end to end through the program's use cases and factories,
 * against a loopback server that answers HTTP routes and WebSocket rules by matching substrings of
 * request bodies and subscribe messages. CreateHost registers a test's own routes before the
 * shared catalog routes so they win the first-match lookup, and those catalogs give the perp and
 * spot universes that later resolve symbols, asset ids and precisions. Trading and account tests
 * run inside WithCredentials, which saves the keys in the run's shared store and deletes them
 * afterwards. Recorded requests are read back to compare the exact action JSON, and
 * AssertSignedAsSent re-signs the sent action and nonce with the same key to check the signature.
 * Timing rests on polling with Eventually, 30-second timeouts on first stream items, and frames
 * that are resent until their report arrives.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using StandInServer;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Flip;
using TradeSystem.Abstractions.Listings;
using TradeSystem.Abstractions.MarketData;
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
using TradeSystem.Services.Hyperliquid.Common.Private;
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
/// The Hyperliquid connector (012) through the program's composition, against the stand-in: every REST read is a
/// POST /info told apart by its body's "type", every trading action a signed POST /exchange, and one WebSocket path
/// (/ws) carries the public and private channels. Covered: market data (instruments to the top-of-book feed),
/// placing, moving and cancelling orders, open orders, leverage, credentials, balances, the user-data stream and
/// trade history.
/// </summary>
public class HyperliquidTests
{
    private const string Exchange = "Hyperliquid";
    /// <summary>
    /// One path serves both the public and the private socket (see CreateHost), so every subscribe
    /// message, whichever stream sends it, reaches the same WebSocket rules.
    /// </summary>
    private const string Ws = "/ws";
    // A throwaway key (no funds anywhere); the wallet is its own address unless a test says otherwise.
    private const string Key = "0x4c0883a69102937d6231471b5dbb6204fe5129617082792ae468d01a3f362318";
    /// <summary>
    /// Derived from Key, so the wallet, the signer and the address that open orders, fills and
    /// subscriptions are checked against all agree.
    /// </summary>
    private static readonly string Wallet = HyperliquidSigner.AddressFromPrivateKey(Key);
    /// <summary>
    /// Read once when the class is first used and shared by every test; frames built from it can be
    /// seconds old by the time a later test runs.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// The two numbers are price then quantity precision, the same pair the instruments test reads
    /// back for BTCUSDC from PerpMeta.
    /// </summary>
    private static readonly Instrument BtcPerp = new(Exchange, "BTCUSDC", MarketType.Futures, 0, 5, "BTC", "USDC");
    /// <summary>
    /// Price precision 3 and quantity precision 2 match what the instruments test derives for
    /// HYPEUSDC from SpotMeta.
    /// </summary>
    private static readonly Instrument HypeSpot = new(Exchange, "HYPEUSDC", MarketType.Spot, 3, 2, "HYPE", "USDC");

    /// <summary>
    /// Two arrays paired by position: the universe and the asset contexts. BTC sits at index 0,
    /// which becomes the order's "a":0; ETH's mid 3100.05 has four digits before the point, leaving
    /// one decimal under five significant digits; OLD is flagged delisted and must not surface.
    /// </summary>
    private const string PerpMeta = """[{"universe":[{"szDecimals":5,"name":"BTC","maxLeverage":40},{"szDecimals":4,"name":"ETH","maxLeverage":25},{"szDecimals":2,"name":"OLD","maxLeverage":3,"isDelisted":true}]},[{"funding":"0.0000125","openInterest":"100.5","prevDayPx":"60000.0","dayNtlVlm":"1000000.0","markPx":"61000.0","midPx":"61000.5"},{"funding":"0.00001","openInterest":"1000","prevDayPx":"3000.0","dayNtlVlm":"500000.0","markPx":"3100.0","midPx":"3100.05"},{"markPx":"1.0"}]]""";
    private const string SpotMeta = """[{"tokens":[{"name":"USDC","szDecimals":8,"weiDecimals":8,"index":0},{"name":"PURR","szDecimals":0,"weiDecimals":5,"index":1},{"name":"HYPE","szDecimals":2,"weiDecimals":8,"index":150}],"universe":[{"tokens":[1,0],"name":"PURR/USDC","index":0},{"tokens":[150,0],"name":"@107","index":107}]},[{"dayNtlVlm":"8906.0","markPx":"0.14","midPx":"0.1401","prevDayPx":"0.13","coin":"PURR/USDC"},{"dayNtlVlm":"100000","markPx":"25.0","midPx":"25.01","prevDayPx":"24.0","coin":"@107"}]]""";

    /// <summary>
    /// The route is picked by the "type" field in the JSON body, so one /info path can serve many
    /// distinct reads.
    /// </summary>
    private static HttpRoute Info(string type, string body) =>
        new() { Method = "POST", Path = "/info", BodyContains = $"\"type\":\"{type}\"", Body = body };

    /// <summary>
    /// Matches the exact adjacent "coin" then "interval" fields, so candle requests for different
    /// coins or intervals get different answers; this depends on the connector writing the two
    /// fields in that order with no spaces.
    /// </summary>
    private static HttpRoute Candles(string coin, string interval, string body) =>
        new() { Method = "POST", Path = "/info", BodyContains = $"\"coin\":\"{coin}\",\"interval\":\"{interval}\"", Body = body };

    private static HttpRoute ExchangeReply(string type, string body) =>
        new() { Method = "POST", Path = "/exchange", BodyContains = $"\"type\":\"{type}\"", Body = body };

    /// <summary>
    /// A composition on a stand-in that plays the market catalogs; <paramref name="first"/> adds routes or rules that
    /// must win over the common ones (the first matching route answers).
    /// </summary>
    private static TestHost CreateHost(Action<LoopbackServer>? first = null)
    {
        // Both socket settings point at Ws so the public and private channels share one loopback
        // path.
        var host = TestHost.Create($"hyperliquid.all.ws={Ws}", $"hyperliquid.all.privatews={Ws}");
        // Runs before the common routes are added; since the first matching route answers, a
        // test's routes override the catalogs and the defaults below.
        first?.Invoke(host.Server);
        host.Server.AddHttpRoute(Info("metaAndAssetCtxs", PerpMeta));
        host.Server.AddHttpRoute(Info("spotMetaAndAssetCtxs", SpotMeta));
        // Answers the connector's keepalive ping so idle sockets are not treated as dead during
        // the longer waits.
        host.Server.AddPing(Ws, """{"method":"ping"}""", """{"channel":"pong"}""");
        return host;
    }

    /// <summary>Runs <paramref name="body"/> with Hyperliquid keys saved, and removes them afterwards (the file is shared by the run).</summary>
    private static async Task WithCredentials(TestHost host, Func<Task> body)
    {
        var storage = host.Get<ICredentialStorage>();
        // The wallet address is passed twice, once as the wallet and once as the last field, so
        // the signer's own address fills both roles.
        await storage.Save(new HyperliquidCredentials(Exchange, Wallet, Key, Wallet));
        // The finally block removes the keys even when the body throws, so a failing test leaves
        // no saved credentials for the next one.
        try { await body(); }
        finally { await storage.Delete(Exchange); }
    }

    private static async Task<OrderExecutionResult> PlaceAndWait(TestHost host, Func<bool> place)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inside the use
        // case's result callback.
        var done = new TaskCompletionSource<OrderExecutionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The result handler is attached before placing the order so a quick reply cannot be
        // published before anyone listens.
        using var subscription = host.Get<PlaceOrderUseCase>().SubscribeToResults((intent, result) =>
        {
            // Results of other exchanges are ignored, and TrySetResult ignores any second
            // Hyperliquid result.
            if (intent.Instrument.ExchangeId == Exchange) done.TrySetResult(result);
        });
        // place() returning false means the use case refused the order outright and no result will
        // come, so the test fails here instead of waiting 30 s.
        Assert.True(place());
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Polls the condition every 20 ms until it holds, and throws a TimeoutException naming what
    /// was awaited once the deadline passes.
    /// </summary>
    private static async Task Eventually(Func<bool> condition, string what, double seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Not within {seconds}s: {what}");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Single fails on zero or on more than one /exchange request, which is why tests clear the
    /// recorded requests between actions.
    /// </summary>
    private static RecordedRequest SingleExchangeRequest(TestHost host) => host.Server.Requests.Single(r => r.Path == "/exchange");

    /// <summary>The action as sent ("action" of the body), in its own field order.</summary>
    private static string ActionOf(RecordedRequest request)
    {
        using var doc = JsonDocument.Parse(request.Body);
        // GetRawText returns the action exactly as serialized, so string comparisons also check
        // field order, which matters because the signature covers the action in that order.
        return doc.RootElement.GetProperty("action").GetRawText();
    }

    /// <summary>
    /// The sent signature must be the key's (deterministic) mainnet L1 signature of the action and nonce that were
    /// sent with it: signing anything else, with another key or for the testnet, gives other r/s/v.
    /// </summary>
    private static void AssertSignedAsSent(RecordedRequest request)
    {
        using var doc = JsonDocument.Parse(request.Body);
        var root = doc.RootElement;
        // Rebuilds the action from the sent JSON, keeping its field order, and signs it with the
        // test key and the nonce actually sent; any difference in action, nonce, key or network
        // changes r, s or v.
        var expected = HyperliquidSigner.SignL1Action((HyperliquidMap)ToMsgPackValue(root.GetProperty("action"))!,
            root.GetProperty("nonce").GetInt64(), Key, isMainnet: true);
        var signature = root.GetProperty("signature");
        Assert.Equal((expected.R, expected.S, expected.V),
            (signature.GetProperty("r").GetString(), signature.GetProperty("s").GetString(), signature.GetProperty("v").GetInt32()));
        // The action is also required to carry no vault address, as a JSON null rather than a
        // missing field.
        Assert.Equal(JsonValueKind.Null, root.GetProperty("vaultAddress").ValueKind);
    }

    /// <summary>
    /// Turns the sent JSON back into the map, list and scalar shapes the signer takes; objects are
    /// folded with With in their enumeration order so the rebuilt map matches the original order.
    /// </summary>
    private static object? ToMsgPackValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().Aggregate(new HyperliquidMap(), (map, p) => map.With(p.Name, ToMsgPackValue(p.Value))),
        JsonValueKind.Array => element.EnumerateArray().Select(ToMsgPackValue).ToList(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetInt64(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    // ---------------------------------------------------------------- market data

    [Fact]
    public void Signing_an_L1_action_gives_the_known_vector_on_each_network()
    {
        // A fixed action, nonce and key, with the signature the exchange's own SDK gives for them.
        var action = new HyperliquidMap().With("type", "dummy").With("num", 100000000000L);
        const string key = "0x0123456789012345678901234567890123456789012345678901234567890123";

        // The action, nonce 0 and key are fixed, so the signature is deterministic and can be
        // compared with literal r, s and v.
        var mainnet = HyperliquidSigner.SignL1Action(action, 0, key, isMainnet: true);

        Assert.Equal("0x53749d5b30552aeb2fca34b530185976545bb22d0b3ce6f62e31be961a59298", mainnet.R);
        Assert.Equal("0x755c40ba9bf05223521753995abb2f73ab3229be8ec921f350cb447e384d8ed8", mainnet.S);
        Assert.Equal(27, mainnet.V);
        // The network flag is part of what gets signed, so the same action, nonce and key give a
        // different R for the testnet.
        Assert.NotEqual(mainnet.R, HyperliquidSigner.SignL1Action(action, 0, key, isMainnet: false).R);
    }

    [Fact]
    public async Task Instruments_are_named_base_plus_quote_with_five_significant_price_digits_and_no_delisted_perp()
    {
        await using var host = CreateHost();
        var instruments = host.Get<GetInstrumentsUseCase>();

        // Each market type is fetched separately and keyed by symbol so the assertions can pick
        // instruments by name regardless of order.
        var perp = (await instruments.Execute(Exchange, MarketType.Futures)).ToDictionary(i => i.Symbol.Value);
        var spot = (await instruments.Execute(Exchange, MarketType.Spot)).ToDictionary(i => i.Symbol.Value);

        // OLD is in the perp universe but flagged isDelisted, so only BTC and ETH come through.
        Assert.Equal(new[] { "BTCUSDC", "ETHUSDC" }, perp.Keys.Order());
        Assert.Equal((0, 5), (perp["BTCUSDC"].PricePrecision, perp["BTCUSDC"].QuantityPrecision)); // 61000.5: five digits before the point
        Assert.Equal((1, 4), (perp["ETHUSDC"].PricePrecision, perp["ETHUSDC"].QuantityPrecision));
        Assert.Equal(new[] { "HYPEUSDC", "PURRUSDC" }, spot.Keys.Order());
        Assert.Equal(("HYPE", "USDC", 3, 2), (spot["HYPEUSDC"].BaseAsset, spot["HYPEUSDC"].QuoteAsset, spot["HYPEUSDC"].PricePrecision, spot["HYPEUSDC"].QuantityPrecision));
        Assert.Equal((5, 0), (spot["PURRUSDC"].PricePrecision, spot["PURRUSDC"].QuantityPrecision)); // spot allows 8 - szDecimals places
        // Catalog loading uses only POST /info; no GET or other path is touched.
        Assert.All(host.Server.Requests, r => Assert.Equal(("POST", "/info"), (r.Method, r.Path)));
    }

    [Fact]
    public async Task Order_book_takes_the_l2_snapshot_then_the_best_bid_and_offer_and_trades_stream_by_coin()
    {
        await using var host = CreateHost(server =>
        {
            // The rule fires on the l2Book subscribe for BTC and replies with an acknowledgement
            // and then a two-level snapshot per side.
            server.AddWebSocketRule(Ws, "\"type\":\"l2Book\",\"coin\":\"BTC\"",
                """{"channel":"subscriptionResponse","data":{"method":"subscribe"}}""",
                $$$$"""{"channel":"l2Book","data":{"coin":"BTC","time":{{{{Now}}}},"levels":[[{"px":"61000.0","sz":"1.5","n":3},{"px":"60999.0","sz":"2.0","n":1}],[{"px":"61001.0","sz":"0.5","n":1},{"px":"61002.0","sz":"1.0","n":2}]]}}""");
            // The bbo is stamped 10 ms after the snapshot so it counts as newer and is applied on
            // top of the book.
            server.AddWebSocketRule(Ws, "\"type\":\"bbo\",\"coin\":\"BTC\"",
                $$$$"""{"channel":"bbo","data":{"coin":"BTC","time":{{{{Now + 10}}}},"bbo":[{"px":"61000.5","sz":"0.7","n":1},{"px":"61001.0","sz":"0.4","n":1}]}}""");
            // The trade is stamped now, not at the class's start: the first trades batch keeps only trades of the last 5 s.
            server.AddWebSocketRule(Ws, "\"type\":\"trades\",\"coin\":\"BTC\"",
                $$$$"""{"channel":"trades","data":[{"coin":"BTC","side":"B","px":"61000.5","sz":"0.1","time":{{{{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}},"hash":"0xa","tid":900}]}""");
        });
        // The perp catalog is fetched before any stream for BTCUSDC is opened.
        await host.Get<GetInstrumentsUseCase>().Execute(Exchange, MarketType.Futures);
        var books = new List<OrderBookUpdate>();

        // ToTask subscribes at once, so the trade stream is open before the order book
        // subscription starts the socket traffic.
        var trade = host.Get<SubscribeToTradesUseCase>().GetTradeStream(BtcPerp, "s1").FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();
        // Updates arrive off the test thread, so the list is locked both when adding and when
        // counting.
        using (host.Get<SubscribeToOrderBookUseCase>().GetOrderBookStream(BtcPerp, "s1").Subscribe(b => { lock (books) books.Add(b); }))
            await Eventually(() => { lock (books) return books.Count >= 2; }, "the snapshot and the bbo update");

        var snapshot = books[0];
        Assert.Equal(new[] { 61000m, 60999m }, snapshot.Bids.Select(l => l.Price.Value));
        // After the bbo the best bid is 61000.5 with 0.7, above the snapshot's 61000; on the ask
        // side the 61001 level, the last entry of Asks, now shows the bbo's 0.4 instead of the
        // snapshot's 0.5.
        var last = books[^1];
        Assert.Equal((61000.5m, 0.7m), (last.Bids[0].Price.Value, last.Bids[0].Quantity.Value)); // the bbo bid above the book's
        Assert.Equal((61001m, 0.4m), (last.Asks[^1].Price.Value, last.Asks[^1].Quantity.Value));
        var t = await trade;
        // Side "B" maps to a buy.
        Assert.Equal((61000.5m, 0.1m, TradeSide.Buy), (t.Price.Value, t.Quantity.Value, t.Side));
    }

    [Fact]
    public async Task History_marks_only_finished_candles_closed_and_realtime_follows_the_candle_channel()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); // the closed flag is judged against the clock
        await using var host = CreateHost(server =>
        {
            // The first candle closes at now - 60001, already past, so it is closed; the second
            // closes at now + 59000, still ahead, so it stays open.
            server.AddHttpRoute(Info("candleSnapshot", $$$$"""[{"T":{{{{now - 60001}}}},"c":"61010.0","h":"61020.0","i":"1m","l":"60990.0","n":12,"o":"61000.0","s":"BTC","t":{{{{now - 120000}}}},"v":"1.5"},{"T":{{{{now + 59000}}}},"c":"61015.0","h":"61030.0","i":"1m","l":"61000.0","n":3,"o":"61010.0","s":"BTC","t":{{{{now - 60000}}}},"v":"0.5"}]"""));
            server.AddWebSocketRule(Ws, "\"type\":\"candle\",\"coin\":\"BTC\",\"interval\":\"1m\"",
                $$$$"""{"channel":"candle","data":{"t":{{{{now - 60000}}}},"T":{{{{now + 59000}}}},"s":"BTC","i":"1m","o":"61010.0","c":"61005.0","h":"61030.0","l":"61000.0","v":"2.0","n":7}}""");
        });
        var chart = host.Get<ChartDataUseCase>();

        var history = await chart.LoadHistory(BtcPerp, ChartTimeFrame.OneMinute, limit: 10);

        Assert.Equal(new[] { (61010m, true), (61015m, false) }, history.Select(c => (c.Close, c.IsClosed)));
        // Exactly one candleSnapshot request must have been sent, naming coin BTC and interval 1m.
        var request = host.Server.Requests.Single(r => r.Body.Contains("candleSnapshot"));
        Assert.Contains("\"coin\":\"BTC\"", request.Body);
        Assert.Contains("\"interval\":\"1m\"", request.Body);

        // Waits for the pushed candle by its 61005 close, so any earlier item from the realtime
        // stream is skipped.
        var live = await chart.SubscribeRealtime(BtcPerp, ChartTimeFrame.OneMinute)
            .FirstAsync(c => c.Close == 61005m).Timeout(TimeSpan.FromSeconds(30)).ToTask();
        // The push opens at now - 60000 ms; integer division by 1000 gives the open time in
        // seconds.
        Assert.Equal((now - 60000) / 1000, live.OpenTime); // chart candles open in seconds
    }

    [Fact]
    public async Task Screener_rows_take_the_mid_price_and_the_change_against_the_previous_day()
    {
        await using var host = CreateHost();

        // Both markets at once, with no filter (null) and no sort fields.
        var rows = await host.Get<ScreenerUseCase>().Execute(new[] { (Exchange, MarketType.Futures), (Exchange, MarketType.Spot) }, null, Array.Empty<(ScreenerSortField, bool)>());

        var byKey = rows.ToDictionary(r => r.Ticker.Symbol);
        // Spot pairs appear under their token names: PURR/USDC as PURRUSDC and @107 as HYPEUSDC.
        Assert.Equal(new[] { "BTCUSDC", "ETHUSDC", "HYPEUSDC", "PURRUSDC" }, byKey.Keys.Order());
        // The last price is the mid 61000.5, not the mark 61000; the change is (61000.5 - 60000) /
        // 60000 × 100 = 1.6675, and quote volume is dayNtlVlm.
        Assert.Equal((61000.5m, 1.6675m, 1000000m, "USDC"), (byKey["BTCUSDC"].Ticker.LastPrice, byKey["BTCUSDC"].Ticker.PriceChangePercent, byKey["BTCUSDC"].Ticker.QuoteVolume, byKey["BTCUSDC"].Ticker.QuoteAsset));
        // ETH traced the same way: (3100.05 - 3000) / 3000 × 100 = 3.335.
        Assert.Equal(3.335m, byKey["ETHUSDC"].Ticker.PriceChangePercent);
        var futuresTicker = (await host.Get<ITickerServiceFactory>().GetService(Exchange, MarketType.Futures)!.GetTickers()).Single(t => t.Symbol == "BTCUSDC");
        // 0.0000125 × 100 = 0.00125.
        Assert.Equal(0.00125m, futuresTicker.FundingRate); // hourly funding as a percent
    }

    [Fact]
    public async Task Ticker_and_kline_streams_follow_the_subscribed_symbols()
    {
        await using var host = CreateHost(server =>
        {
            // The push carries contexts for the default dex ("") by universe position: the first
            // is BTC, the second ETH.
            server.AddWebSocketRule(Ws, "allDexsAssetCtxs", """{"channel":"allDexsAssetCtxs","data":{"ctxs":[["",[{"funding":"0.00002","prevDayPx":"60000.0","dayNtlVlm":"2000000.0","markPx":"62000.0","midPx":"62000.5"},{"funding":"0.00001","prevDayPx":"3000.0","dayNtlVlm":"500000.0","markPx":"3100.0","midPx":"3100.05"}]]]}}""");
            server.AddWebSocketRule(Ws, "\"type\":\"candle\",\"coin\":\"BTC\",\"interval\":\"1m\"",
                $$$$"""{"channel":"candle","data":{"t":{{{{Now - 1000}}}},"T":{{{{Now + 59000}}}},"s":"BTC","i":"1m","o":"61000.0","c":"61005.0","h":"61010.0","l":"60995.0","v":"2.0","n":7}}""");
        });
        await host.Get<GetInstrumentsUseCase>().Execute(Exchange, MarketType.Futures);

        var tickers = host.Get<ITickerStreamServiceFactory>().GetService(Exchange, MarketType.Futures)!;
        // The first item is awaited through a task created before the subscriber exists, so the
        // first filtered push cannot be missed.
        var tick = tickers.Stream.FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();
        using (var subscriber = tickers.RegisterSubscriber())
        {
            // Only BTCUSDC is selected, so the ETH context in the same push must be dropped.
            subscriber.Update(new[] { "BTCUSDC" });
            var only = Assert.Single(await tick); // ETH is in the push but not subscribed
            // Last price is the mid 62000.5 and funding is 0.00002 × 100 = 0.002.
            Assert.Equal(("BTCUSDC", 62000.5m, 0.002m), (only.Symbol, only.LastPrice, only.FundingRate));
        }

        var klines = host.Get<IKlineStreamServiceFactory>().GetService(Exchange, MarketType.Futures)!;
        var kline = klines.Stream.FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();
        using (var subscriber = klines.RegisterSubscriber())
        {
            subscriber.Update(new[] { ("BTCUSDC", ScreenerTimeFrame.M1) });
            var k = await kline;
            // Quote volume is base volume times close, 2.0 × 61005 = 122010, and the trade count
            // comes from "n".
            Assert.Equal(("BTCUSDC", 61005m, 2.0m * 61005m, 7L), (k.Symbol, k.ClosePrice, k.QuoteVolume, k.TradeCount));
        }
    }

    [Fact]
    public async Task Pre_launch_monitor_reports_the_instrument_once_the_catalog_lists_it()
    {
        await using var host = CreateHost();
        // ETHUSDC is marked pre-launch with no precisions given; these have to come from the
        // catalog once it lists the symbol.
        var upcoming = new Instrument(Exchange, "ETHUSDC", MarketType.Futures, isPreLaunch: true);

        var listed = await host.Get<MonitorUpcomingInstrumentUseCase>().Execute(upcoming, DateTime.UtcNow)
            .FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();

        // The first emission is the listed instrument, no longer pre-launch, with ETH's catalog
        // precisions 1 and 4.
        Assert.Equal(("ETHUSDC", false, 1, 4), (listed.Symbol.Value, listed.IsPreLaunch, listed.PricePrecision, listed.QuantityPrecision));
    }

    [Fact]
    public async Task A_perp_first_traded_within_thirty_days_is_announced_live_from_its_first_hourly_candle()
    {
        const long day = 24L * 60 * 60 * 1000;
        // Start of the UTC day five days before Now's day: Now / day truncates to whole days, so
        // if Now is 10.5 days after the epoch, firstDay is the start of day 5.
        var firstDay = (Now / day - 5) * day;
        await using var host = CreateHost(server =>
        {
            // BTC's earliest daily candle is at firstDay, five days back and thus within thirty
            // days.
            server.AddHttpRoute(Candles("BTC", "1d",
                $$$$"""[{"t":{{{{firstDay}}}},"T":{{{{firstDay + day - 1}}}},"s":"BTC","i":"1d","o":"1","c":"1","h":"1","l":"1","v":"1","n":1},{"t":{{{{firstDay + day}}}},"T":{{{{firstDay + 2 * day - 1}}}},"s":"BTC","i":"1d","o":"1","c":"1","h":"1","l":"1","v":"1","n":1}]"""));
            // The first hourly candle opens three hours into firstDay; that open time becomes the
            // listing's live time.
            server.AddHttpRoute(Candles("BTC", "1h",
                $$$$"""[{"t":{{{{firstDay + 3 * 3600000}}}},"T":{{{{firstDay + 4 * 3600000 - 1}}}},"s":"BTC","i":"1h","o":"1","c":"1","h":"1","l":"1","v":"1","n":1}]"""));
            // ETH has traded for a year: not a new listing.
            server.AddHttpRoute(Candles("ETH", "1d",
                $$$$"""[{"t":{{{{firstDay - 365 * day}}}},"T":{{{{firstDay - 364 * day - 1}}}},"s":"ETH","i":"1d","o":"1","c":"1","h":"1","l":"1","v":"1","n":1}]"""));
        });
        var source = host.Get<IListingAnnouncementSourceFactory>().Get(Exchange, MarketType.Futures)!;
        var changes = new List<ListingChange>();
        using var subscription = source.Changes.Subscribe(c => { lock (changes) changes.Add(c); });

        // Asking for the current listings starts the check that emits changes on the subscription
        // made just before.
        await source.GetCurrentAsync(CancellationToken.None);

        await Eventually(() => { lock (changes) return changes.Count >= 1; }, "the BTC listing");
        await Task.Delay(200); // room for a wrong ETH announcement to show
        // Exactly one change: the BTC listing, with no announcement for ETH.
        var added = Assert.Single(changes);
        Assert.Equal((ListingChangeKind.Added, "BTCUSDC", ListingStatus.Live), (added.Kind, added.Listing.Symbol.Value, added.Listing.Status));
        // firstDay + 3 × 3600000 ms is the open of the first hourly candle.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(firstDay + 3 * 3600000).UtcDateTime, added.Listing.FirstSeenLiveAt);
    }

    [Fact]
    public async Task Top_of_book_feed_streams_the_best_bid_and_offer_of_a_perp()
    {
        await using var host = CreateHost(server =>
            server.AddWebSocketRule(Ws, "\"type\":\"bbo\",\"coin\":\"BTC\"",
                $$$$"""{"channel":"bbo","data":{"coin":"BTC","time":{{{{Now}}}},"bbo":[{"px":"61000.5","sz":"0.7","n":1},{"px":"61001.0","sz":"0.4","n":1}]}}"""));
        // The perp catalog is fetched before the feed is asked for BTCUSDC.
        await host.Get<GetInstrumentsUseCase>().Execute(Exchange, MarketType.Futures);
        var feed = host.Get<ITopOfBookFeedFactory>().GetFeed(Exchange, MarketType.Futures)!;

        // The quote task subscribes before the subscriber picks a symbol, so the first pushed
        // quote is caught.
        var quote = feed.Quotes.FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();
        using var subscriber = feed.RegisterSubscriber();
        subscriber.Update(new[] { "BTCUSDC" });
        var q = await quote;

        // The bbo's two entries are bid then ask: 61000.5 with 0.7 and 61001 with 0.4.
        Assert.Equal(("BTCUSDC", 61000.5m, 61001m, 0.7m, 0.4m), (q.Symbol, q.Bid, q.Ask, q.BidQuantity, q.AskQuantity));
    }

    // ---------------------------------------------------------------- trading

    [Fact]
    public async Task Limit_order_is_rounded_to_the_exchange_grid_signed_and_sent_to_exchange()
    {
        await using var host = CreateHost(server =>
            server.AddHttpRoute(ExchangeReply("order", """{"status":"ok","response":{"type":"order","data":{"statuses":[{"resting":{"oid":777}}]}}}""")));
        await WithCredentials(host, async () =>
        {
            // The private stream is started with the saved keys before the order is placed through
            // the use case.
            await host.Composition.StartWithPrivateStream(Exchange);

            var result = await PlaceAndWait(host, () => host.Get<PlaceOrderUseCase>().PlaceLimit(BtcPerp, OrderSide.Buy, 60000.4m, 0.001234m));

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(777, result.OrderId);
            var sent = SingleExchangeRequest(host);
            // Buy price floored to five significant digits, size truncated to szDecimals 5, asset = universe index.
            Assert.StartsWith("""{"type":"order","orders":[{"a":0,"b":true,"p":"60000","s":"0.00123","r":false,"t":{"limit":{"tif":"Gtc"}},"c":"0x""", ActionOf(sent));
            Assert.EndsWith("""}],"grouping":"na"}""", ActionOf(sent));
            AssertSignedAsSent(sent);
        });
    }

    [Fact]
    public async Task Market_order_is_an_ioc_limit_five_percent_through_the_book_and_spot_uses_the_spot_asset_id_and_a_rejection_fails()
    {
        await using var host = CreateHost(server =>
        {
            // Registered first so a spot order (asset 10107) gets the funds error, while every
            // other order falls through to the fill reply below.
            server.AddHttpRoute(new HttpRoute { Method = "POST", Path = "/exchange", BodyContains = "\"a\":10107", Body = """{"status":"ok","response":{"type":"order","data":{"statuses":[{"error":"Insufficient spot balance asset=150"}]}}}""" });
            server.AddHttpRoute(ExchangeReply("order", """{"status":"ok","response":{"type":"order","data":{"statuses":[{"filled":{"totalSz":"0.01","avgPx":"60990.0","oid":778}}]}}}"""));
        });
        // The spot catalog is loaded so HYPEUSDC resolves to pair @107 and its asset id.
        await host.Get<GetInstrumentsUseCase>().Execute(Exchange, MarketType.Spot);
        var execution = host.Get<IOrderExecutionServiceFactory>();
        await WithCredentials(host, async () =>
        {
            // A market sell with best bid 61000 and ask 61001 is sent as an IOC limit 5% through
            // the book: 61000 × 0.95 = 57950.
            var sell = new OrderIntentBuilder().WithInstrument(BtcPerp).WithSide(OrderSide.Sell).WithType(OrderType.Market)
                .WithPrice(61000m).WithBestPrices(61000m, 61001m).WithQuantity(0.01m).Build();
            var market = await execution.GetService(Exchange, MarketType.Futures)!.Execute(sell);

            Assert.True(market.Success, market.ErrorMessage);
            Assert.Equal(778, market.OrderId);
            Assert.StartsWith("""{"type":"order","orders":[{"a":0,"b":false,"p":"57950","s":"0.01","r":false,"t":{"limit":{"tif":"Ioc"}}""", ActionOf(SingleExchangeRequest(host)));

            // Cleared so the next SingleExchangeRequest sees only the spot order.
            host.Server.ClearRecords();
            var buy = new OrderIntentBuilder().WithInstrument(HypeSpot).WithSide(OrderSide.Buy).WithType(OrderType.Limit)
                .WithPrice(25.0123m).WithQuantity(1.239m).Build();
            var spot = await execution.GetService(Exchange, MarketType.Spot)!.Execute(buy);

            // The exchange answered with status ok, but the order's own status is an error, so the
            // result fails.
            Assert.False(spot.Success);
            Assert.Equal("Trading.Error.InsufficientFunds", spot.ErrorMessage); // the exchange's text mapped to its message key
            Assert.StartsWith("""{"type":"order","orders":[{"a":10107,"b":true,"p":"25.012","s":"1.23",""", ActionOf(SingleExchangeRequest(host)));
        });
    }

    [Fact]
    public async Task Cancel_goes_by_asset_and_order_id_and_a_modify_finds_the_moved_order_by_its_cloid()
    {
        await using var host = CreateHost(server =>
        {
            server.AddHttpRoute(ExchangeReply("cancel", """{"status":"ok","response":{"type":"cancel","data":{"statuses":["success"]}}}"""));
            server.AddHttpRoute(ExchangeReply("modify", """{"status":"ok","response":{"type":"default"}}"""));
            // orderStatus reports oid 777 with a cloid; the modify relies on it to find the order
            // again.
            server.AddHttpRoute(Info("orderStatus", $$$$"""{"status":"order","order":{"order":{"coin":"BTC","side":"B","limitPx":"60000.0","sz":"0.001","oid":777,"timestamp":{{{{Now}}}},"origSz":"0.001","cloid":"0x00aabbccddeeff0011223344556677aa","orderType":"Limit","tif":"Gtc","reduceOnly":false,"isTrigger":false,"triggerPx":"0.0","isPositionTpsl":false},"status":"open","statusTimestamp":{{{{Now}}}}}}"""));
            // After the move the order rests under a new oid with the same cloid.
            server.AddHttpRoute(Info("frontendOpenOrders", $$$$"""[{"coin":"BTC","side":"B","limitPx":"60100.0","sz":"0.001","oid":790,"timestamp":{{{{Now + 1}}}},"origSz":"0.001","cloid":"0x00aabbccddeeff0011223344556677aa","orderType":"Limit","tif":"Gtc","reduceOnly":false,"isTrigger":false,"triggerPx":"0.0","isPositionTpsl":false}]"""));
        });
        await WithCredentials(host, async () =>
        {
            // No client id is given (empty string), so the cancel goes by asset 0 and oid 777.
            var cancel = await host.Get<CancelOrderUseCase>().Execute(Exchange, MarketType.Futures, "BTCUSDC", 777, "", DateTimeOffset.UtcNow);

            Assert.True(cancel.Success, cancel.ErrorMessage);
            var cancelRequest = SingleExchangeRequest(host);
            Assert.Equal("""{"type":"cancel","cancels":[{"a":0,"o":777}]}""", ActionOf(cancelRequest));
            AssertSignedAsSent(cancelRequest);

            host.Server.ClearRecords();
            // The modify reply carries no order id; 790 can only come from the open-orders list,
            // where the order rests under the cloid orderStatus gave for 777.
            var modify = await host.Get<ModifyOrderUseCase>().Execute(Exchange, MarketType.Futures, "BTCUSDC", 777, "", 60100m, 0.001m, OrderSide.Buy, DateTimeOffset.UtcNow);

            Assert.True(modify.Success, modify.ErrorMessage);
            Assert.Equal(790, modify.OrderId);
            var modifyRequest = SingleExchangeRequest(host);
            // The modify names the old oid 777 and a full new order at 60100 for 0.001.
            Assert.StartsWith("""{"type":"modify","oid":777,"order":{"a":0,"b":true,"p":"60100","s":"0.001","r":false,"t":{"limit":{"tif":"Gtc"}}""", ActionOf(modifyRequest));
            AssertSignedAsSent(modifyRequest);
        });
    }

    [Fact]
    public async Task Open_orders_of_the_perp_market_are_loaded_with_their_kind_and_client_id()
    {
        await using var host = CreateHost(server =>
            server.AddHttpRoute(Info("frontendOpenOrders", $$$$"""[{"coin":"BTC","side":"B","limitPx":"60000.0","sz":"0.001","oid":777,"timestamp":{{{{Now}}}},"origSz":"0.002","cloid":"0x00aabbccddeeff0011223344556677aa","orderType":"Limit","tif":"Gtc","reduceOnly":false,"isTrigger":false,"triggerPx":"0.0","triggerCondition":"N/A","isPositionTpsl":false},{"coin":"BTC","side":"A","limitPx":"55000.0","sz":"0.01","oid":778,"timestamp":{{{{Now}}}},"origSz":"0.01","cloid":null,"orderType":"Stop Market","tif":null,"reduceOnly":true,"isTrigger":true,"triggerPx":"55000.0","triggerCondition":"Price below 55000","isPositionTpsl":true},{"coin":"@107","side":"B","limitPx":"20.0","sz":"1.0","oid":779,"timestamp":{{{{Now}}}},"origSz":"1.0","orderType":"Limit","tif":"Gtc","reduceOnly":false,"isTrigger":false,"triggerPx":"0.0","isPositionTpsl":false}]""")));
        await WithCredentials(host, async () =>
        {
            // The Hyperliquid perp loader is picked among all registered loaders by market type
            // and type-name prefix.
            var loader = host.Composition.Services.GetServices<IOpenOrdersLoader>().Single(l => l.MarketType == MarketType.Futures && l.GetType().Name.StartsWith(Exchange));

            var open = (await loader.LoadOpenOrders()).OrderBy(o => o.OrderId).ToList();

            Assert.Equal(new long[] { 777, 778 }, open.Select(o => o.OrderId)); // the spot order (@107) is not the perp loader's
            // Original size comes from origSz (0.002) and remaining from sz (0.001).
            Assert.Equal(("BTCUSDC", OrderSide.Buy, 60000m, 0.002m, 0.001m, ActiveOrderKind.Regular), (open[0].Symbol, open[0].Side, open[0].Price, open[0].OriginalQuantity, open[0].RemainingQuantity, open[0].Kind));
            // A Stop Market order on side "A" is loaded as a sell of kind StopLoss.
            Assert.Equal((OrderSide.Sell, ActiveOrderKind.StopLoss), (open[1].Side, open[1].Kind));
            // Open orders are queried for the configured wallet address.
            Assert.Contains($"\"user\":\"{Wallet}\"", host.Server.Requests.Single(r => r.Body.Contains("frontendOpenOrders")).Body);
        });
    }

    [Fact]
    public async Task Leverage_change_keeps_the_current_margin_mode_and_reads_max_and_current_leverage()
    {
        await using var host = CreateHost(server =>
        {
            server.AddHttpRoute(ExchangeReply("updateLeverage", """{"status":"ok","response":{"type":"default"}}"""));
            // The current setting is isolated at 20, so the update must keep isCross false.
            server.AddHttpRoute(Info("activeAssetData", """{"user":"0x0","coin":"BTC","leverage":{"type":"isolated","value":20},"maxTradeSzs":["1","1"],"availableToTrade":["1","1"],"markPx":"61000.0"}"""));
        });
        await WithCredentials(host, async () =>
        {
            var leverage = host.Get<ChangeLeverageUseCase>();

            var result = await leverage.Execute(BtcPerp, 15);

            Assert.True(result.Success, result.ErrorMessage);
            var sent = SingleExchangeRequest(host);
            // BTC is asset 0; only the leverage changes to 15 while the isolated mode read from
            // activeAssetData is kept.
            Assert.Equal("""{"type":"updateLeverage","asset":0,"isCross":false,"leverage":15}""", ActionOf(sent));
            AssertSignedAsSent(sent);
            // Maximum leverage 40 comes from BTC's maxLeverage in the perp catalog, and current
            // leverage 20 from activeAssetData.
            Assert.Equal(40, await leverage.GetMaxLeverage(BtcPerp));
            Assert.Equal(20, await leverage.GetCurrentLeverage(BtcPerp));
        });
    }

    // ---------------------------------------------------------------- account and user data

    [Theory]
    [InlineData("user", null, CredentialValidationResult.Success)]                 // the key is the wallet's own
    [InlineData("user", 0L, CredentialValidationResult.Success)]                   // an API agent of the wallet without expiry
    [InlineData("user", 1L, CredentialValidationResult.InvalidCredentials)]        // an agent that expired
    [InlineData("missing", null, CredentialValidationResult.InvalidCredentials)]   // no such wallet
    public async Task A_key_is_valid_for_its_own_wallet_or_as_a_live_api_agent_of_it(string role, long? agentValidUntil, CredentialValidationResult expected)
    {
        const string otherWallet = "0x1111111111111111111111111111111111111111";
        // Without an expiry value the key checks against its own wallet; otherwise against another
        // wallet, which the key can pass only as a listed agent.
        var wallet = agentValidUntil is null ? Wallet : otherWallet;
        await using var host = CreateHost(server =>
        {
            server.AddHttpRoute(Info("userRole", $$$$"""{"role":"{{{{role}}}}"}"""));
            // The agent address is sent in upper-case hex with a lower-case 0x prefix, so matching
            // it to the signer's address must ignore case; validUntil defaults to 0 when the case
            // gives none.
            server.AddHttpRoute(Info("extraAgents", $$$$"""[{"name":"bot","address":"{{{{Wallet.ToUpperInvariant().Replace("0X", "0x")}}}}","validUntil":{{{{agentValidUntil ?? 0}}}}}]"""));
        });
        var storage = host.Get<ICredentialStorage>();
        try
        {
            // Validation and saving go through one call; the result decides whether anything is
            // stored.
            var result = await host.Get<ManageCredentialsUseCase>().ValidateAndSave(new HyperliquidCredentials(Exchange, wallet, Key, wallet), MarketType.Futures);

            Assert.Equal(expected, result);
            // The role is looked up for the wallet being validated, not for the signer's own
            // address.
            Assert.Contains($"\"user\":\"{wallet}\"", host.Server.Requests.First(r => r.Body.Contains("userRole")).Body);
            var saved = await storage.Get(Exchange);
            // Keys are stored only on success; any other result leaves the store empty for
            // Hyperliquid.
            if (expected == CredentialValidationResult.Success)
                Assert.Equal(wallet, Assert.IsType<HyperliquidCredentials>(saved).WalletAddress);
            else
                Assert.Null(saved);
        }
        finally { await storage.Delete(Exchange); }
    }

    [Fact]
    public async Task Perp_account_is_the_margin_summary_with_open_positions_and_spot_lists_nonzero_tokens()
    {
        await using var host = CreateHost(server =>
        {
            server.AddHttpRoute(Info("spotClearinghouseState", """{"balances":[{"coin":"USDC","token":0,"hold":"10.0","total":"250.5","entryNtl":"0.0"},{"coin":"PURR","token":1,"hold":"0.0","total":"0.0","entryNtl":"0.0"},{"coin":"HYPE","token":150,"hold":"0.0","total":"3.0","entryNtl":"75.0"}]}"""));
            // The flat marginSummary and the crossMarginSummary differ in account value (1000.0
            // and 1000.5) so the assertion shows which one was read; ETH's szi is 0.
            server.AddHttpRoute(Info("clearinghouseState", $$$$"""{"marginSummary":{"accountValue":"1000.0"},"crossMarginSummary":{"accountValue":"1000.5","totalNtlPos":"610.0","totalRawUsd":"390.5","totalMarginUsed":"61.0"},"withdrawable":"939.5","assetPositions":[{"type":"oneWay","position":{"coin":"BTC","szi":"-0.01","entryPx":"60000.0","positionValue":"610.0","unrealizedPnl":"-10.0","returnOnEquity":"0.1","liquidationPx":"90000.0","marginUsed":"61.0","maxLeverage":40,"leverage":{"type":"isolated","value":10,"rawUsd":"-549.0"}}},{"type":"oneWay","position":{"coin":"ETH","szi":"0.0","entryPx":"3000.0","unrealizedPnl":"0.0","leverage":{"type":"cross","value":5}}}],"time":{{{{Now}}}}}"""));
        });
        await WithCredentials(host, async () =>
        {
            var account = host.Get<GetAccountInfoUseCase>();

            var perp = await account.Execute(Exchange, MarketType.Futures);
            var spot = await account.Execute(Exchange, MarketType.Spot);

            Assert.NotNull(perp);
            var usdc = Assert.Single(perp.Balances);
            // Free is withdrawable 939.5, locked is totalMarginUsed 61 and total is the cross
            // account value 1000.5.
            Assert.Equal(("USDC", 939.5m, 61m, 1000.5m), (usdc.Asset, usdc.Free, usdc.Locked, usdc.Total)); // the cross summary, not the flat one
            var position = Assert.Single(perp.Positions);
            // Only BTC, with its nonzero szi, becomes a position; the short size stays negative.
            Assert.Equal(("BTCUSDC", -0.01m, 60000m, -10m), (position.Symbol, position.PositionAmt, position.EntryPrice, position.UnrealizedProfit));
            Assert.NotNull(spot);
            // Free is total minus hold, 250.5 - 10 = 240.5 for USDC; PURR with zero total is left
            // out.
            Assert.Equal(new[] { ("USDC", 240.5m, 10m), ("HYPE", 3m, 0m) }, spot.Balances.Select(b => (b.Asset, b.Free, b.Locked)));
        });
    }

    [Fact]
    public async Task Order_updates_and_fills_of_the_private_socket_reach_the_execution_reports()
    {
        await using var host = CreateHost(server =>
        {
            server.AddWebSocketRule(Ws, "\"type\":\"orderUpdates\"",
                $$$$"""{"channel":"orderUpdates","data":[{"order":{"coin":"BTC","side":"B","limitPx":"60000.0","sz":"0.001","oid":777,"timestamp":{{{{Now}}}},"origSz":"0.002","cloid":"0x00aabbccddeeff0011223344556677aa"},"status":"open","statusTimestamp":{{{{Now}}}}}]}""");
            server.AddWebSocketRule(Ws, "\"type\":\"userFills\"",
                $$$$"""{"channel":"userFills","data":{"isSnapshot":false,"user":"{{{{Wallet}}}}","fills":[{"coin":"BTC","px":"60000.0","sz":"0.001","side":"B","time":{{{{Now}}}},"startPosition":"0.0","dir":"Open Long","closedPnl":"0.0","hash":"0x5","oid":777,"crossed":false,"fee":"0.01","tid":6001,"feeToken":"USDC","cloid":"0x00aabbccddeeff0011223344556677aa"}]}}""");
        });
        var reports = new List<IExecutionReport>();
        // Reports are collected from before the keys are saved, so every report from the private
        // socket is seen.
        using var subscription = host.Get<SubscribeToUserDataUseCase>().SubscribeExecutionReports(r => { lock (reports) reports.Add(r); });
        await WithCredentials(host, async () =>
        {
            await Eventually(() => { lock (reports) return reports.Any(r => r.ExecutionType == ExecutionType.Trade); }, "the fill report", 10);

            lock (reports)
            {
                var perp = reports.Where(r => r.Symbol == "BTCUSDC").ToList();
                // The "open" order update becomes a New report for oid 777.
                Assert.Contains(perp, r => r.ExecutionType == ExecutionType.New && r.OrderId == 777);
                var fill = perp.Single(r => r.ExecutionType == ExecutionType.Trade);
                // The fill report carries oid 777, trade id 6001, and the fill's size and price.
                Assert.Equal((777L, 6001L, 0.001m, 60000m), (fill.OrderId, fill.TradeId, fill.LastExecutedQuantity, fill.LastExecutedPrice));
            }
            // The userFills subscribe message must name the wallet address.
            var subscribe = await host.Server.WaitForMessageAsync(m => m.Text.Contains("\"type\":\"userFills\""), TimeSpan.FromSeconds(30));
            Assert.Contains(Wallet, subscribe.Text);
        });
    }

    [Fact]
    public async Task A_loaded_stop_order_keeps_its_meta_and_fill_total_across_a_reconnect_and_a_fill_after_its_filled_status()
    {
        // A stop-loss of 0.01 with 0.002 filled before the load.
        await using var host = CreateHost(server =>
            server.AddHttpRoute(Info("frontendOpenOrders", $$$$"""[{"coin":"BTC","side":"A","limitPx":"55000.0","sz":"0.008","oid":778,"timestamp":{{{{Now}}}},"origSz":"0.01","cloid":null,"orderType":"Stop Market","tif":null,"reduceOnly":true,"isTrigger":true,"triggerPx":"55000.0","isPositionTpsl":false}]""")));
        // Builds a sell fill of oid 778 at 55000 with the given trade id and size.
        string Fill(long tid, string size) =>
            $$$$"""{"channel":"userFills","data":{"isSnapshot":false,"user":"{{{{Wallet}}}}","fills":[{"coin":"BTC","px":"55000.0","sz":"{{{{size}}}}","side":"A","time":{{{{Now}}}},"startPosition":"0.01","dir":"Close Long","closedPnl":"0.0","hash":"0x6","oid":778,"crossed":true,"fee":"0.01","tid":{{{{tid}}}},"feeToken":"USDC"}]}}""";
        var reports = new List<IExecutionReport>();
        // The frame is sent again until its report has come, as a reconnect may drop it; the stream drops repeats.
        async Task Push(string frame, Func<IExecutionReport, bool> match)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                // Stops as soon as a matching report is recorded; until then the frame is resent
                // every 250 ms for up to 30 s.
                lock (reports) if (reports.Any(match)) return;
                if (DateTime.UtcNow > deadline) throw new TimeoutException(frame);
                await host.Server.SendAsync(Ws, frame);
                await Task.Delay(250);
            }
        }
        await WithCredentials(host, async () =>
        {
            // The stop order is loaded first, so its type, stop price and the 0.002 already filled
            // are known before any fill arrives.
            await host.Composition.Services.GetServices<IOpenOrdersLoader>().Single(l => l.MarketType == MarketType.Futures && l.GetType().Name.StartsWith(Exchange)).LoadOpenOrders();
            using var subscription = host.Get<SubscribeToUserDataUseCase>().SubscribeExecutionReports(r => { lock (reports) reports.Add(r); });
            // Waits for the userFills subscription so pushed frames reach a subscribed stream.
            await host.Server.WaitForMessageAsync(m => m.Text.Contains("\"type\":\"userFills\""), TimeSpan.FromSeconds(30));
            await Push(Fill(7001, "0.003"), r => r.TradeId == 7001);

            // The connection switch reconnects the stream while the order is live.
            foreach (var stream in host.Composition.Services.GetServices<IReconnectableUserDataStream>().Where(s => s.ExchangeId == Exchange))
                await stream.ReconnectAsync();

            // The filled status is handled before the order's last fill.
            await Push($$$$"""{"channel":"orderUpdates","data":[{"order":{"coin":"BTC","side":"A","limitPx":"55000.0","sz":"0.0","oid":778,"timestamp":{{{{Now}}}},"origSz":"0.01"},"status":"filled","statusTimestamp":{{{{Now + 1}}}}}]}""",
                r => r.OrderStatus == OrderStatus.Filled);
            // This last fill comes after the filled status and must still be reported.
            await Push(Fill(7002, "0.005"), r => r.TradeId == 7002);

            lock (reports)
            {
                var last = reports.Single(r => r.TradeId == 7002);
                // The cumulative total is 0.002 filled before the load + 0.003 + 0.005 = 0.01, and
                // type and stop price still come from the loaded order after the reconnect.
                Assert.Equal((OrderType.StopLoss, 55000m, 0.01m), (last.OrderType, last.StopPrice, last.CumulativeFilledQuantity));
            }
        });
    }

    [Fact]
    public async Task Fills_are_split_by_market_and_give_the_position_average()
    {
        await using var host = CreateHost(server =>
            server.AddHttpRoute(Info("userFillsByTime", $$$$"""[{"coin":"BTC","px":"61000.0","sz":"0.01","side":"B","time":{{{{Now - 5000}}}},"startPosition":"0.0","dir":"Open Long","closedPnl":"0.0","hash":"0x3","oid":777,"crossed":true,"fee":"0.27","tid":5001,"feeToken":"USDC"},{"coin":"BTC","px":"62000.0","sz":"0.01","side":"B","time":{{{{Now - 4500}}}},"startPosition":"0.01","dir":"Open Long","closedPnl":"0.0","hash":"0x4","oid":780,"crossed":false,"fee":"0.1","tid":5003,"feeToken":"USDC"},{"coin":"@107","px":"25.0","sz":"1.0","side":"B","time":{{{{Now - 4000}}}},"startPosition":"2.0","dir":"Buy","closedPnl":"0.0","hash":"0x4","oid":779,"crossed":false,"fee":"0.01","tid":5002,"feeToken":"HYPE"}]""")));
        await WithCredentials(host, async () =>
        {
            // Only the @107 fill belongs to HYPEUSDC's spot market; the BTC fills are left to the
            // perp side.
            var spot = await host.Get<GetCompletedTradesForChartUseCase>().LoadFillsAndTradesSnapshot(Exchange, MarketType.Spot, "HYPEUSDC");
            var spotFill = Assert.Single(spot.Fills);
            // "crossed": false is reported as a maker fill, and the fee is kept in its own token,
            // HYPE.
            Assert.Equal(("HYPEUSDC", 5002L, 25m, 1m, 0.01m, "HYPE", true), (spotFill.Symbol, spotFill.TradeId, spotFill.Price, spotFill.Quantity, spotFill.Commission, spotFill.CommissionAsset, spotFill.IsMaker));

            // FIFO over a held quantity of 0.02 starting from a flat position uses both BTC buys
            // of 0.01.
            var average = await host.Get<ComputePositionAverageUseCase>().Compute(Exchange, MarketType.Futures, "BTCUSDC", "BTC", AverageCostMethod.Fifo, 0.02m);
            Assert.NotNull(average);
            Assert.True(average.IsComplete);
            // The two buys give (0.01 × 61000 + 0.01 × 62000) / 0.02 = 61500 over the full 0.02.
            Assert.Equal((61500m, 0.02m), (average.AvgPrice, average.Quantity));
        });
    }
}
