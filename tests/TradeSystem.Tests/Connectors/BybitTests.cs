/*
 * Drives the Bybit connector through the program's use cases against a LoopbackServer, checking
 * both the parsed results and the exact HTTP requests the server records. Each test builds its own
 * TestHost, registers canned V5 responses per path (and per category query where spot and linear
 * share a path), saves keys when the call is private, then runs one use case and inspects
 * host.Server.Requests. Successful responses share the retCode/retMsg envelope built by Result,
 * while refusals are spelled out by hand with a nonzero retCode. AssertSigned and Last are the
 * shared checks: the first recomputes the signature from a recorded request's headers, the second
 * picks the newest request to a path.
 */
using StandInServer;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.MarketData;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Screener;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bybit.Spot.Trading;
using TradeSystem.UseCases.Account;
using TradeSystem.UseCases.Chart;
using TradeSystem.UseCases.Exchange;
using TradeSystem.UseCases.Listings;
using TradeSystem.UseCases.Position;
using TradeSystem.UseCases.Screener;
using TradeSystem.UseCases.Trading;
using TradeSystem.UseCases.UserData;

namespace TradeSystem.Tests;

/// <summary>
/// The Bybit connector (010) through the program's composition: its REST parts (its streams read hidden strings and
/// stay out of the build).
/// </summary>
public class BybitTests
{
    /// <summary>
    /// Fixed key and secret, so AssertSigned can recompute the expected signature from what the
    /// server recorded.
    /// </summary>
    private const string Key = "KEY123456789";
    private const string Secret = "SECRET";
    /// <summary>
    /// Success fragment without braces; Result wraps a payload in it, while the refusal tests below
    /// write their own nonzero retCode instead.
    /// </summary>
    private const string Ok0 = "\"retCode\":0,\"retMsg\":\"OK\"";

    /// <summary>
    /// Precisions are given directly (price 2, quantity 6, the same the instruments route yields
    /// for BTCUSDT), so the order tests can use this instrument without loading the instrument
    /// list.
    /// </summary>
    private static readonly Instrument BtcSpot = new("Bybit", "BTCUSDT", MarketType.Spot, 2, 6, "BTC", "USDT");
    /// <summary>
    /// Price precision 10 and quantity precision 0 let the spot limit test place a tiny price and
    /// check how it is written.
    /// </summary>
    private static readonly Instrument PepeSpot = new("Bybit", "PEPEUSDT", MarketType.Spot, 10, 0, "PEPE", "USDT");
    /// <summary>
    /// MarketType.Futures maps to Bybit's linear category in every request the tests below check
    /// for this instrument.
    /// </summary>
    private static readonly Instrument EthLinear = new("Bybit", "ETHUSDT", MarketType.Futures, 2, 3, "ETH", "USDT");

    /// <summary>
    /// Result("{}") gives {"retCode":0,"retMsg":"OK","result":{}}.
    /// </summary>
    private static string Result(string result) => "{" + Ok0 + ",\"result\":" + result + "}";

    /// <summary>
    /// Both routes share one path and differ only in the category query, so spot and linear loads
    /// get different lists.
    /// </summary>
    private static void AddInstruments(LoopbackServer server)
    {
        // OLDUSDT has status Closed and the spot test expects BTCUSDT alone; BTC's tickSize 0.01
        // gives price precision 2 and its basePrecision 0.000001 gives quantity precision 6.
        server.AddHttpRoute("GET", "/v5/market/instruments-info", Result("{\"category\":\"spot\",\"list\":[{\"symbol\":\"BTCUSDT\",\"baseCoin\":\"BTC\",\"quoteCoin\":\"USDT\",\"status\":\"Trading\",\"lotSizeFilter\":{\"basePrecision\":\"0.000001\",\"quotePrecision\":\"0.00000001\"},\"priceFilter\":{\"tickSize\":\"0.01\"}},{\"symbol\":\"OLDUSDT\",\"status\":\"Closed\"}]}"), query: "category=spot");
        // XAUUSDT carries symbolType commodity, which the agreement test relies on; ETH's tickSize
        // 0.01 and qtyStep 0.001 give precisions 2 and 3.
        server.AddHttpRoute("GET", "/v5/market/instruments-info", Result("{\"category\":\"linear\",\"nextPageCursor\":\"\",\"list\":[{\"symbol\":\"ETHUSDT\",\"contractType\":\"LinearPerpetual\",\"status\":\"Trading\",\"baseCoin\":\"ETH\",\"quoteCoin\":\"USDT\",\"symbolType\":\"\",\"priceFilter\":{\"tickSize\":\"0.01\"},\"lotSizeFilter\":{\"qtyStep\":\"0.001\"}}," +
            "{\"symbol\":\"XAUUSDT\",\"contractType\":\"LinearPerpetual\",\"status\":\"Trading\",\"baseCoin\":\"XAU\",\"quoteCoin\":\"USDT\",\"symbolType\":\"commodity\",\"priceFilter\":{\"tickSize\":\"0.1\"},\"lotSizeFilter\":{\"qtyStep\":\"0.01\"}}]}"), query: "category=linear");
    }

