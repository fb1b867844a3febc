using System.Reactive.Linq;
using StandInServer;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Metrics;
using TradeSystem.Abstractions.Persistence;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.Spot.UserData;
using TradeSystem.Services.Persistence;
using TradeSystem.UseCases.Trading;
using static TradeSystem.Tests.ServiceTestSupport;

namespace TradeSystem.Tests;

/// <summary>
/// Auto-execution, stop/take, execution badges and latency metrics, through the composition. Orders go
/// to the BingX spot connector on the stand-in (any connector's IOrderExecutionService serves the shared path).
/// </summary>
public class TradingTests
{
    private const string OrderPath = "/openApi/spot/v1/trade/order";
    private const string CancelPath = "/openApi/spot/v1/trade/cancel";
    private static readonly Instrument BingXSpot = new("BingX", "BTC-USDT", MarketType.Spot, 2, 4, "BTC", "USDT");

    /// <summary>
    /// A BingX-shaped success reply with code 0; NEW leaves the order open and FILLED completes it
    /// at once.
    /// </summary>
    private static string BingXOrder(long orderId, string status) =>
        "{\"code\":0,\"msg\":\"\",\"data\":{\"symbol\":\"BTC-USDT\",\"orderId\":" + orderId
        + ",\"status\":\"" + status + "\",\"executedQty\":\"0\"}}";

    /// <summary>
    /// Runs <paramref name="body"/> with BingX credentials saved, and removes them afterwards (the file is shared by the
    /// run); the stand-in serves BingX's private socket, which orders wait for.
    /// </summary>
    private static async Task WithBingXCredentials(TestHost host, Func<Task> body)
    {
        var storage = host.Get<ICredentialStorage>();
        await storage.Save(new ExchangeCredentials("BingX", "test-api-key", "test-secret"));
        // The private stream first asks for a listen key, answered here, then connects through the
        // web socket rule.
        host.Server.AddHttpRoute("POST", "/openApi/user/auth/userDataStream", "{\"listenKey\":\"LK-1\"}");
        host.Server.AddWebSocketRule("/");
        // The credentials are removed even when the body fails, so later tests sharing the file
        // start without them.
        try { await body(); }
        finally { await storage.Delete("BingX"); }
    }

    private static async Task<OrderExecutionResult> PlaceLimitAndWait(TestHost host, Instrument instrument)
    {
        var placeOrder = host.Get<PlaceOrderUseCase>();
        // Completing on another continuation keeps the test's await from running inside the
        // publisher's callback.
        var done = new TaskCompletionSource<OrderExecutionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribing before placing means the result cannot be published before anyone listens;
        // results for other instruments are ignored.
        using var subscription = placeOrder.SubscribeToResults((intent, result) =>
        {
            if (intent.Instrument == instrument) done.TrySetResult(result);
        });
        // PlaceLimit returns true even for an unknown exchange, so failures only show in the
        // published result.
        Assert.True(placeOrder.PlaceLimit(instrument, OrderSide.Buy, 50000m, 0.00123m));
        // WaitAsync makes a missing result fail the test after 30 seconds.
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task Placed_limit_order_is_executed_by_the_started_composition_and_tracked_as_active()
    {
        await using var host = TestHost.Create();
        host.Server.AddHttpRoute("POST", OrderPath, BingXOrder(4242, "NEW"));
        await WithBingXCredentials(host, async () =>
        {
            // Orders wait for the private socket, so the composition is started with BingX's
            // private stream first.
            await host.Composition.StartWithPrivateStream("BingX");

            var result = await PlaceLimitAndWait(host, BingXSpot);

            Assert.True(result.Success, result.ErrorMessage);
            // The result carries the order id from the exchange's reply.
            Assert.Equal(4242, result.OrderId);
            var sent = host.Server.Requests.Single(r => r.Path == OrderPath);
            Assert.Equal("test-api-key", sent.Headers["X-BX-APIKEY"]);
            // The order is sent with its parameters and a signature in the query string.
            foreach (var part in new[] { "symbol=BTC-USDT", "side=BUY", "type=LIMIT", "price=50000", "quantity=0.0012", "signature=" })
                Assert.Contains(part, sent.Query);
            // The exchange's order is tracked as open under the id the exchange gave.
            var open = host.Get<IActiveOrderStore>().Get(4242, "BTC-USDT") ?? throw new Xunit.Sdk.XunitException("order 4242 not tracked");
            Assert.Equal(OrderStatus.Pending, open.Status);
            Assert.Equal(0.00123m, open.RemainingQuantity);
        });
    }

    [Fact]
    public async Task Market_order_filled_at_once_is_not_tracked_as_open()
    {
        await using var host = TestHost.Create();
        host.Server.AddHttpRoute("POST", OrderPath, BingXOrder(4343, "FILLED"));
        await WithBingXCredentials(host, async () =>
        {
            await host.Composition.StartWithPrivateStream("BingX");
            var placeOrder = host.Get<PlaceOrderUseCase>();
            var done = new TaskCompletionSource<OrderExecutionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Only one order is placed here, so the first published result is taken without
            // filtering.
            using var subscription = placeOrder.SubscribeToResults((_, result) => done.TrySetResult(result));

            // A market sell is priced at the best bid.
            Assert.True(placeOrder.PlaceMarket(BingXSpot, OrderSide.Sell, 0.002m, bestBidPrice: 49990m, bestAskPrice: 50010m));
            var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(30));

            Assert.True(result.Success, result.ErrorMessage);
            // The FILLED status in the reply marks the result as filled, so the order is not kept
            // in the active store.
            Assert.True(result.IsFilled);
            Assert.Null(host.Get<IActiveOrderStore>().Get(4343, "BTC-USDT"));
            var sent = host.Server.Requests.Single(r => r.Path == OrderPath).Query;
            Assert.Contains("type=MARKET", sent);
            Assert.Contains("side=SELL", sent);
            Assert.Contains("quantity=0.002", sent);
            // A market order is sent without a price parameter.
            Assert.DoesNotContain("price=", sent);
        });
    }

