using System.Text.Json;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.Trading;
using TradeSystem.Services.GateIo.Common.UserData;
using TradeSystem.Services.GateIo.UsdtFutures.UserData.Mapping;

namespace TradeSystem.Services.GateIo.UsdtFutures.UserData;

/// <summary>
/// WS-клиент user-data USDT-M Futures. Использует общую базу с переопределением мест,
/// отличающихся от Spot. Объёмы ордеров и сделок пересчитываются по размеру контракта
/// из кэша <see cref="GateIoContractSizeCache"/> по полю <c>contract</c> фрейма
/// (см. <see cref="GateIoUsdtFuturesUserDataWsMapper"/>).
///
/// Тип условных правил берётся из <see cref="GateIoConditionalOrderRegistry"/>;
/// правило в нетерминальном статусе остаётся в реестре, завершённое — удаляется.
/// </summary>
public sealed class GateIoUsdtFuturesUserDataStreamService : GateIoUserDataStreamServiceBase
{
    /// <summary>
    /// Orders, fills and conditional orders use FuturesAll, while balances use FuturesUserOnly.
    /// </summary>
    private static readonly GateIoPrivateChannel Orders =
        GateIoPrivateChannel.FuturesAll("futures.orders");

    private static readonly GateIoPrivateChannel UserTrades =
        GateIoPrivateChannel.FuturesAll("futures.usertrades");

    private static readonly GateIoPrivateChannel AutoOrders =
        GateIoPrivateChannel.FuturesAll("futures.autoorders");

    private static readonly GateIoPrivateChannel Balances =
        GateIoPrivateChannel.FuturesUserOnly("futures.balances");

    private readonly GateIoContractSizeCache _contractSizes;
    private readonly GateIoConditionalOrderRegistry _registry;

    public GateIoUsdtFuturesUserDataStreamService(
        GateIoPrivateWebSocketClient wsClient,
        GateIoContractSizeCache contractSizes,
        GateIoConditionalOrderRegistry registry,
        ILogger<GateIoUsdtFuturesUserDataStreamService> logger)
        : base(wsClient, logger)
    {
        _contractSizes = contractSizes;
        _registry = registry;
        logger.LogInformation("[Service] [GateIo] [Futures] [UserData] UserDataStreamService инициализирован");
    }

    protected override string MarketLabel => "Futures";

    protected override GateIoPrivateChannel OrdersChannel => Orders;
    protected override GateIoPrivateChannel UserTradesChannel => UserTrades;
    // GATE.IO futures.balances is account-level, not a per-contract stream.
    protected override GateIoPrivateChannel BalancesChannel => Balances;
    protected override GateIoPrivateChannel ConditionalOrdersChannel => AutoOrders;

    // Карта контрактов нужна маппингу ордеров/сделок (размер контракта для объёма).
    protected override Task OnBeforeOrdersSubscribeAsync()
        => _contractSizes.EnsureLoadedAsync(default);

    /// <summary>
    /// Raw order size is in contracts; the contract size taken from the frame's contract field
    /// converts it to coins.
    /// </summary>
    protected override IExecutionReport? MapOrderItem(JsonElement item, long frameTimeMs)
        => GateIoUsdtFuturesUserDataWsMapper.MapOrder(item, frameTimeMs, ContractSizeOf(item));

    protected override IExecutionReport? MapUserTradeItem(JsonElement item, long frameTimeMs)
        => GateIoUsdtFuturesUserDataWsMapper.MapUserTrade(item, frameTimeMs, ContractSizeOf(item));

    /// <summary>
    /// Conditional frames keep the contract inside the nested initial object rather than at the top
    /// level; with no initial, symbol is null and the size comes from GetOrDefault(null).
    /// </summary>
    protected override IExecutionReport? MapConditionalItem(JsonElement item, long frameTimeMs)
    {
        var symbol = item.TryGetProperty("initial", out var initial)
            ? GateIoJson.ReadString(initial, "contract")
            : null;
        // LookupKind supplies the rule kind stored in the registry for this symbol and id, or null
        // if it is not there.
        var report = GateIoUsdtFuturesUserDataWsMapper.MapConditional(
            item, frameTimeMs, _contractSizes.GetOrDefault(symbol), LookupKind);

        // Статус, отличный от New, означает, что правило больше не активно:
        // запись из реестра выкидывается сразу.
        if (report != null && report.OrderStatus != OrderStatus.New)
            _registry.Remove(MarketType.Futures, report.OrderId);

        return report;
    }

    /// <summary>
    /// Balances are mapped from the whole frame root, not per item, since the channel is
    /// account-level.
    /// </summary>
    protected override IAccountPositionUpdate? MapBalancesFrame(JsonElement root)
        => GateIoUsdtFuturesUserDataWsMapper.MapBalances(root);

    private decimal ContractSizeOf(JsonElement item)
        => _contractSizes.GetOrDefault(GateIoJson.ReadString(item, "contract"));

    /// <summary>
    /// Lookups are always scoped to UsdtFutures, so Spot rules with the same id never match.
    /// </summary>
    private ActiveOrderKind? LookupKind(string? symbol, long id)
        => _registry.TryGet(MarketType.Futures, symbol, id, out var kind) ? kind : null;
}