    /// <summary>
    /// Saved under the exchange id Bybit so that private calls can sign; tests that read only
    /// public market data skip it.
    /// </summary>
    private static async Task SaveCredentials(TestHost host) =>
        await host.Get<ICredentialStorage>().Save(new ExchangeCredentials("Bybit", Key, Secret));

    /// <summary>V5: X-BAPI-SIGN = hex(HMAC-SHA256(timestamp + key + recvWindow + query or body)).</summary>
    private static void AssertSigned(RecordedRequest request)
    {
        // A GET signs its query string and a POST its JSON body, appended after timestamp, key and
        // recv window taken from the request's own headers.
        var signed = request.Method == "GET" ? request.Query : request.Body;
        Assert.Equal(Key, request.Headers["X-BAPI-API-KEY"]);
        Assert.Equal(ConnectorTestKit.HmacSha256Hex(Secret, request.Headers["X-BAPI-TIMESTAMP"] + Key + request.Headers["X-BAPI-RECV-WINDOW"] + signed), request.Headers["X-BAPI-SIGN"]);
    }

    /// <summary>
    /// Newest recorded request with that path; LINQ Last throws when none matches, so a call the
    /// connector never made fails the test there.
    /// </summary>
    private static RecordedRequest Last(TestHost host, string path) => host.Server.Requests.Last(r => r.Path == path);

    [Fact]
    public async Task Instruments_of_spot_and_linear_with_precisions_from_the_steps()
    {
        // await using disposes the host, and with it its server, when the test ends.
        await using var host = TestHost.Create();
        AddInstruments(host.Server);
        var useCase = host.Get<GetInstrumentsUseCase>();

        // Execute asks for one market, ExecuteAll for every market of the exchange; the category
        // query picks which route answers.
        var spot = await useCase.Execute("Bybit", MarketType.Spot);
        var all = await useCase.ExecuteAll("Bybit");

        var btc = Assert.Single(spot);
        Assert.Equal(("BTCUSDT", 2, 6), (btc.Symbol.Value, btc.PricePrecision, btc.QuantityPrecision));
        // ETH comes from the linear list: tickSize 0.01 gives price precision 2, qtyStep 0.001
        // quantity precision 3.
        var eth = all.Single(i => i.MarketType == MarketType.Futures && i.Symbol.Value == "ETHUSDT");
        Assert.Equal((2, 3), (eth.PricePrecision, eth.QuantityPrecision));
        // XAUUSDT was never asked for by name; finding it in the cache shows ExecuteAll stored the
        // whole linear list, commodity included.
        Assert.NotNull(useCase.TryFindCached("Bybit", "XAUUSDT", MarketType.Futures));
    }

    [Fact]
    public async Task Chart_history_comes_oldest_first_from_the_newest_first_list()
    {
        await using var host = TestHost.Create();
        // The list is newest first (1700000060000 before 1700000000000); the assertions read the
        // second to sixth entries as open, high, low, close and volume.
        host.Server.AddHttpRoute("GET", "/v5/market/kline", Result("{\"category\":\"linear\",\"symbol\":\"ETHUSDT\",\"list\":[[\"1700000060000\",\"2001\",\"2010\",\"1999\",\"2005\",\"12\",\"24000\"],[\"1700000000000\",\"2000\",\"2002\",\"1998\",\"2001\",\"10\",\"20000\"]]}"), query: "category=linear");

        var candles = await host.Get<ChartDataUseCase>().LoadHistory(EthLinear, ChartTimeFrame.OneMinute, limit: 2);

        Assert.Equal(2, candles.Length);
        // candles[0] is the older entry, 2000/2002/1998/2001/10, and the newer one with close 2005
        // comes last, so the list was reversed.
        Assert.Equal((2000m, 2002m, 1998m, 2001m, 10m), (candles[0].Open, candles[0].High, candles[0].Low, candles[0].Close, candles[0].Volume));
        Assert.Equal(2005m, candles[1].Close);
        var request = Last(host, "/v5/market/kline");
        Assert.Contains("symbol=ETHUSDT", request.Query);
        // ChartTimeFrame.OneMinute goes out as interval=1.
        Assert.Contains("interval=1", request.Query);
    }