    /// <summary>
    /// A rejection from the exchange carries its error code; an exchange nothing routes to fails
    /// with no code and no request.
    /// </summary>
    [Theory]
    [InlineData("BingX", """{"code":100400,"msg":"insufficient balance"}""", 100400)]
    [InlineData("NoSuchExchange", null, null)]
    public async Task Rejected_or_unroutable_intent_publishes_a_failed_result(string exchangeId, string? reply, int? errorCode)
    {
        await using var host = TestHost.Create();
        if (reply is not null) host.Server.AddHttpRoute("POST", OrderPath, reply);
        var instrument = new Instrument(exchangeId, "BTC-USDT", MarketType.Spot, 2, 4);
        await WithBingXCredentials(host, async () =>
        {
            await host.Composition.StartWithPrivateStream("BingX");

            var result = await PlaceLimitAndWait(host, instrument);

            Assert.False(result.Success);
            Assert.Equal(errorCode, result.ErrorCode);
            // No entry with a positive order id is tracked for the symbol.
            Assert.DoesNotContain(host.Get<IActiveOrderStore>().GetBySymbol("BTC-USDT"), o => o.OrderId > 0);
            Assert.Equal(reply is null ? 0 : 1, host.Server.Requests.Count(r => r.Path == OrderPath));
        });
    }

    [Fact]
    public async Task Latency_metrics_are_published_for_placed_and_cancelled_orders()
    {
        await using var host = TestHost.Create();
        host.Server.AddHttpRoute("POST", OrderPath, BingXOrder(77, "NEW"));
        host.Server.AddHttpRoute("POST", CancelPath, BingXOrder(77, "CANCELED"));
        var metrics = new List<LatencyMetric>();
        // Subscribing before the start captures the place-order metric; metrics may arrive on
        // other threads, hence the lock.
        using var subscription = host.Get<ILatencyMetricsService>().Metrics.Subscribe(m => { lock (metrics) metrics.Add(m); });
        await WithBingXCredentials(host, async () =>
        {
            await host.Composition.StartWithPrivateStream("BingX");
            Assert.True((await PlaceLimitAndWait(host, BingXSpot)).Success);

            // The request time is set one second in the past, so the cancel latency must be at
            // least one second.
            var sentAt = DateTimeOffset.UtcNow.AddSeconds(-1);
            var cancel = await host.Get<CancelOrderUseCase>().Execute("BingX", MarketType.Spot, "BTC-USDT", 77, "", sentAt);

            Assert.True(cancel.Success, cancel.ErrorMessage);
            // A successful cancel removes the order from the active store.
            Assert.Null(host.Get<IActiveOrderStore>().Get(77, "BTC-USDT"));
        });
        lock (metrics)
        {
            // Exactly two metrics, place then cancel, in that order.
            Assert.Equal(new[] { LatencyActionType.PlaceOrder, LatencyActionType.CancelOrder }, metrics.Select(m => m.ActionType));
            Assert.All(metrics, m => Assert.True(m.Success && m.ExchangeId == "BingX" && m.Symbol == "BTC-USDT"));
            // The cancel latency runs from the caller's request time to the exchange's answer.
            Assert.True(metrics[1].Latency >= TimeSpan.FromSeconds(1));
            // LastMetric is the cancel metric, the most recent one published.
            Assert.Equal(metrics[1], host.Get<ILatencyMetricsService>().LastMetric);
        }
    }

