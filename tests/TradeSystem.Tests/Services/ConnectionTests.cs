/*
 * Runs one order twice through ExecuteOrderUseCase. The first run comes before the exchange's
 * private stream exists and must fail without sending any order request. The second run comes
 * after the server's listen-key route and socket rules are added and the composition has started
 * that stream, and the order must be placed.
 */
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.UseCases.Trading;

namespace TradeSystem.Tests;

/// <summary>Private-connection check: orders on an exchange wait until its private user-data socket has reported.</summary>
public class ConnectionTests
{
    private const string OrderPath = "/openApi/spot/v1/trade/order";

    [Fact]
    public async Task An_order_is_held_back_until_the_private_stream_of_its_exchange_is_up()
    {
        await using var host = TestHost.Create("bingx.spot.privatews=/spot-private", "bingx.futures.privatews=/swap-private");
        var storage = host.Get<ICredentialStorage>();
        // The finally block deletes these credentials so later hosts do not find them.
        await storage.Save(new ExchangeCredentials("BingX", "test-api-key", "test-secret"));
        try
        {
            host.Server.AddHttpRoute("POST", OrderPath, """{"code":0,"msg":"","data":{"symbol":"BTC-USDT","orderId":4545,"status":"NEW","executedQty":"0"}}""");
            var intent = new OrderIntent(new Instrument("BingX", "BTC-USDT", MarketType.Spot, 2, 4), new Price(50000m), new Quantity(0.001m),
                OrderSide.Buy, OrderType.Limit, TimeInForce.GTC, OrderIntentSource.OrderBook);
            var execute = host.Get<ExecuteOrderUseCase>();

            // No private stream has reported yet, so the order fails and no order request reaches
            // the server.
            var held = await execute.Execute(intent);

            Assert.False(held.Success);
            Assert.DoesNotContain(host.Server.Requests, r => r.Path == OrderPath);

            host.Server.AddHttpRoute("POST", "/openApi/user/auth/userDataStream", """{"listenKey":"LK-1"}""");
            host.Server.AddWebSocketRule("/spot-private");
            host.Server.AddWebSocketRule("/swap-private");
            await host.Composition.StartWithPrivateStream("BingX");

            // The same intent is now placed: the server's order id 4545 comes back, and exactly
            // one order request was sent.
            var placed = await execute.Execute(intent);

            Assert.True(placed.Success, placed.ErrorMessage);
            Assert.Equal(4545, placed.OrderId);
            Assert.Single(host.Server.Requests, r => r.Path == OrderPath);
        }
        finally { await storage.Delete("BingX"); }
    }
}