    [Fact]
    public async Task Screener_rows_from_tickers_of_listed_instruments()
    {
        await using var host = TestHost.Create();
        AddInstruments(host.Server);
        host.Server.AddHttpRoute("GET", "/v5/market/tickers", Result("{\"category\":\"spot\",\"list\":[{\"symbol\":\"BTCUSDT\",\"lastPrice\":\"50000\",\"price24hPcnt\":\"0.02\",\"highPrice24h\":\"51000\",\"lowPrice24h\":\"49000\",\"volume24h\":\"100\",\"turnover24h\":\"5000000\",\"bid1Price\":\"49999\",\"ask1Price\":\"50001\"}]}"), query: "category=spot");
        host.Server.AddHttpRoute("GET", "/v5/market/tickers", Result("{\"category\":\"linear\",\"list\":[{\"symbol\":\"ETHUSDT\",\"lastPrice\":\"2000\",\"price24hPcnt\":\"-0.01\",\"highPrice24h\":\"2100\",\"lowPrice24h\":\"1900\",\"volume24h\":\"1000\",\"turnover24h\":\"2000000\",\"bid1Price\":\"1999.9\",\"ask1Price\":\"2000.1\"}]}"), query: "category=linear");

        // Both markets of one exchange, with a null filter and no sort fields.
        var rows = await host.Get<ScreenerUseCase>().Execute(
            new[] { ("Bybit", MarketType.Spot), ("Bybit", MarketType.Futures) }, null, Array.Empty<(ScreenerSortField, bool)>());

        var spot = rows.Single(r => r.MarketType == MarketType.Spot).Ticker;
        // QuoteVolume is expected from turnover24h (5000000), not volume24h (100).
        Assert.Equal(("BTCUSDT", 50000m, 5000000m, "USDT"), (spot.Symbol, spot.LastPrice, spot.QuoteVolume, spot.QuoteAsset));
        // price24hPcnt is a fraction: -0.01 is -1 %.
        Assert.Equal(-1m, rows.Single(r => r.MarketType == MarketType.Futures).Ticker.PriceChangePercent);
    }

    [Fact]
    public async Task Pre_launch_monitor_emits_the_listed_contract()
    {
        await using var host = TestHost.Create();
        AddInstruments(host.Server);
        // The trailing true marks the instrument as pre-launch; the emitted instrument must come
        // back with that flag cleared.
        var upcoming = new Instrument("Bybit", "XAUUSDT", MarketType.Futures, 2, 2, "XAU", "USDT", true);

        // First awaits the monitor's first emission; the second argument lies five seconds ahead.
        var listed = await ConnectorTestKit.First(host.Get<MonitorUpcomingInstrumentUseCase>().Execute(upcoming, DateTime.UtcNow.AddSeconds(5)));

        // Price precision 1 comes from XAUUSDT's tickSize 0.1 in the route, replacing the 2 passed
        // in above.
        Assert.Equal(("XAUUSDT", 1, false), (listed.Symbol.Value, listed.PricePrecision, listed.IsPreLaunch));
    }