    [Fact]
    public void Local_stop_take_fires_on_price_and_exchange_mode_is_left_to_the_exchange()
    {
        // The stop/take manager needs no started composition, so a synchronous host is enough.
        using var hostScope = new SyncHost();
        var manager = hostScope.Host.Get<IStopTakeManager>();
        var reasons = new List<StopTakeChangeReason>();
        using var changes = manager.Changes.Subscribe(e => reasons.Add(e.Reason));
        var instrument = new Instrument("BingX", "ETH-USDT", MarketType.Futures);
        // Long 2 at entry 100.
        var longPosition = new TestPosition("ETH-USDT", 100m, 2m);

        // The take-profit is checked locally; the stop-loss is left to the exchange.
        Assert.True(manager.SetTakeProfit(instrument, 110m, longPosition, StopTakeExecutionMode.Local).Success);
        Assert.True(manager.SetStopLoss(instrument, 95m, longPosition, StopTakeExecutionMode.Exchange).Success);

        // 109.99 is below the long's take at 110 and fires nothing; exactly 110 fires it.
        Assert.Null(manager.CheckPrice(instrument, 109.99m));
        var fired = manager.CheckPrice(instrument, 110m);
        Assert.NotNull(fired);
        Assert.Equal(StopTakeType.TakeProfit, fired!.Type);
        Assert.Equal(OrderSide.Sell, fired.Order.ClosingSide);
        // The whole position amount of 2 is closed with a sell.
        Assert.Equal(2m, fired.Order.Quantity);
        // A fired take-profit is removed from the manager.
        Assert.Null(manager.GetTakeProfit(instrument));
        // The exchange-mode stop below the price is not fired locally.
        Assert.Null(manager.CheckPrice(instrument, 90m));
        Assert.NotNull(manager.GetStopLoss(instrument));
        // Two sets and one trigger; CheckPrice calls that fire nothing raise no change.
        Assert.Equal(new[] { StopTakeChangeReason.Set, StopTakeChangeReason.Set, StopTakeChangeReason.Triggered }, reasons);

        // A short closes with a buy, and its stop fires when the price rises to it.
        var shortInstrument = new Instrument("BingX", "SOL-USDT", MarketType.Futures);
        manager.SetStopLoss(shortInstrument, 105m, new TestPosition("SOL-USDT", 100m, -0.5m), StopTakeExecutionMode.Local);
        Assert.Null(manager.CheckPrice(shortInstrument, 104m));
        var shortStop = manager.CheckPrice(shortInstrument, 105m);
        Assert.Equal(OrderSide.Buy, shortStop!.Order.ClosingSide);
        // The short amount is -0.5, yet the closing quantity is positive.
        Assert.Equal(0.5m, shortStop.Order.Quantity);

        // Without a position nothing is set.
        Assert.False(manager.SetTakeProfit(instrument, 120m, new TestPosition("ETH-USDT", 0m, 0m), StopTakeExecutionMode.Local).Success);
    }

