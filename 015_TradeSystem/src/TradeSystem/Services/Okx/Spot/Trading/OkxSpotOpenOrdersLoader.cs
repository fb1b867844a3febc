/*
 * Loads the account's pending spot orders from the exchange through signed REST GETs and turns
 * them into ActiveOrder records. LoadOpenOrders reads the stored credentials, fetches the regular
 * pending orders and converts each one with ConvertOrder, then appends the trigger orders that
 * FetchOrders gathers from two more signed queries. Each trigger item goes through
 * AddTriggerOrders. It splits an item that carries both a take-profit and a stop-loss trigger into
 * two records, and otherwise lets the kind-inferring ConvertAlgoOrder overload decide the kind.
 * Items that fail any parse or state check are dropped one by one rather than failing the whole
 * load.
 */
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using AlgoOrderModels;
using App.Strings;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.Services.Okx.Spot.Trading;

/// <summary>
/// OKX 当前委托（挂单）查询：通过带签名的 REST 调用
/// 分别查询普通挂单与条件单/止损止盈单（含触发价、方向与数量），合并返回。
/// </summary>
public sealed class OkxSpotOpenOrdersLoader : Services.Okx.Common.OkxAuthenticatedHttpService, IOpenOrdersLoader
{
    /// <summary>
    /// Read on every LoadOpenOrders call under the same key that is stamped as ExchangeCode on each
    /// converted order.
    /// </summary>
    private readonly ICredentialStorage _credentialStorage;

    public MarketType MarketType => MarketType.Spot;

    /// <summary>
    /// Inserted into the warnings FetchOrders logs.
    /// </summary>
    protected override string MarketTypeLabel => StringTable.GetString106();

    /// <summary>
    /// The base class receives the HTTP client, logger and time synchronizer and supplies the
    /// GetSigned and Logger members used below.
    /// </summary>
    public OkxSpotOpenOrdersLoader(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<OkxSpotOpenOrdersLoader> logger,
        TradeSystem.Abstractions.Exchange.IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
    }

    /// <summary>
    /// A null or empty symbol adds no instrument filter to either query. Missing credentials or an
    /// error code on the regular query return an empty array, and the trigger queries are then
    /// never sent.
    /// </summary>
    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(string? symbol = null, CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(StringTable.GetString348(), symbol ?? StringTable.GetString334());
        try
        {
            var credentials = await _credentialStorage.Get(StringTable.GetString2());
            if (credentials == null)
            {
                Logger.LogWarning(StringTable.GetString349());
                return Array.Empty<ActiveOrder>();
            }

            var query = PendingQueryPath(StringTable.GetString350(), symbol);
            var response = await GetSigned<OrderListResponse>(StringTable.GetString337(), query, credentials, cancellationToken);
            // Every response check in this class compares against this same success code.
            if (response.Code != StringTable.GetString19())
            {
                Logger.LogWarning(StringTable.GetString351(), response.Code, response.Msg);
                return Array.Empty<ActiveOrder>();
            }

            // A null Data list counts as zero orders rather than an error.
            var items = response.Data ?? new List<OrderDetails>();
            var orders = new List<ActiveOrder>(items.Count);
            foreach (var item in items)
            {
                // A multiplier of 1 leaves sizes as reported; orders that fail conversion are
                // skipped silently.
                var order = ConvertOrder(item, MarketType.Spot, 1m);
                if (order is not null)
                {
                    orders.Add(order.Value);
                }
            }

            // FetchOrders catches its own exceptions, so a failure there still returns the regular
            // orders found so far.
            var algoOrders = await FetchOrders(StringTable.GetString350(), symbol, credentials, cancellationToken);
            orders.AddRange(algoOrders);
            // Logs the total, the regular count derived as total minus trigger orders, and the
            // trigger count.
            Logger.LogInformation(StringTable.GetString352(), orders.Count, orders.Count - algoOrders.Count, algoOrders.Count);

            return orders;
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, is logged and rethrown, so callers can tell
            // "no orders" from "query failed".
            Logger.LogError(ex, StringTable.GetString353());
            throw;
        }
    }

    /// <summary>拼接委托查询的路径与交易对过滤。</summary>
    private static string PendingQueryPath(string path, string? symbol)
    {
        // The symbol filter is appended only when a symbol is given; the path is always appended.
        var query = StringTable.GetString187() + path;
        if (!string.IsNullOrEmpty(symbol))
        {
            query = query + StringTable.GetString188() + symbol;
        }

        return query;
    }