    [Fact]
    public async Task Spot_limit_order_is_executed_signed_with_the_quantity_cut_to_the_step()
    {
        await using var host = TestHost.Create();
        await SaveCredentials(host);
        host.Server.AddHttpRoute("POST", "/v5/order/create", Result("{\"orderId\":\"1321003749386327552\",\"orderLinkId\":\"abc\"}"));
        // The composition is started before placing, since the outcome of PlaceLimit is read from
        // the results subscription, not from its return value.
        await host.Composition.StartAsync();
        var results = new ConnectorTestKit.Collector<OrderExecutionResult>();
        using var resultSubscription = host.Get<PlaceOrderUseCase>().SubscribeToResults((_, result) => results.Add(result));

        // 0.0100009 cut to BtcSpot's 6 decimals is 0.010000, sent as "0.01"; rounding would have
        // given 0.010001, so the cut truncates.
        Assert.True(host.Get<PlaceOrderUseCase>().PlaceLimit(BtcSpot, OrderSide.Buy, 49000m, 0.0100009m, source: OrderIntentSource.OrderBook));

        var placed = await results.WaitFor(_ => true);
        Assert.True(placed.Success, placed.ErrorMessage);
        // The orderId string of the response becomes the long 1321003749386327552.
        Assert.Equal(1321003749386327552, placed.OrderId);
        var create = Last(host, "/v5/order/create");
        AssertSigned(create);
        foreach (var part in new[] { "\"category\":\"spot\"", "\"side\":\"Buy\"", "\"orderType\":\"Limit\"", "\"qty\":\"0.01\"", "\"price\":\"49000\"", "\"timeInForce\":\"GTC\"" })
            Assert.Contains(part, create.Body);
        // The placed order is tracked in the active order store under its id and symbol.
        Assert.NotNull(host.Get<IActiveOrderStore>().Get(1321003749386327552, "BTCUSDT"));

        // A low-priced token's price goes out in plain digits, not in exponent notation.
        Assert.True(host.Get<PlaceOrderUseCase>().PlaceLimit(PepeSpot, OrderSide.Buy, 0.0000012m, 1000000m));
        // Eventually polls until the collector holds both results, as the second one also arrives
        // asynchronously.
        await ServiceTestSupport.Eventually(() => results.Items.Count == 2, "the second order result");
        Assert.Contains("\"price\":\"0.0000012\"", Last(host, "/v5/order/create").Body);
    }

    [Fact]
    public async Task Linear_stop_is_a_triggered_market_order_and_a_commodity_needs_the_agreement_first()
    {
        await using var host = TestHost.Create();
        await SaveCredentials(host);
        AddInstruments(host.Server);
        host.Server.AddHttpRoute("POST", "/v5/order/create", Result("{\"orderId\":\"1321003749386327552\",\"orderLinkId\":\"abc\"}"));
        host.Server.AddHttpRoute("POST", "/v5/user/agreement", Result("{}"));
        // One use case instance serves both orders, so the commodity list loaded below is seen by
        // the second.
        var execute = host.Get<ExecuteOrderUseCase>();
        // Loading the linear instruments tells the agreement service which symbols are commodities (XAUUSDT).
        await host.Get<GetInstrumentsUseCase>().Execute("Bybit", MarketType.Futures);

        // A stop-loss sell with price 0 and stopPrice 1900 on the non-commodity ETHUSDT.
        var stop = await execute.Execute(new OrderIntent(EthLinear, new Price(0m), new Quantity(0.5m), OrderSide.Sell, OrderType.StopLoss, TimeInForce.GTC, OrderIntentSource.Manual, stopPrice: 1900m));
        var stopBody = Last(host, "/v5/order/create").Body;
        // No agreement call has been made before the commodity order, so the ordering check at the
        // end is meaningful.
        Assert.DoesNotContain(host.Server.Requests, r => r.Path == "/v5/user/agreement");
        var xau = new Instrument("Bybit", "XAUUSDT", MarketType.Futures, 1, 2, "XAU", "USDT");
        // XAUUSDT is a commodity by the loaded list, so this limit order must be preceded by a
        // signed agreement request.
        var commodity = await execute.Execute(new OrderIntent(xau, new Price(2000m), new Quantity(0.01m), OrderSide.Buy, OrderType.Limit, TimeInForce.GTC, OrderIntentSource.OrderBook));

        Assert.True(stop.Success, stop.ErrorMessage);
        // Falling to 1900 fires the sell: triggerDirection 2.
        foreach (var part in new[] { "\"category\":\"linear\"", "\"orderType\":\"Market\"", "\"triggerPrice\":\"1900\"", "\"triggerDirection\":2", "\"orderFilter\":\"StopOrder\"" })
            Assert.Contains(part, stopBody);
        Assert.True(commodity.Success, commodity.ErrorMessage);
        var agreement = Last(host, "/v5/user/agreement");
        Assert.Contains("\"agree\":true", agreement.Body);
        AssertSigned(agreement);
        // The last create comes after the first agreement call: the commodity order waits for the
        // agreement.
        Assert.True(host.Server.Requests.ToList().FindLastIndex(r => r.Path == "/v5/order/create") > host.Server.Requests.ToList().FindIndex(r => r.Path == "/v5/user/agreement"));
    }