    [Fact]
    public void Exchange_mode_order_is_bound_to_its_exchange_id_and_a_router_cancel_is_absorbed_once()
    {
        using var hostScope = new SyncHost();
        var manager = hostScope.Host.Get<IStopTakeManager>();
        var instrument = new Instrument("BingX", "ETH-USDT", MarketType.Futures);
        manager.SetStopLoss(instrument, 95m, new TestPosition("ETH-USDT", 100m, 1m), StopTakeExecutionMode.Exchange);

        // While the exchange order is being created, any order id counts as tracked.
        Assert.True(manager.IsTrackedByExchangeOrderId(999));
        // Binding the stop to exchange order 501 ends the any-id window, so 999 is no longer
        // tracked.
        manager.UpdateExchangeOrderId(instrument, StopTakeType.StopLoss, 501, "SL-1");
        Assert.False(manager.IsTrackedByExchangeOrderId(999));
        // The trigger price is found by exchange order id and moved from 95 to 96.
        Assert.True(manager.UpdateTriggerPrice(501, 96m));
        Assert.Equal(96m, manager.GetStopLoss(instrument).TriggerPrice);

        // After SuppressNextCancel, the first cancel for 501 returns true but keeps the stop; the
        // second removes it; the third finds nothing and returns false.
        manager.SuppressNextCancel(501);
        Assert.True(manager.CancelByExchangeOrderId(501));
        Assert.NotNull(manager.GetStopLoss(instrument));
        Assert.True(manager.CancelByExchangeOrderId(501));
        Assert.Null(manager.GetStopLoss(instrument));
        Assert.False(manager.CancelByExchangeOrderId(501));
    }

    [Fact]
    public async Task Fills_net_into_badges_newest_first_and_the_badges_survive_a_restart()
    {
        // Badges persist in storage shared by the run, so the symbol is unique.
        var symbol = UniqueSymbol("BADGE") + "-USDT";
        await using (var host = TestHost.Create())
        {
            // The first composition initializes the concrete SQLite storage before any badge is
            // written.
            await ((SqliteExecutionBadgeStorage)host.Get<IExecutionBadgeStorage>()).Initialize();
            var badges = host.Get<ExecutionBadgesUseCase>();

            badges.ProcessExecutionReport(Fill(symbol, OrderSide.Buy, 100m, 2m), MarketType.Spot, null);
            badges.ProcessExecutionReport(Fill(symbol, OrderSide.Buy, 101m, 1m), MarketType.Spot, null);
            badges.ProcessExecutionReport(Fill(symbol, OrderSide.Sell, 102m, 1.5m), MarketType.Spot, null);
            // A zero-quantity fill changes nothing.
            badges.ProcessExecutionReport(Fill(symbol, OrderSide.Sell, 103m, 0m), MarketType.Spot, null);

            // The sell closes the newest level (101) first, then a quarter of 100: 1.5 lots worth 150 left there.
            var badge = Assert.Single(badges.GetBadges("BingX", MarketType.Spot, symbol, VolumeMode.Lots));
            Assert.Equal(100m, badge.Price);
            Assert.Equal(1.5m, badge.NetQuantity);
            Assert.True(badge.IsBuy);
            var quote = Assert.Single(badges.GetBadges("BingX", MarketType.Spot, symbol, VolumeMode.Quote));
            Assert.Equal(150m, quote.DisplayQuantity);

            var storage = host.Get<IExecutionBadgeStorage>();
            // Persistence is asynchronous, so storage is polled; the list pattern requires exactly
            // one stored badge.
            await Eventually(async () => (await storage.Load("BingX", MarketType.Spot, symbol)) is [{ Price: 100m, NetQuantityLots: 1.5m }],
                "the persisted badges to match");
        }

        await using (var restarted = TestHost.Create())
        {
            var badges = restarted.Get<ExecutionBadgesUseCase>();
            // Creating the tracker starts loading its badges from storage, which finishes later,
            // hence the polling.
            badges.GetOrCreateTracker("BingX", MarketType.Spot, symbol);
            await Eventually(() => badges.GetBadges("BingX", MarketType.Spot, symbol, VolumeMode.Lots).Count == 1,
                "the badge to load after a restart");
            // A badge is dismissed by its price, and the dismissal also reaches storage.
            badges.DismissBadge("BingX", MarketType.Spot, symbol, 100m);
            Assert.Empty(badges.GetBadges("BingX", MarketType.Spot, symbol, VolumeMode.Lots));
            var storage = restarted.Get<IExecutionBadgeStorage>();
            await Eventually(async () => (await storage.Load("BingX", MarketType.Spot, symbol)).Count == 0,
                "the dismissed badge to leave the storage");
        }
    }

    /// <summary>
    /// Builds a filled limit-order trade report; only symbol, side, price and quantity vary between
    /// calls.
    /// </summary>
    private static IExecutionReport Fill(string symbol, OrderSide side, decimal price, decimal quantity) =>
        new BingXSpotExecutionReport(0, 0, symbol, side, OrderType.Limit, quantity, price, OrderStatus.Filled,
            ExecutionType.Trade, 1, quantity, quantity, price, price * quantity, 0, false, 0, "USDT", "c");
}
