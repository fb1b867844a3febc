/*
 * Tests the Bitget connector end to end through the composition that TestHost builds. A local
 * server answers Bitget REST and WebSocket paths with canned JSON replies and records every
 * request. Each test creates its own host and registers routes, then calls services or use cases.
 * For private calls it saves keys through WithCredentials, which deletes them afterwards. Order
 * placements are published through use cases, and PlaceAndWait captures the result pushed to
 * subscribers, which needs the composition started first. Recorded requests are then checked for
 * path, query and body fragments, and AssertSigned recomputes their signature headers.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Screener;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.UseCases.Account;
using TradeSystem.UseCases.Position;
using TradeSystem.UseCases.Trading;
using TradeSystem.UseCases.UserData;

namespace TradeSystem.Tests;

/// <summary>
/// The Bitget connector (009) through the program's composition, against the stand-in: tickers and the screener
/// kline stream, spot orders, credentials, the USDT-futures account and trade history.
/// Parts that read the absent hidden-string table (the futures order book and trading, the ticker stream,
/// leverage, the user-data streams) are not tested here.
/// </summary>
public class BitgetTests
{
    /// <summary>
    /// Selects the connector's services, names the saved credentials, and filters the results that
    /// PlaceAndWait receives.
    /// </summary>
    private const string Exchange = "Bitget";
    private const string PlaceOrderPath = "/api/v2/spot/trade/place-order";
    private const string PlacePlanOrderPath = "/api/v2/spot/trade/place-plan-order";
    private const string CancelOrderPath = "/api/v2/spot/trade/cancel-order";
    private const string CancelPlanOrderPath = "/api/v2/spot/trade/cancel-plan-order";
    /// <summary>
    /// Modify has no endpoint of its own here: it goes to cancel-replace, which also carries the
    /// new client id.
    /// </summary>
    private const string ModifyOrderPath = "/api/v2/spot/trade/cancel-replace-order";
    /// <summary>
    /// Used for both the account snapshot and credential validation, so key checks hit the futures
    /// account endpoint.
    /// </summary>
    private const string AccountsPath = "/api/v2/mix/account/accounts";
    private const string PositionsPath = "/api/v2/mix/position/all-position";
    /// <summary>
    /// CreateHost points both the spot and the futures public socket at this one path, so one
    /// WebSocket rule covers either market.
    /// </summary>
    private const string PublicWs = "/v2/ws/public";

    /// <summary>
    /// The market-buy test relies on this instrument truncating quantity to 4 places and the
    /// quote-sized amount to 2 places.
    /// </summary>
    private static readonly Instrument BtcSpot = new(Exchange, "BTCUSDT", MarketType.Spot, 2, 4, "BTC", "USDT", quotePrecision: 2);
    /// <summary>
    /// Used with a price of 0.0000012, which checks that small decimals are serialized in plain
    /// digits.
    /// </summary>
    private static readonly Instrument PepeSpot = new(Exchange, "PEPEUSDT", MarketType.Spot, 10, 0, "PEPE", "USDT", quotePrecision: 2);

    /// <summary>
    /// The data text is spliced in raw, so callers pass JSON (an array or object); code "00000" is
    /// the success code the connector expects.
    /// </summary>
    private static string Ok(string data) => "{\"code\":\"00000\",\"msg\":\"success\",\"requestTime\":1700000000000,\"data\":" + data + "}";

    /// <summary>
    /// Data is null, and the tests pair this with HTTP 400; the code string comes back as the
    /// numeric ErrorCode, for example "43012" becomes 43012.
    /// </summary>
    private static string Error(string code, string msg) => "{\"code\":\"" + code + "\",\"msg\":\"" + msg + "\",\"requestTime\":1700000000000,\"data\":null}";

    /// <summary>
    /// Configures the spot and futures public sockets to the same path and the private socket to
    /// its own path.
    /// </summary>
    private static TestHost CreateHost() =>
        TestHost.Create($"bitget.spot.ws={PublicWs}", $"bitget.futures.ws={PublicWs}", "bitget.all.privatews=/v2/ws/private");

    /// <summary>Runs <paramref name="body"/> with Bitget keys saved, and removes them afterwards (the file is shared by the run).</summary>
    private static async Task WithCredentials(TestHost host, Func<Task> body)
    {
        // Keys go to the shared credential store, so every test that saves them must delete them.
        var storage = host.Get<ICredentialStorage>();
        await storage.Save(new BitgetCredentials(Exchange, "key-1", "secret-1", "pass-1"));
        // Deletion sits in finally so a failing assertion inside body still removes the keys.
        try { await body(); }
        finally { await storage.Delete(Exchange); }
    }

    /// <summary>Bitget's signature: Base64(HMAC-SHA256(timestamp + METHOD + path[?query] + body, secret)).</summary>
    private static void AssertSigned(StandInServer.RecordedRequest request, string secret = "secret-1")
    {
        // The query is appended with "?" only when present, so an unqueried request is signed over
        // its path alone.
        var pathAndQuery = request.Query.Length > 0 ? request.Path + "?" + request.Query : request.Path;
        // The prehash string is the timestamp header value, the upper-case method, the path and
        // query, and the body, keyed with the secret and Base64-encoded.
        var expected = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),
            Encoding.UTF8.GetBytes(request.Headers["ACCESS-TIMESTAMP"] + request.Method + pathAndQuery + request.Body)));
        Assert.Equal(expected, request.Headers["ACCESS-SIGN"]);
        // Key and passphrase headers must match what WithCredentials saved.
        Assert.Equal("key-1", request.Headers["ACCESS-KEY"]);
        Assert.Equal("pass-1", request.Headers["ACCESS-PASSPHRASE"]);
    }

    /// <summary>Publishes one intent through a use case of the started composition and waits for its execution result.</summary>
    private static async Task<OrderExecutionResult> PlaceAndWait(TestHost host, Func<bool> place)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside the
        // result callback.
        var done = new TaskCompletionSource<OrderExecutionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The subscription is made before the intent is published, so a fast result cannot be
        // missed; disposing it at return detaches the handler.
        using var subscription = host.Get<PlaceOrderUseCase>().SubscribeToResults((intent, result) =>
        {
            // Results for other exchanges are ignored, and TrySetResult keeps only the first
            // Bitget result.
            if (intent.Instrument.ExchangeId == Exchange) done.TrySetResult(result);
        });
        // place reports whether the use case accepted the intent; a false return fails at once
        // instead of waiting out the timeout.
        Assert.True(place());
        // A result that never arrives turns into a TimeoutException after 30 seconds.
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task Tickers_of_both_markets_are_read_with_the_daily_change_as_a_percent()
    {
        await using var host = CreateHost();
        // The second row has no symbol and must be dropped by the connector.
        host.Server.AddHttpRoute("GET", "/api/v2/spot/market/tickers", Ok("[{\"symbol\":\"BTCUSDT\",\"lastPr\":\"30000.5\",\"change24h\":\"0.0123\",\"quoteVolume\":\"1234567\",\"high24h\":\"31000\",\"low24h\":\"29000\",\"bidPr\":\"30000\",\"askPr\":\"30001\"},{\"lastPr\":\"1\"}]"));
        // This route matches only with productType=USDT-FUTURES, so the futures service must send
        // that query.
        host.Server.AddHttpRoute("GET", "/api/v2/mix/market/tickers", Ok("[{\"symbol\":\"ETHUSDT\",\"lastPr\":\"2000\",\"change24h\":\"-0.01\",\"quoteVolume\":\"999\"}]"), query: "productType=USDT-FUTURES");
        var tickers = host.Get<ITickerServiceFactory>();

        var spot = await tickers.GetService(Exchange, MarketType.Spot)!.GetTickers();
        var futures = await tickers.GetService(Exchange, MarketType.Futures)!.GetTickers();

        // A row without a symbol is dropped; change24h is a fraction.
        var btc = Assert.Single(spot);
        // change24h 0.0123 is a fraction, and times 100 it becomes the 1.23 percent checked here.
        Assert.Equal(("BTCUSDT", 30000.5m, 1.23m, 1234567m, 30000m, 30001m), (btc.Symbol, btc.LastPrice, btc.PriceChangePercent, btc.QuoteVolume, btc.BidPrice, btc.AskPrice));
        var eth = Assert.Single(futures);
        // A fractional change of -0.01 becomes -1 percent.
        Assert.Equal(("ETHUSDT", 2000m, -1m), (eth.Symbol, eth.LastPrice, eth.PriceChangePercent));
    }

    [Fact]
    public async Task Kline_stream_subscribes_the_candle_channel_and_reports_quote_volume()
    {
        await using var host = CreateHost();
        // When a message containing candle1m arrives, the server sends the subscribe
        // acknowledgement and then one snapshot candle row.
        host.Server.AddWebSocketRule(PublicWs, "candle1m",
            "{\"event\":\"subscribe\",\"arg\":{\"instType\":\"USDT-FUTURES\",\"channel\":\"candle1m\",\"instId\":\"BTCUSDT\"}}",
            "{\"action\":\"snapshot\",\"arg\":{\"instType\":\"USDT-FUTURES\",\"channel\":\"candle1m\",\"instId\":\"BTCUSDT\"},\"data\":[[\"1700000040000\",\"30000\",\"30010\",\"29990\",\"30005\",\"12.5\",\"375000\",\"375000\"]],\"ts\":1700000041000}");
        var klines = host.Get<IKlineStreamServiceFactory>().GetService(Exchange, MarketType.Futures)!;

        // The task is taken before the subscriber registers, so the first kline is awaited from
        // the start.
        var first = klines.Stream.FirstAsync().Timeout(TimeSpan.FromSeconds(30)).ToTask();
        using var subscriber = klines.RegisterSubscriber();
        // Asking for BTCUSDT at one minute is what makes the connector subscribe channel candle1m.
        subscriber.Update(new[] { ("BTCUSDT", ScreenerTimeFrame.M1) });
        var kline = await first;

        // From the row, open 30000, high 30010, low 29990 and close 30005 map to their fields, and
        // 375000 is reported as quote volume.
        Assert.Equal(("BTCUSDT", ScreenerTimeFrame.M1, 30000m, 30005m, 30010m, 29990m, 375000m),
            (kline.Symbol, kline.TimeFrame, kline.OpenPrice, kline.ClosePrice, kline.HighPrice, kline.LowPrice, kline.QuoteVolume));
        var sent = await host.Server.WaitForMessageAsync(m => m.Text.Contains("candle1m"), TimeSpan.FromSeconds(30));
        // The subscribe frame must match exactly, including the USDT-FUTURES instType for the
        // futures service.
        Assert.Equal("{\"op\":\"subscribe\",\"args\":[{\"instType\":\"USDT-FUTURES\",\"channel\":\"candle1m\",\"instId\":\"BTCUSDT\"}]}", sent.Text);
    }

    [Fact]
    public async Task Limit_order_placed_through_the_use_case_is_sent_signed_to_the_spot_endpoint()
    {
        await using var host = CreateHost();
        host.Server.AddHttpRoute("POST", PlaceOrderPath, Ok("{\"orderId\":\"1001\",\"clientOid\":\"cid-1001\"}"));
        await WithCredentials(host, async () =>
        {
            // PlaceAndWait depends on the started composition to process published intents.
            await host.Composition.StartAsync();

            var result = await PlaceAndWait(host, () => host.Get<PlaceOrderUseCase>().PlaceLimit(BtcSpot, OrderSide.Buy, 30000m, 0.01m));

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(1001, result.OrderId);
            // Single asserts that exactly one place-order request was made for the first order.
            var sent = host.Server.Requests.Single(r => r.Path == PlaceOrderPath);
            AssertSigned(sent);
            // Side, type and force are lower-case, and price and size go out as JSON strings.
            foreach (var part in new[] { "\"symbol\":\"BTCUSDT\"", "\"side\":\"buy\"", "\"orderType\":\"limit\"", "\"force\":\"gtc\"", "\"price\":\"30000\"", "\"size\":\"0.01\"" })
                Assert.Contains(part, sent.Body);

            // A low-priced token's price goes out in plain digits, not in exponent notation.
            var small = await PlaceAndWait(host, () => host.Get<PlaceOrderUseCase>().PlaceLimit(PepeSpot, OrderSide.Buy, 0.0000012m, 1000000m));
            Assert.True(small.Success, small.ErrorMessage);
            Assert.Contains("\"price\":\"0.0000012\"", host.Server.Requests.Last(r => r.Path == PlaceOrderPath).Body);
        });
    }

    [Fact]
    public async Task Market_buy_is_sized_in_quote_and_a_stop_goes_to_the_plan_endpoint_and_an_api_error_fails_the_order()
    {
        await using var host = CreateHost();
        // Only bodies containing the market order type match this route; a limit order falls
        // through to the next route and gets the 400 error.
        host.Server.AddHttpRoute(new StandInServer.HttpRoute { Method = "POST", Path = PlaceOrderPath, BodyContains = "\"orderType\":\"market\"", Body = Ok("{\"orderId\":\"1002\"}") });
        host.Server.AddHttpRoute("POST", PlaceOrderPath, Error("43012", "Insufficient balance"), status: 400);
        host.Server.AddHttpRoute("POST", PlacePlanOrderPath, Ok("{\"orderId\":\"2001\",\"clientOid\":\"SLcid\"}"));
        await WithCredentials(host, async () =>
        {
            await host.Composition.StartAsync();

            // Market buy: the quantity is truncated to 4 places, then sized as quantity x best ask, truncated to 2 places.
            var market = await PlaceAndWait(host, () => host.Get<PlaceOrderUseCase>().PlaceMarket(BtcSpot, OrderSide.Buy, 0.012345m, bestAskPrice: 30001.17m));
            Assert.True(market.Success, market.ErrorMessage);
            // Filtering on status 200 picks the market request out from the failed limit request
            // made later.
            var marketBody = host.Server.Requests.Single(r => r.Path == PlaceOrderPath && r.Status == 200).Body;
            // The quantity 0.012345 is truncated to 0.0123 before being multiplied by the best
            // ask.
            Assert.Contains("\"size\":\"369.01\"", marketBody); // 0.0123 x 30001.17 = 369.014391
            // A market order carries neither a price nor a time-in-force.
            Assert.DoesNotContain("\"price\"", marketBody);
            Assert.DoesNotContain("\"force\"", marketBody);

            // Stop (sell): a market-price trigger on the plan endpoint, sized in base, with a stop client id.
            var stop = await PlaceAndWait(host, () => host.Get<PlacePendingOrderUseCase>().PlaceStopOrder(BtcSpot, OrderSide.Sell, 29500m, 0.01m));
            Assert.True(stop.Success, stop.ErrorMessage);
            Assert.Equal(2001, stop.OrderId);
            var plan = host.Server.Requests.Single(r => r.Path == PlacePlanOrderPath);
            AssertSigned(plan);
            // The stop is sized in base (0.01), and its client id starts with SL.
            foreach (var part in new[] { "\"side\":\"sell\"", "\"triggerPrice\":\"29500\"", "\"orderType\":\"market\"", "\"size\":\"0.01\"", "\"clientOid\":\"SL" })
                Assert.Contains(part, plan.Body);

            // An error code in the reply fails the order with the exchange's code and text.
            var limit = await PlaceAndWait(host, () => host.Get<PlaceOrderUseCase>().PlaceLimit(BtcSpot, OrderSide.Buy, 30000m, 0.01m));
            Assert.False(limit.Success);
            Assert.Equal(43012, limit.ErrorCode);
            Assert.Equal("Insufficient balance", limit.ErrorMessage);
        });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Cancel_falls_back_to_the_plan_order_when_the_order_is_not_found(bool isPlanOrder)
    {
        await using var host = CreateHost();
        // For a plan order the regular cancel answers 43001 "does not exist", which should trigger
        // the plan-order cancel.
        host.Server.AddHttpRoute("POST", CancelOrderPath, isPlanOrder ? Error("43001", "The order does not exist") : Ok("{\"orderId\":\"1001\",\"clientOid\":\"cid-1001\"}"), status: isPlanOrder ? 400 : 200);
        host.Server.AddHttpRoute("POST", CancelPlanOrderPath, Ok("{\"orderId\":\"1001\",\"clientOid\":\"SLcid\"}"));
        await WithCredentials(host, async () =>
        {
            // The client order id is an empty string, and the use case runs without starting the
            // composition.
            var result = await host.Get<CancelOrderUseCase>().Execute(Exchange, MarketType.Spot, "BTCUSDT", 1001, "", DateTimeOffset.UtcNow);

            Assert.True(result.Success, result.ErrorMessage);
            var cancel = host.Server.Requests.Single(r => r.Path == CancelOrderPath);
            AssertSigned(cancel);
            // The body holds only symbol and orderId, with no clientOid since none was given.
            Assert.Equal("{\"symbol\":\"BTCUSDT\",\"orderId\":\"1001\"}", cancel.Body);
            // The plan endpoint is called once on the not-found path and never when the regular
            // cancel succeeds.
            Assert.Equal(isPlanOrder ? 1 : 0, host.Server.Requests.Count(r => r.Path == CancelPlanOrderPath));
        });
    }

    [Fact]
    public async Task Modify_is_a_cancel_replace_that_keeps_the_stop_prefix_of_the_client_id()
    {
        await using var host = CreateHost();
        // The reply's clientOid is empty, so the new order id 1002 is what the result must carry.
        host.Server.AddHttpRoute("POST", ModifyOrderPath, Ok("{\"orderId\":\"1002\",\"clientOid\":\"\"}"));
        await WithCredentials(host, async () =>
        {
            var result = await host.Get<ModifyOrderUseCase>().Execute(Exchange, MarketType.Spot, "BTCUSDT", 1001, "SLold", 30100m, 0.02m, OrderSide.Buy, DateTimeOffset.UtcNow);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(1002, result.OrderId);
            var sent = host.Server.Requests.Single(r => r.Path == ModifyOrderPath);
            AssertSigned(sent);
            // The old id SLold is sent as clientOid, and the newly generated newClientOid still
            // starts with SL.
            foreach (var part in new[] { "\"orderId\":\"1001\"", "\"clientOid\":\"SLold\"", "\"price\":\"30100\"", "\"size\":\"0.02\"", "\"newClientOid\":\"SL" })
                Assert.Contains(part, sent.Body);
        });
    }

    [Theory]
    [InlineData(200, null, CredentialValidationResult.Success)]
    [InlineData(400, "40014", CredentialValidationResult.InsufficientPermissions)]
    [InlineData(400, "40037", CredentialValidationResult.InvalidCredentials)]
    public async Task Keys_are_validated_against_the_futures_account_and_saved_only_when_accepted(int status, string? code, CredentialValidationResult expected)
    {
        await using var host = CreateHost();
        // The success case is status 200 with an empty data array; the failure cases return 40014
        // or 40037 with status 400.
        host.Server.AddHttpRoute("GET", AccountsPath, code is null ? Ok("[]") : Error(code, "rejected"), status);
        var storage = host.Get<ICredentialStorage>();
        try
        {
            var result = await host.Get<ManageCredentialsUseCase>().ValidateAndSave(new BitgetCredentials(Exchange, "key-1", "secret-1", "pass-1"));

            Assert.Equal(expected, result);
            var sent = host.Server.Requests.Single(r => r.Path == AccountsPath);
            // Validation signs a GET on the USDT-futures accounts, so the keys are checked against
            // that account only.
            Assert.Equal("productType=USDT-FUTURES", sent.Query);
            AssertSigned(sent);
            var saved = await storage.Get(Exchange);
            if (code is null)
            {
                var bitget = Assert.IsType<BitgetCredentials>(saved);
                Assert.Equal("pass-1", bitget.Passphrase);
                // Accepted keys are stored with the passphrase and are marked valid only for
                // futures.
                Assert.Equal(new[] { MarketType.Futures }, bitget.ValidMarketTypes);
            }
            else
                Assert.Null(saved);
        }
        finally { await storage.Delete(Exchange); }
    }

    [Fact]
    public async Task Futures_account_sums_the_wallet_without_unrealized_pnl_and_signs_short_positions()
    {
        await using var host = CreateHost();
        // Wallet balance is equity minus unrealized profit: 1000 - 5 = 995. The USDC row has zero
        // equity.
        host.Server.AddHttpRoute("GET", AccountsPath, Ok("[{\"marginCoin\":\"USDT\",\"locked\":\"10\",\"available\":\"900\",\"equity\":\"1000\",\"unrealizedPL\":\"5\"},{\"marginCoin\":\"USDC\",\"available\":\"0\",\"equity\":\"0\",\"unrealizedPL\":\"0\"}]"));
        // The short 0.5 must come back as -0.5, and isolated margin as true. The ETHUSDT row has
        // total 0 and must not appear.
        host.Server.AddHttpRoute("GET", PositionsPath, Ok("[{\"symbol\":\"BTCUSDT\",\"holdSide\":\"short\",\"marginMode\":\"isolated\",\"leverage\":\"10\",\"total\":\"0.5\",\"openPriceAvg\":\"30000\",\"unrealizedPL\":\"5\"},{\"symbol\":\"ETHUSDT\",\"holdSide\":\"long\",\"total\":\"0\"}]"));
        await WithCredentials(host, async () =>
        {
            var info = await host.Get<GetAccountInfoUseCase>().Execute(Exchange, MarketType.Futures);

            Assert.NotNull(info);
            Assert.Equal(995m, info.TotalWalletBalance);
            Assert.Equal(5m, info.TotalUnrealizedProfit);
            Assert.Equal(900m, info.AvailableBalance);
            Assert.Equal(1000m, info.TotalMarginBalance);
            var usdt = Assert.Single(info.Balances); // the zero-equity coin is omitted
            Assert.Equal(("USDT", 900m, 10m, 1000m), (usdt.Asset, usdt.Free, usdt.Locked, usdt.Total));
            var position = Assert.IsAssignableFrom<IMarginPosition>(Assert.Single(info.Positions));
            Assert.Equal(("BTCUSDT", -0.5m, 30000m, 10, true), (position.Symbol, position.PositionAmt, position.EntryPrice, position.Leverage, position.Isolated));
            // Both the account and the position requests must carry valid signatures.
            Assert.All(host.Server.Requests.Where(r => r.Path is AccountsPath or PositionsPath), r => AssertSigned(r));
        });
    }

    [Fact]
    public async Task Spot_fills_for_the_chart_and_the_futures_position_average_come_from_the_fills_endpoints()
    {
        await using var host = CreateHost();
        // The negative totalFee -0.6 is reported as commission 0.6, the fill time is taken from
        // uTime, and maker scope sets IsMaker.
        host.Server.AddHttpRoute("GET", "/api/v2/spot/trade/fills", Ok("[{\"symbol\":\"BTCUSDT\",\"orderId\":\"888\",\"tradeId\":\"999\",\"side\":\"sell\",\"priceAvg\":\"30000\",\"size\":\"0.02\",\"feeDetail\":{\"feeCoin\":\"USDT\",\"totalFee\":\"-0.6\"},\"tradeScope\":\"maker\",\"cTime\":\"1700000000000\",\"uTime\":\"1700000000001\"}]"));
        // Futures fills arrive wrapped in fillList, with priceAvg replaced by price and size by
        // baseVolume; the second fill has no fee detail.
        host.Server.AddHttpRoute("GET", "/api/v2/mix/order/fills", Ok("{\"fillList\":["
            + "{\"symbol\":\"BTCUSDT\",\"orderId\":\"555\",\"tradeId\":\"777\",\"side\":\"buy\",\"price\":\"30000\",\"baseVolume\":\"0.01\",\"tradeScope\":\"taker\",\"feeDetail\":[{\"feeCoin\":\"USDT\",\"totalFee\":\"-0.18\"}],\"cTime\":\"1700000000000\"},"
            + "{\"symbol\":\"BTCUSDT\",\"orderId\":\"556\",\"tradeId\":\"778\",\"side\":\"buy\",\"price\":\"31000\",\"baseVolume\":\"0.01\",\"tradeScope\":\"taker\",\"cTime\":\"1700000001000\"}],\"endId\":\"777\"}"));
        await WithCredentials(host, async () =>
        {
            var spot = await host.Get<GetCompletedTradesForChartUseCase>().LoadFillsAndTradesSnapshot(Exchange, MarketType.Spot, "BTCUSDT");
            var fill = Assert.Single(spot.Fills);
            Assert.Equal((999L, 888L, OrderSide.Sell, 30000m, 0.02m, 0.6m, "USDT", 1700000000001L, true),
                (fill.TradeId, fill.OrderId, fill.Side, fill.Price, fill.Quantity, fill.Commission, fill.CommissionAsset, fill.Time, fill.IsMaker));
            var spotRequest = host.Server.Requests.Single(r => r.Path == "/api/v2/spot/trade/fills");
            // The spot fills query asks for symbol and a 500-row limit.
            Assert.Equal("symbol=BTCUSDT&limit=500", spotRequest.Query);
            AssertSigned(spotRequest);

            // FIFO over 0.02 uses both 0.01 buys, at 30000 and 31000, giving an average of 30500;
            // IsComplete holds because the fills cover the whole 0.02.
            var average = await host.Get<ComputePositionAverageUseCase>().Compute(Exchange, MarketType.Futures, "BTCUSDT", "BTC", AverageCostMethod.Fifo, 0.02m);
            Assert.NotNull(average);
            Assert.True(average.IsComplete);
            Assert.Equal((30500m, 0.02m), (average.AvgPrice, average.Quantity));
            // First is used so that only the first request to this endpoint has its query checked.
            var futuresRequest = host.Server.Requests.First(r => r.Path == "/api/v2/mix/order/fills");
            // The futures fills query sends productType first, then a limit of 100, then the
            // symbol.
            Assert.Equal("productType=USDT-FUTURES&limit=100&symbol=BTCUSDT", futuresRequest.Query);
        });
    }
}