    [Fact]
    public async Task An_insufficient_balance_refusal_becomes_a_failed_result_with_its_reason()
    {
        await using var host = TestHost.Create();
        await SaveCredentials(host);
        // A raw body with retCode 170131 and no success envelope; its retMsg text must reach the
        // result's ErrorMessage.
        host.Server.AddHttpRoute("POST", "/v5/order/create", "{\"retCode\":170131,\"retMsg\":\"Insufficient balance.\",\"result\":{}}");

        var result = await host.Get<ExecuteOrderUseCase>().Execute(new OrderIntent(BtcSpot, new Price(49000m), new Quantity(0.01m), OrderSide.Buy, OrderType.Limit, TimeInForce.GTC, OrderIntentSource.OrderBook));

        Assert.False(result.Success);
        Assert.Contains("Insufficient balance", result.ErrorMessage);
        // A refused order must leave nothing tracked for Bybit.
        Assert.DoesNotContain(host.Get<IActiveOrderStore>().GetAll(), o => o.ExchangeId == "Bybit");
    }

    [Fact]
    public async Task Spot_order_is_amended_and_cancelled_by_its_link_id()
    {
        await using var host = TestHost.Create();
        await SaveCredentials(host);
        host.Server.AddHttpRoute("POST", "/v5/order/amend", Result("{\"orderId\":\"1321003749386327552\",\"orderLinkId\":\"abc\"}"));
        host.Server.AddHttpRoute("POST", "/v5/order/cancel", Result("{\"orderId\":\"1321003749386327552\",\"orderLinkId\":\"abc\"}"));

        // Both calls pass the link id "abc" together with the order id; the bodies below show
        // which one is sent.
        var modified = await host.Get<ModifyOrderUseCase>().Execute("Bybit", MarketType.Spot, "BTCUSDT", 1321003749386327552, "abc", 48500m, 0.01m, OrderSide.Buy, DateTimeOffset.UtcNow);
        var cancelled = await host.Get<CancelOrderUseCase>().Execute("Bybit", MarketType.Spot, "BTCUSDT", 1321003749386327552, "abc", DateTimeOffset.UtcNow);

        Assert.True(modified.Success, modified.ErrorMessage);
        Assert.True(cancelled.Success, cancelled.ErrorMessage);
        var amend = Last(host, "/v5/order/amend");
        // With a link id, amend names the order by orderLinkId alone and sends only the price: the
        // 0.01 quantity passed in is absent from the exact body.
        Assert.Equal("{\"category\":\"spot\",\"symbol\":\"BTCUSDT\",\"orderLinkId\":\"abc\",\"price\":\"48500\"}", amend.Body);
        AssertSigned(amend);
        // Cancel uses the same naming, with no order id in the body.
        Assert.Equal("{\"category\":\"spot\",\"symbol\":\"BTCUSDT\",\"orderLinkId\":\"abc\"}", Last(host, "/v5/order/cancel").Body);
    }

    // An order placed elsewhere has no link id; it is named by its orderId.
    [Fact]
    public async Task Spot_order_without_a_link_id_is_amended_and_cancelled_by_its_order_id()
    {
        await using var host = TestHost.Create();
        await SaveCredentials(host);
        host.Server.AddHttpRoute("POST", "/v5/order/amend", Result("{\"orderId\":\"1321003749386327552\",\"orderLinkId\":\"\"}"));
        host.Server.AddHttpRoute("POST", "/v5/order/cancel", Result("{\"orderId\":\"1321003749386327552\",\"orderLinkId\":\"\"}"));

        await host.Get<ModifyOrderUseCase>().Execute("Bybit", MarketType.Spot, "BTCUSDT", 1321003749386327552, "", 48500m, 0.01m, OrderSide.Buy, DateTimeOffset.UtcNow);
        await host.Get<CancelOrderUseCase>().Execute("Bybit", MarketType.Spot, "BTCUSDT", 1321003749386327552, "", DateTimeOffset.UtcNow);

        // With an empty link id the order is named by orderId, written as a string.
        Assert.Equal("{\"category\":\"spot\",\"symbol\":\"BTCUSDT\",\"orderId\":\"1321003749386327552\",\"price\":\"48500\"}", Last(host, "/v5/order/amend").Body);
        Assert.Equal("{\"category\":\"spot\",\"symbol\":\"BTCUSDT\",\"orderId\":\"1321003749386327552\"}", Last(host, "/v5/order/cancel").Body);
    }