    /// <summary>
    /// Sends two signed GETs to one endpoint with different query prefixes and merges their items.
    /// The first must return the success code, or the method returns an empty list. A failing
    /// second response is ignored and contributes nothing.
    /// </summary>
    private async Task<List<ActiveOrder>> FetchOrders(string instrumentType, string? symbol, ExchangeCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            var query = StringTable.GetString328() + instrumentType;
            if (!string.IsNullOrEmpty(symbol))
            {
                query = query + StringTable.GetString188() + symbol;
            }

            var response = await GetSigned<AlgoOrderListResponse>(StringTable.GetString329(), query, credentials, cancellationToken);
            if (response.Code != StringTable.GetString19())
            {
                Logger.LogWarning(StringTable.GetString346(), MarketTypeLabel, response.Code, response.Msg);
                return new List<ActiveOrder>();
            }

            var algoQuery = StringTable.GetString331() + instrumentType;
            if (!string.IsNullOrEmpty(symbol))
            {
                algoQuery = algoQuery + StringTable.GetString188() + symbol;
            }

            var algoResponse = await GetSigned<AlgoOrderListResponse>(StringTable.GetString329(), algoQuery, credentials, cancellationToken);
            var algoItems = new List<AlgoOrderDetail>();
            // Items from the first response come first in the merged list, followed by those of
            // the second.
            if (response.Data != null)
            {
                algoItems.AddRange(response.Data);
            }
            if (algoResponse.Code == StringTable.GetString19() && algoResponse.Data != null)
            {
                algoItems.AddRange(algoResponse.Data);
            }

            var orders = new List<ActiveOrder>(algoItems.Count);
            // Only this instrument-type value maps to Swap; any other value is treated as Spot.
            var marketType = instrumentType == StringTable.GetString105()
                ? MarketType.Swap
                : MarketType.Spot;
            foreach (var item in algoItems)
            {
                // Appends zero, one or two records per item to the shared output list.
                AddTriggerOrders(item, marketType, orders, 1m);
            }

            return orders;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a warning and an empty list, so the
            // caller keeps its regular orders.
            Logger.LogWarning(ex, StringTable.GetString347(), MarketTypeLabel);
            return new List<ActiveOrder>();
        }
    }

    /// <summary>
    /// An item with both trigger prices yields two records that share OrderId and ClientOrderId:
    /// the stop-loss first, then the take-profit. Otherwise the overload that infers the kind
    /// builds at most one record.
    /// </summary>
    internal static void AddTriggerOrders(AlgoOrderDetail item, MarketType defaultMarketType, List<ActiveOrder> output, decimal contractSize = 1m)
    {
        var hasTp = !string.IsNullOrEmpty(item.TpTriggerPx);
        var hasSl = !string.IsNullOrEmpty(item.SlTriggerPx);

        if (hasTp && hasSl)
        {
            var slOrder = ConvertAlgoOrder(item, defaultMarketType, ActiveOrderKind.Sl, contractSize);
            var tpOrder = ConvertAlgoOrder(item, defaultMarketType, ActiveOrderKind.Tp, contractSize);
            if (slOrder is not null)
            {
                output.Add(slOrder.Value);
            }
            if (tpOrder is not null)
            {
                output.Add(tpOrder.Value);
            }
        }
        else
        {
            var order = ConvertAlgoOrder(item, defaultMarketType, contractSize);
            if (order is not null)
            {
                output.Add(order.Value);
            }
        }
    }

    /// <summary>
    /// Builds a record of the forced kind, reading the trigger price that matches that kind. A
    /// trigger that is missing or unparseable leaves Price at 0 instead of dropping the item.
    /// </summary>
    private static ActiveOrder? ConvertAlgoOrder(AlgoOrderDetail item, MarketType defaultMarketType, ActiveOrderKind orderKind, decimal contractSize = 1m)
    {
        if (string.IsNullOrEmpty(item.InstId)
            || string.IsNullOrEmpty(item.AlgoId)
        )
        {
            return null;
        }

        var state = item.State ?? StringTable.GetString17();
        // Only one state value is accepted; a missing state falls back to a default string before
        // the comparison.
        if (state != StringTable.GetString132())
        {
            return null;
        }

        // A non-numeric AlgoId drops the item, because OrderId is a long.
        if (!long.TryParse(item.AlgoId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderId))
        {
            return null;
        }

        // A failed parse leaves sz at 0, so the check below drops it along with zero or negative
        // sizes.
        decimal.TryParse(item.Sz, NumberStyles.Any, CultureInfo.InvariantCulture, out var sz);
        if (sz <= 0m)
        {
            return null;
        }
        // Example: Sz "3" with contractSize 10 gives 30 for both AmountBase and OrderedBase, since
        // trigger orders report no fill.
        var actualSz = sz * contractSize;

        var sideString = item.Side ?? StringTable.GetString17();
        OrderSide side;
        if (sideString == StringTable.GetString125())
        {
            side = OrderSide.Buy;
        }
        else if (sideString == StringTable.GetString126())
        {
            side = OrderSide.Sell;
        }
        else
        {
            // A missing or unrecognized side string falls back to Buy.
            side = OrderSide.Buy;
        }

        var triggerPx = 0m;
        if (orderKind == ActiveOrderKind.Sl)
        {
            decimal.TryParse(item.SlTriggerPx, NumberStyles.Any, CultureInfo.InvariantCulture, out triggerPx);
        }
        else
        {
            decimal.TryParse(item.TpTriggerPx, NumberStyles.Any, CultureInfo.InvariantCulture, out triggerPx);
        }

        var createdAtUtc = DateTimeOffset.UtcNow;
        // CTime is read as Unix milliseconds; if it does not parse, the record is stamped with the
        // current time.
        if (long.TryParse(item.CTime, out var cTimeMs))
        {
            createdAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(cTimeMs);
        }

        // The trigger price goes into Price while TriggerPrice stays null, so readers must use
        // Kind to tell it from a limit price.
        return new ActiveOrder(
            OrderId: orderId,
            ClientOrderId: item.AlgoClOrdId ?? string.Empty,
            Symbol: item.InstId,
            ExchangeCode: StringTable.GetString2(),
            MarketType: defaultMarketType,
            Price: triggerPx,
            AmountBase: actualSz,
            OrderedBase: actualSz,
            Side: side,
            Status: OrderStatus.Open,
            LocalOrderId: null,
            CreatedAtUtc: createdAtUtc,
            TriggerPrice: null,
            Kind: orderKind
        );
    }

    /// <summary>
    /// Performs the same validity checks as the overload above, then infers the kind. With both
    /// triggers it returns Sl at the stop-loss price; with only a stop-loss it uses the reduce-only
    /// rule below; with only a take-profit it returns Tp; with neither it drops the item.
    /// AddTriggerOrders never sends two-trigger items here.
    /// </summary>
    internal static ActiveOrder? ConvertAlgoOrder(AlgoOrderDetail item, MarketType defaultMarketType, decimal contractSize = 1m)
    {
        if (string.IsNullOrEmpty(item.InstId)
            || string.IsNullOrEmpty(item.AlgoId)
        )
        {
            return null;
        }

        var state = item.State ?? StringTable.GetString17();
        if (state != StringTable.GetString132())
        {
            return null;
        }

        if (!long.TryParse(item.AlgoId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderId))
        {
            return null;
        }

        decimal.TryParse(item.Sz, NumberStyles.Any, CultureInfo.InvariantCulture, out var sz);
        if (sz <= 0m)
        {
            return null;
        }
        var actualSz = sz * contractSize;

        var sideString = item.Side ?? StringTable.GetString17();
        OrderSide side;
        if (sideString == StringTable.GetString125())
        {
            side = OrderSide.Buy;
        }
        else if (sideString == StringTable.GetString126())
        {
            side = OrderSide.Sell;
        }
        else
        {
            side = OrderSide.Buy;
        }

        var isTp = !string.IsNullOrEmpty(item.TpTriggerPx);
        var isSl = !string.IsNullOrEmpty(item.SlTriggerPx);

        ActiveOrderKind orderKind;
        decimal triggerPx;

        if (isTp && isSl)
        {
            orderKind = ActiveOrderKind.Sl;
            decimal.TryParse(item.SlTriggerPx, NumberStyles.Any, CultureInfo.InvariantCulture, out triggerPx);
        }
        else if (isSl)
        {
            // Example: a Swap item with an empty ReduceOnly becomes Sl. Any other stop-loss-only
            // item becomes Sl only when ReduceOnly equals this value, and otherwise becomes
            // Market.
            var reduceOnly = item.ReduceOnly == StringTable.GetString189();
            if (defaultMarketType == MarketType.Swap && string.IsNullOrEmpty(item.ReduceOnly))
            {
                orderKind = ActiveOrderKind.Sl;
            }
            else
            {
                orderKind = reduceOnly ? ActiveOrderKind.Sl : ActiveOrderKind.Market;
            }
            decimal.TryParse(item.SlTriggerPx, NumberStyles.Any, CultureInfo.InvariantCulture, out triggerPx);
        }
        else if (isTp)
        {
            orderKind = ActiveOrderKind.Tp;
            decimal.TryParse(item.TpTriggerPx, NumberStyles.Any, CultureInfo.InvariantCulture, out triggerPx);
        }
        else
        {
            return null;
        }

        var createdAtUtc = DateTimeOffset.UtcNow;
        if (long.TryParse(item.CTime, out var cTimeMs))
        {
            createdAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(cTimeMs);
        }

        return new ActiveOrder(
            OrderId: orderId,
            ClientOrderId: item.AlgoClOrdId ?? string.Empty,
            Symbol: item.InstId,
            ExchangeCode: StringTable.GetString2(),
            MarketType: defaultMarketType,
            Price: triggerPx,
            AmountBase: actualSz,
            OrderedBase: actualSz,
            Side: side,
            Status: OrderStatus.Open,
            LocalOrderId: null,
            CreatedAtUtc: createdAtUtc,
            TriggerPrice: null,
            Kind: orderKind
        );
    }

    /// <summary>
    /// Accepts two states, mapped to Open and PartiallyFilled. Px and Sz must both parse or the
    /// order is dropped, and Kind is always Limit.
    /// </summary>
    internal static ActiveOrder? ConvertOrder(OrderDetails item, MarketType defaultMarketType, decimal contractSize = 1m)
    {
        if (string.IsNullOrEmpty(item.InstId)
            || string.IsNullOrEmpty(item.OrdId)
        )
        {
            return null;
        }

        var state = item.State ?? StringTable.GetString17();
        if (state != StringTable.GetString132()
            && state != StringTable.GetString133()
        )
        {
            return null;
        }

        if (!decimal.TryParse(item.Px, NumberStyles.Any, CultureInfo.InvariantCulture, out var price))
        {
            return null;
        }

        if (!decimal.TryParse(item.Sz, NumberStyles.Any, CultureInfo.InvariantCulture, out var sz))
        {
            return null;
        }

        decimal accountFillBase = 0m;
        // A missing or unparseable fill size counts as 0, so the whole ordered size is reported as
        // remaining.
        decimal.TryParse(item.FillSz, NumberStyles.Any, CultureInfo.InvariantCulture, out accountFillBase);

        var actualSz = sz * contractSize;
        var actualAccountFillBase = accountFillBase * contractSize;
        // Example: Sz 5 and FillSz 2 with contractSize 1 give AmountBase 3 and OrderedBase 5; with
        // contractSize 10 they give 30 and 50.
        var remainingBase = actualSz - actualAccountFillBase;

        var sideString = item.Side ?? StringTable.GetString17();
        OrderSide side;
        if (sideString == StringTable.GetString125())
        {
            side = OrderSide.Buy;
        }
        else if (sideString == StringTable.GetString126())
        {
            side = OrderSide.Sell;
        }
        else
        {
            side = OrderSide.Buy;
        }

        OrderStatus status;
        if (state == StringTable.GetString132())
        {
            status = OrderStatus.Open;
        }
        else if (state == StringTable.GetString133())
        {
            status = OrderStatus.PartiallyFilled;
        }
        else
        {
            status = OrderStatus.Open;
        }

        var createdAtUtc = DateTimeOffset.UtcNow;
        if (long.TryParse(item.CTime, out var cTimeMs))
        {
            createdAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(cTimeMs);
        }

        // The order id is parsed last, so an order with a non-numeric OrdId is dropped even after
        // every other field has parsed.
        if (!long.TryParse(item.OrdId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var orderId))
        {
            return null;
        }

        return new ActiveOrder(
            OrderId: orderId,
            ClientOrderId: item.ClOrdId ?? string.Empty,
            Symbol: item.InstId,
            ExchangeCode: StringTable.GetString2(),
            MarketType: defaultMarketType,
            Price: price,
            AmountBase: remainingBase,
            OrderedBase: actualSz,
            Side: side,
            Status: status,
            LocalOrderId: null,
            CreatedAtUtc: createdAtUtc,
            TriggerPrice: null,
            Kind: ActiveOrderKind.Limit
        );
    }
}
