/*
 * Spot-market specialisation of the Gate.io private user-data stream base: it supplies the base
 * with spot channel descriptors and routes each order, user-trade, price-order and balances item
 * to the spot mapper. Price-triggered orders also use the injected conditional-order registry. The
 * mapper looks up an order's kind there by symbol and id. The entry is removed once a report
 * carries any status other than New.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common.Trading;
using TradeSystem.Services.GateIo.Common.UserData;
using TradeSystem.Services.GateIo.Spot.UserData.Mapping;

namespace TradeSystem.Services.GateIo.Spot.UserData;

public sealed class GateIoSpotUserDataStreamService :
    GateIoUserDataStreamServiceBase
{
    private static readonly GateIoPrivateChannel Orders = GateIoPrivateChannel.SpotAll("spot.orders");
    private static readonly GateIoPrivateChannel UserTrades = GateIoPrivateChannel.SpotAll("spot.usertrades");
    private static readonly GateIoPrivateChannel PriceOrders = GateIoPrivateChannel.SpotAll("spot.priceorders");
    private static readonly GateIoPrivateChannel Balances = GateIoPrivateChannel.SpotNoPayload("spot.balances");

    private readonly GateIoConditionalOrderRegistry _registry;

    public GateIoSpotUserDataStreamService(
        GateIoPrivateWebSocketClient wsClient,
        GateIoConditionalOrderRegistry registry,
        ILogger<GateIoSpotUserDataStreamService> logger)
        : base(wsClient, logger)
    {
        _registry = registry;
        logger.LogInformation("[Service] [GateIo] [Spot] [UserData] UserDataStreamService инициализирован");
    }

    protected override string MarketLabel => "Spot";

    protected override GateIoPrivateChannel OrdersChannel => Orders;

    protected override GateIoPrivateChannel UserTradesChannel => UserTrades;

    protected override GateIoPrivateChannel BalancesChannel => Balances;

    /// <summary>
    /// Nullable in the base. Spot supplies the price-orders channel, so conditional items reach
    /// MapConditionalItem.
    /// </summary>
    protected override GateIoPrivateChannel? ConditionalOrdersChannel => PriceOrders;

    protected override IExecutionReport? MapOrderItem(JsonElement item, long frameTimeMs) =>
        GateIoSpotUserDataWsMapper.MapOrder(item, frameTimeMs);

    protected override IExecutionReport? MapUserTradeItem(JsonElement item, long frameTimeMs) =>
        GateIoSpotUserDataWsMapper.MapUserTrade(item, frameTimeMs);

    protected override IExecutionReport? MapConditionalItem(JsonElement item, long frameTimeMs)
    {
        // LookupKind is passed as a callback so the mapper can resolve the kind of a registered
        // conditional order while building the report.
        var er = GateIoSpotUserDataWsMapper.MapConditional(item, frameTimeMs, LookupKind);
        // A New report keeps the registry entry for later frames of the same order. Any other
        // status drops it, so later lookups for that id yield null.
        if (er is not null && er.OrderStatus != OrderStatus.New)
            _registry.Remove(MarketType.Spot, er.OrderId);
        return er;
    }

    protected override IAccountPositionUpdate? MapBalancesFrame(JsonElement root) =>
        GateIoSpotUserDataWsMapper.MapBalances(root);

    /// <summary>
    /// Returns null when the spot registry has no entry for this symbol and id.
    /// </summary>
    private ActiveOrderKind? LookupKind(string symbol, long id) =>
        _registry.TryGet(MarketType.Spot, symbol, id, out var kind) ? kind : null;
}