    // A sell stop moved above the market (mid 2001) must fire on a rise: it is cancelled and placed again with
    // triggerDirection 1, keeping its limit price and reduce-only flag.
    [Fact]
    public async Task Linear_condition_moved_past_the_market_is_placed_again_on_the_other_side_as_it_was()
    {
        await using var host = TestHost.Create();
        await SaveCredentials(host);
        // The realtime query returns the existing conditional order with limit price 1890 and
        // reduceOnly true, both of which the replacement must keep.
        host.Server.AddHttpRoute("GET", "/v5/order/realtime", Result("{\"list\":[{\"orderId\":\"1321003749386327552\",\"orderLinkId\":\"abc\",\"symbol\":\"ETHUSDT\",\"orderType\":\"Limit\",\"price\":\"1890\",\"reduceOnly\":true}]}"));
        host.Server.AddHttpRoute("POST", "/v5/order/cancel", Result("{\"orderId\":\"1321003749386327552\",\"orderLinkId\":\"abc\"}"));
        host.Server.AddHttpRoute("POST", "/v5/order/create", Result("{\"orderId\":\"1321003749386327553\",\"orderLinkId\":\"stop-1\"}"));
        // Best bid 2000 and ask 2002 give the mid 2001 against which the new trigger is compared.
        host.Get<IOrderBookStateProvider>().UpdateBestPrices("ETHUSDT", 2000m, 2002m);

        // The new trigger 2100 lies above 2001, so the sell stop is cancelled by its link id and
        // created again with triggerDirection 1 instead of amended.
        var modified = await host.Get<ModifyOrderUseCase>().Execute("Bybit", MarketType.Futures, "ETHUSDT", 1321003749386327552, "abc", 2100m, 0.5m, OrderSide.Sell, DateTimeOffset.UtcNow, kind: ActiveOrderKind.PendingStop);

        Assert.True(modified.Success, modified.ErrorMessage);
        Assert.Equal("{\"category\":\"linear\",\"symbol\":\"ETHUSDT\",\"orderLinkId\":\"abc\"}", Last(host, "/v5/order/cancel").Body);
        var create = Last(host, "/v5/order/create").Body;
        foreach (var part in new[] { "\"orderType\":\"Limit\"", "\"price\":\"1890\"", "\"triggerPrice\":\"2100\"", "\"triggerDirection\":1", "\"reduceOnly\":true" })
            Assert.Contains(part, create);
    }

    [Fact]
    public async Task Spot_open_orders_with_the_filled_part_taken_off_and_a_plain_limit_cancelled_in_bulk()
    {
        await using var host = TestHost.Create();
        await SaveCredentials(host);
        // cumExecQty 0.004 of qty 0.01 is filled, so RemainingQuantity should be 0.01 - 0.004 =
        // 0.006; with triggerPrice 0 and an empty stopOrderType the order is expected as Kind
        // Regular.
        host.Server.AddHttpRoute("GET", "/v5/order/realtime", Result("{\"category\":\"spot\",\"list\":[{\"orderId\":\"1321003749386327552\",\"orderLinkId\":\"abc\",\"symbol\":\"BTCUSDT\",\"side\":\"Buy\",\"orderType\":\"Limit\",\"orderStatus\":\"New\",\"price\":\"49000\",\"qty\":\"0.01\",\"cumExecQty\":\"0.004\",\"triggerPrice\":\"0\",\"stopOrderType\":\"\",\"createdTime\":\"1700000000000\"}]}"), query: "category=spot");
        host.Server.AddHttpRoute("POST", "/v5/order/cancel", Result("{\"orderId\":\"1321003749386327552\",\"orderLinkId\":\"abc\"}"));

        var orders = await host.Get<BybitSpotOpenOrdersLoader>().LoadOpenOrders();
        var order = orders.First();
        // Storing the loaded order gives the bulk cancel something to find.
        host.Get<IActiveOrderStore>().AddOrUpdate(order);
        // regularKindOnly limits the bulk cancel to Regular orders; exactly one is expected to
        // succeed here.
        var cancelled = await host.Get<CancelAllLimitOrdersUseCase>().Execute("Bybit", MarketType.Spot, "BTCUSDT", regularKindOnly: true);

        Assert.Equal((1321003749386327552L, 49000m, 0.01m, 0.006m, "Bybit", ActiveOrderKind.Regular), (order.OrderId, order.Price, order.OriginalQuantity, order.RemainingQuantity, order.ExchangeId, order.Kind));
        AssertSigned(Last(host, "/v5/order/realtime"));
        Assert.Equal(1, cancelled.SuccessCount);
    }

