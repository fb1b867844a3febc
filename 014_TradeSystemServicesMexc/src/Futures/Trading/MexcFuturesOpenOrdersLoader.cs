/*
 * Fetches the active futures orders for one symbol or for all symbols by sending two signed GET
 * requests at once, one for normal open orders and one for plan (trigger) orders, and returns the
 * normal orders followed by the plan orders. Each DTO becomes an ActiveOrder, with quantities
 * scaled by the contract size from the metadata cache. The plan-order path also changes shared
 * state: it adds every plan order id to the registry and prunes persisted protective
 * classifications per symbol. It reads each TP/SL kind from that persistence, or derives it from
 * the position cache. Failures are logged and become empty lists, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Mexc.Common;
using TradeSystem.Services.Mexc.Futures.Trading.Dto;

namespace TradeSystem.Services.Mexc.Futures.Trading;

/// <summary>
/// Loads active orders for MEXC futures from both the plan-order and the open-order
/// endpoints, and normalizes them into <see cref="ActiveOrder"/> snapshots.
/// </summary>
public sealed class MexcFuturesOpenOrdersLoader : BaseMexcFuturesSignedHttpService, IOpenOrdersLoader
{
    private readonly ICredentialStorage _credentialStorage;
    private readonly MexcFuturesContractMetadataCache _metadataCache;
    /// <summary>
    /// Each loaded plan order id is added here, and this class never removes any of them.
    /// </summary>
    private readonly MexcFuturesPlanOrderRegistry _planOrderRegistry;
    /// <summary>
    /// Read to keep an earlier TP/SL classification of a plan order, and pruned per symbol after
    /// each plan-order load.
    /// </summary>
    private readonly MexcFuturesProtectiveOrderPersistence _protectivePersistence;
    /// <summary>
    /// Supplies the signed position amount that decides TakeProfit or StopLoss for plan orders that
    /// have no persisted kind.
    /// </summary>
    private readonly MexcFuturesPositionCache _positionCache;

    protected override string MarketTypeLabel => MexcConstants.MarketTypeFuturesLabel;

    public MarketType MarketType => MarketType.Futures;

    public MexcFuturesOpenOrdersLoader(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        MexcFuturesContractMetadataCache metadataCache,
        MexcFuturesPlanOrderRegistry planOrderRegistry,
        MexcFuturesProtectiveOrderPersistence protectivePersistence,
        MexcFuturesPositionCache positionCache,
        ILogger<MexcFuturesOpenOrdersLoader> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
        _metadataCache = metadataCache;
        _planOrderRegistry = planOrderRegistry;
        _protectivePersistence = protectivePersistence;
        _positionCache = positionCache;
    }

    /// <summary>
    /// A null symbol, or an empty one in the child requests, means all symbols. Missing credentials
    /// or any exception give an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(string? symbol = null, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("[MexcFutures] Loading active orders for {Symbol}", symbol ?? "all symbols");

        try
        {
            var credentials = await _credentialStorage.Get(MexcConstants.ExchangeId).ConfigureAwait(false);
            if (credentials == null)
            {
                Logger.LogWarning("[MexcFutures] No credentials found, cannot load orders");
                return Array.Empty<ActiveOrder>();
            }

            // MEXC trigger/plan orders and normal open orders are separate endpoints.
            var openOrdersTask = LoadOpenOrdersNormal(symbol, credentials, cancellationToken);
            var planOrdersTask = LoadPlanOrders(symbol, credentials, cancellationToken);
            // Both child methods catch their own exceptions, so a failing endpoint adds an empty
            // half while the other half is still returned. Reading Result after WhenAll does not
            // block.
            await Task.WhenAll(openOrdersTask, planOrdersTask).ConfigureAwait(false);

            var combinedOrders = new List<ActiveOrder>(openOrdersTask.Result.Count + planOrdersTask.Result.Count);
            combinedOrders.AddRange(openOrdersTask.Result);
            combinedOrders.AddRange(planOrdersTask.Result);

            Logger.LogInformation("[MexcFutures] Loaded {Total} active orders ({Open} open + {Plan} plan)",
                combinedOrders.Count, openOrdersTask.Result.Count, planOrdersTask.Result.Count);

            return combinedOrders;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[MexcFutures] Error loading active orders");
            return Array.Empty<ActiveOrder>();
        }
    }

    private async Task<List<ActiveOrder>> LoadOpenOrdersNormal(
        string? symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            // A null or empty symbol selects the all-symbols path. Otherwise the symbol is
            // appended to a table string to form the path.
            var path = string.IsNullOrEmpty(symbol)
                ? StringTable.CachedString714()
                : StringTable.CachedString713() + symbol;

            // The query string is empty because this endpoint carries its symbol filter in the
            // path.
            var openOrders = await GetSigned<List<MexcFuturesOpenOrderDto>>(
                path, string.Empty, credentials, cancellationToken)
                .ConfigureAwait(false);

            var normalized = new List<ActiveOrder>(openOrders.Count);
            foreach (var o in openOrders)
            {
                var activeOrder = ActiveOrder(o);
                // DTOs without a symbol come back null and are skipped.
                if (activeOrder is not null) normalized.Add(activeOrder.Value);
            }

            return normalized;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[MexcFutures] Error loading open orders (normal)");
            return new List<ActiveOrder>();
        }
    }

    private async Task<List<ActiveOrder>> LoadPlanOrders(
        string? symbol,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            // Unlike the normal-order request, here the symbol filter goes into the query string,
            // placed between two table strings.
            var queryParamsPending = string.IsNullOrEmpty(symbol)
                ? StringTable.CachedString710()
                : StringTable.GetString639() + symbol + StringTable.CachedString709();

            var pendingOrders = await GetSigned<List<MexcFuturesPlanOrderDto>>(
                MexcFuturesHttpConstants.PlanOrders, queryParamsPending, credentials, cancellationToken)
                .ConfigureAwait(false);

            var combined = new List<ActiveOrder>(pendingOrders.Count);

            // Track loaded orderIds per symbol for eviction of cancelled/fully-expired orders.
            var loadedBySymbol = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in pendingOrders)
            {
                var activeOrder = ActiveOrder(p);
                if (activeOrder is null) continue;

                combined.Add(activeOrder.Value);
                // Registry additions already made stay in place if a later step throws, even
                // though the catch then returns an empty list.
                _planOrderRegistry.Add(activeOrder.Value.OrderId);

                if (!string.IsNullOrEmpty(p.Symbol))
                {
                    if (!loadedBySymbol.TryGetValue(p.Symbol, out var ids))
                        loadedBySymbol[p.Symbol] = ids = new List<long>();
                    ids.Add(activeOrder.Value.OrderId);
                }
            }

            // Only symbols with at least one plan order in this response get a prune call. A
            // symbol whose plan orders have all disappeared keeps its persisted entries.
            foreach (var (sym, ids) in loadedBySymbol)
                _protectivePersistence.PruneStale(sym, ids);

            return combined;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[MexcFutures] Error loading plan orders");
            return new List<ActiveOrder>();
        }
    }

    private ActiveOrder? ActiveOrder(MexcFuturesPlanOrderDto p)
    {
        if (string.IsNullOrEmpty(p.Symbol)) return null;
        var meta = _metadataCache.GetOrDefault(p.Symbol);
        var contractSize = meta.ContractSize;
        // Plan orders carry no fill amount, so the original and remaining quantities are equal.
        // For example, Volume 3 with contract size 0.01 gives 0.03 for both.
        var quantity = (decimal)p.Volume * contractSize;
        // Open-long and close-short map to Buy, and open-short and close-long map to Sell.
        // Unrecognized side codes fall back to Buy.
        var side = p.Side switch
        {
            MexcFuturesHttpConstants.PlanSideOpenLong => OrderSide.Buy,
            MexcFuturesHttpConstants.PlanSideCloseShort => OrderSide.Buy,
            MexcFuturesHttpConstants.PlanSideOpenShort => OrderSide.Sell,
            MexcFuturesHttpConstants.PlanSideCloseLong => OrderSide.Sell,
            _ => OrderSide.Buy,
        };

        // A zero or negative create time falls back to the current UTC time, so such an order gets
        // a new timestamp on every load.
        var timestamp = p.CreateTime > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(p.CreateTime)
            : DateTimeOffset.UtcNow;

        // The parsed numeric id serves as the OrderId, the registry key and the persistence lookup
        // key.
        var numericId = MexcIdConverter.ParseOrderId(p.Id);

        // The persisted protective classification wins; otherwise derive it from the
        // order side, trigger type and the current position.
        ActiveOrderKind kind;
        if (_protectivePersistence.TryGet(p.Symbol, numericId, out var cached))
            kind = cached;
        else
            kind = ComputeKindFromExchange(p);

        // Price in MEXC futures plan-order responses lives in `triggerPrice`.
        return new ActiveOrder(
            OrderId: numericId,
            ExternalOid: string.Empty,
            Symbol: p.Symbol,
            ExchangeId: MexcConstants.ExchangeId,
            MarketType: MarketType.Futures,
            Price: p.TriggerPrice,
            OriginalQuantity: quantity,
            RemainingQuantity: quantity,
            Side: side,
            Status: OrderStatus.New,
            ClientOrderId: null,
            Timestamp: timestamp,
            AveragePrice: null,
            Kind: kind
        );
    }

    /// <summary>
    /// Only side 4 with a positive amount and side 2 with a negative amount give a protective kind.
    /// No position (amount 0) or a position on the other side gives Normal. For example, side 4,
    /// amount 5 and trigger type 2 give StopLoss, and side 2, amount -5 and trigger type 2 give
    /// TakeProfit.
    /// </summary>
    private ActiveOrderKind ComputeKindFromExchange(MexcFuturesPlanOrderDto p)
    {
        var posAmt = _positionCache.GetPositionAmt(p.Symbol);
        var hasLongPosition = posAmt > 0;
        var hasShortPosition = posAmt < 0;

        // Side 4 with a long position: trigger type 1 is tagged TakeProfit and anything else
        // StopLoss.
        if (p.Side == 4 && hasLongPosition)
            return p.TriggerType == 1 ? ActiveOrderKind.TakeProfit : ActiveOrderKind.StopLoss;
        // Side 2 with a short position: the trigger type mapping is reversed, so type 2 is
        // TakeProfit.
        if (p.Side == 2 && hasShortPosition)
            return p.TriggerType == 2 ? ActiveOrderKind.TakeProfit : ActiveOrderKind.StopLoss;

        return ActiveOrderKind.Normal;
    }

    private ActiveOrder? ActiveOrder(MexcFuturesOpenOrderDto o)
    {
        if (string.IsNullOrEmpty(o.Symbol)) return null;
        var meta = _metadataCache.GetOrDefault(o.Symbol);
        var contractSize = meta.ContractSize;
        // Remaining quantity subtracts the filled volume before scaling. For example, Volume 10,
        // DealVolume 4 and contract size 0.1 give an original quantity of 1.0 and a remaining
        // quantity of 0.6.
        var remainingQuantity = (o.Volume - o.DealVolume) * contractSize;
        var originalQuantity = o.Volume * contractSize;
        // This switch uses the normal-order side constants, not the plan-order ones. As with plan
        // orders, unrecognized codes fall back to Buy.
        var side = o.Side switch
        {
            MexcFuturesHttpConstants.SideOpenLong => OrderSide.Buy,
            MexcFuturesHttpConstants.SideCloseShort => OrderSide.Buy,
            MexcFuturesHttpConstants.SideOpenShort => OrderSide.Sell,
            MexcFuturesHttpConstants.SideCloseLong => OrderSide.Sell,
            _ => OrderSide.Buy,
        };

        var timestamp = o.CreateTime > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(o.CreateTime)
            : DateTimeOffset.UtcNow;

        // Kind and AveragePrice are not passed here, so normal orders get the record's default
        // values for them.
        return new ActiveOrder(
            OrderId: o.OrderId,
            ExternalOid: o.ExternalOid ?? string.Empty,
            Symbol: o.Symbol,
            ExchangeId: MexcConstants.ExchangeId,
            MarketType: MarketType.Futures,
            Price: o.Price,
            OriginalQuantity: originalQuantity,
            RemainingQuantity: remainingQuantity,
            Side: side,
            Status: OrderStatus.New,
            ClientOrderId: null,
            Timestamp: timestamp
        );
    }
}