    // Other exchanges' keys are removed first, so only the Bybit loader sends a request.
    [Fact]
    public async Task A_failed_open_orders_reload_keeps_the_tracked_orders()
    {
        await using var host = TestHost.Create();
        var credentials = host.Get<ICredentialStorage>();
        foreach (var exchange in (await credentials.GetAllExchangeIds()).Where(id => id != "Bybit"))
            await credentials.Delete(exchange);
        await SaveCredentials(host);
        // Status 500 makes the reload throw HttpRequestException.
        host.Server.AddHttpRoute("GET", "/v5/order/realtime", "{}", status: 500);
        var store = host.Get<IActiveOrderStore>();
        // A spot buy already tracked before the reload, with nothing filled.
        store.AddOrUpdate(new ActiveOrder(1321003749386327552, "abc", "BTCUSDT", "Bybit", MarketType.Spot, 49000m, 0.01m, 0.01m, OrderSide.Buy, OrderStatus.New));

        await Assert.ThrowsAnyAsync<HttpRequestException>(() => host.Get<IUserDataSyncServiceFactory>().ReloadOpenOrdersForExchangeAsync("Bybit", CancellationToken.None));

        // After the failed reload the store must still hold the order it had before.
        Assert.NotNull(store.Get(1321003749386327552, "BTCUSDT"));
    }

    [Fact]
    public async Task Credentials_are_validated_by_a_signed_call_and_saved_and_a_rejected_key_is_not()
    {
        await using var host = TestHost.Create();
        var useCase = host.Get<ManageCredentialsUseCase>();
        // Deleting first makes HasCredentials below reflect only the outcome of this
        // ValidateAndSave.
        await useCase.DeleteCredentials("Bybit");
        // retCode 10003 with an empty result must count as a rejection.
        host.Server.AddHttpRoute("GET", "/v5/account/wallet-balance", "{\"retCode\":10003,\"retMsg\":\"API key is invalid.\",\"result\":{}}");

        var rejected = await useCase.ValidateAndSave(new ExchangeCredentials("Bybit", "bad", "bad"), MarketType.Futures);

        Assert.NotEqual(CredentialValidationResult.Success, rejected);
        Assert.False(await useCase.HasCredentials("Bybit"));

        // A second host with its own server, so its recorded requests hold only the good key's
        // call.
        await using var good = TestHost.Create();
        good.Server.AddHttpRoute("GET", "/v5/account/wallet-balance", Result("{\"list\":[{\"accountType\":\"UNIFIED\",\"totalWalletBalance\":\"1000\",\"coin\":[{\"coin\":\"USDT\",\"walletBalance\":\"1000\",\"availableToWithdraw\":\"800\"}]}]}"));
        var accepted = await good.Get<ManageCredentialsUseCase>().ValidateAndSave(new ExchangeCredentials("Bybit", Key, Secret), MarketType.Futures);

        Assert.Equal(CredentialValidationResult.Success, accepted);
        Assert.True(await good.Get<ManageCredentialsUseCase>().HasCredentials("Bybit"));
        var request = Last(good, "/v5/account/wallet-balance");
        // Validation for Futures reads the wallet with accountType=UNIFIED as the signed query.
        Assert.Equal("accountType=UNIFIED", request.Query);
        AssertSigned(request);
    }

    [Fact]
    public async Task Unified_account_balance_without_empty_coins()
    {
        await using var host = TestHost.Create();
        await SaveCredentials(host);
        // USDT has walletBalance 1000 and availableToWithdraw 800; BTC has zero balance and is
        // expected to be dropped.
        host.Server.AddHttpRoute("GET", "/v5/account/wallet-balance", Result("{\"list\":[{\"accountType\":\"UNIFIED\",\"totalWalletBalance\":\"1000\",\"coin\":[{\"coin\":\"USDT\",\"walletBalance\":\"1000\",\"availableToWithdraw\":\"800\",\"unrealisedPnl\":\"0\"},{\"coin\":\"BTC\",\"walletBalance\":\"0\",\"availableToWithdraw\":\"0\"}]}]}"));

        var account = await host.Get<GetAccountInfoUseCase>().Execute("Bybit", MarketType.Futures);

        var usdt = Assert.Single(account!.Balances);
        // Free is availableToWithdraw, 800, and Locked the rest: 1000 - 800 = 200.
        Assert.Equal(("USDT", 800m, 200m), (usdt.Asset, usdt.Free, usdt.Locked));
    }

    [Fact]
    public async Task Trade_history_for_the_chart_of_both_markets_without_funding_entries()
    {
        await using var host = TestHost.Create();
        await SaveCredentials(host);
        // The spot execId is numeric and becomes TradeId 2100000000007764263.
        host.Server.AddHttpRoute("GET", "/v5/execution/list", Result("{\"category\":\"spot\",\"nextPageCursor\":\"\",\"list\":[{\"symbol\":\"BTCUSDT\",\"execId\":\"2100000000007764263\",\"orderId\":\"1321003749386327552\",\"side\":\"Buy\",\"execPrice\":\"49000\",\"execQty\":\"0.004\",\"execFee\":\"0.000004\",\"feeCurrency\":\"BTC\",\"execTime\":\"1700000000500\",\"isMaker\":true}]}"), query: "category=spot");
        // The linear list has a Trade entry and a Funding entry; only the Trade entry is expected
        // as a fill.
        host.Server.AddHttpRoute("GET", "/v5/execution/list", Result("{\"category\":\"linear\",\"nextPageCursor\":\"\",\"list\":[{\"symbol\":\"ETHUSDT\",\"execId\":\"e1c4a5b6-0000-4000-8000-000000000001\",\"orderId\":\"f1c4a5b6-0000-4000-8000-000000000002\",\"side\":\"Sell\",\"execPrice\":\"2000\",\"execQty\":\"0.5\",\"execFee\":\"0.55\",\"feeCurrency\":\"USDT\",\"execTime\":\"1700000000600\",\"isMaker\":false,\"execType\":\"Trade\"}," +
            "{\"symbol\":\"ETHUSDT\",\"execId\":\"x2\",\"orderId\":\"o2\",\"side\":\"Sell\",\"execPrice\":\"0\",\"execQty\":\"0.5\",\"execType\":\"Funding\"}]}"), query: "category=linear");
        var useCase = host.Get<GetCompletedTradesForChartUseCase>();

        var spot = await useCase.LoadFillsAndTradesSnapshot("Bybit", MarketType.Spot, "BTCUSDT");
        var linear = await useCase.LoadFillsAndTradesSnapshot("Bybit", MarketType.Futures, "ETHUSDT");

        var s = Assert.Single(spot.Fills);
        Assert.Equal((2100000000007764263L, OrderSide.Buy, 49000m, true), (s.TradeId, s.Side, s.Price, s.IsMaker));
        var l = Assert.Single(linear.Fills);
        // Commission is execFee 0.55.
        Assert.Equal((OrderSide.Sell, 0.5m, 0.55m), (l.Side, l.Quantity, l.Commission));
        // Both categories share the path, so the signed check picks the linear request by its
        // query.
        AssertSigned(host.Server.Requests.Last(r => r.Path == "/v5/execution/list" && r.Query.Contains("category=linear")));
    }

    [Fact]
    public async Task Closed_pnl_of_linear_positions()
    {
        await using var host = TestHost.Create();
        await SaveCredentials(host);
        host.Server.AddHttpRoute("GET", "/v5/position/closed-pnl", Result("{\"category\":\"linear\",\"nextPageCursor\":\"\",\"list\":[{\"symbol\":\"ETHUSDT\",\"orderId\":\"o9\",\"side\":\"Sell\",\"qty\":\"0.5\",\"orderPrice\":\"2000\",\"orderType\":\"Market\",\"execType\":\"Trade\",\"closedSize\":\"0.5\",\"avgEntryPrice\":\"1900\",\"avgExitPrice\":\"2000\",\"closedPnl\":\"50\",\"leverage\":\"10\",\"openFee\":\"0.1\",\"closeFee\":\"0.1\",\"createdTime\":\"1700000000000\",\"updatedTime\":\"1700000001000\"}]}"));

        // Execute takes only the market type; Futures goes out as category=linear.
        var pnl = await host.Get<GetClosedPnlUseCase>().Execute(MarketType.Futures);

        var closed = Assert.Single(pnl);
        // ClosedPnl is taken from closedPnl, 50.
        Assert.Equal(("ETHUSDT", 50m), (closed.Symbol, closed.ClosedPnl));
        var request = Last(host, "/v5/position/closed-pnl");
        Assert.Contains("category=linear", request.Query);
        AssertSigned(request);
    }
}
