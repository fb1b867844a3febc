/*
 * Fetches the open Bybit spot orders, for one symbol or for all, and turns them into ActiveOrder
 * values. LoadOpenOrders reads the "bybit" credentials and then runs LoadOpenOrdersCore twice:
 * first with no filter, then with the partially-filled-stop filter. Each run builds its query with
 * BuildQueryString and calls the signed GET from the base class. Each item that comes back passes
 * through MapOrder, which drops incomplete or non-open entries and sets the order kind with
 * ResolveOrderKind. The only state shared between calls is the injected credential storage.
 */
using System.Globalization;
using System.Text.Json;
using Bybit.Payloads;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bybit.Common;

namespace TradeSystem.Services.Bybit.Spot.Trading;

/// <summary>
/// Loads the currently-open orders for Bybit SPOT via signed REST
/// `GET /v5/order/realtime`.
///
/// Two queries are run and merged: one without an `openOnly` filter and one
/// with the `openOnly` filter set.
/// </summary>
public sealed class BybitSpotOpenOrdersLoader : BaseBybitSignedHttpService, IOpenOrdersLoader
{
    /// <summary>
    /// The credentials are read from this storage on each LoadOpenOrders call and are not cached in
    /// this class.
    /// </summary>
    private readonly ICredentialStorage _credentialStorage;

    public BybitSpotOpenOrdersLoader(
        HttpClient httpClient,
        ICredentialStorage credentialStorage,
        ILogger<BybitSpotOpenOrdersLoader> logger,
        IServerTimeSynchronizer timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
    }

    protected override string MarketTypeLabel => "SPOT";

    public MarketType MarketType => MarketType.Spot;

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
        string? symbol = null,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation("Loading open orders from Bybit SPOT for {Symbol}", symbol ?? "all symbols");

        try
        {
            var credentials = await _credentialStorage.Get("bybit");
            // Missing credentials are not treated as an error: no request is sent and an empty
            // list is returned. Request failures, by contrast, are rethrown in the catch block
            // below.
            if (credentials == null)
            {
                Logger.LogWarning("Bybit credentials not configured");
                return Array.Empty<ActiveOrder>();
            }

            var results = new List<ActiveOrder>();
            // The two queries are merged, and an order returned identically by both appears once
            // in the result.
            results.AddRange(await LoadOpenOrdersCore(credentials, symbol, null, cancellationToken));
            // Each filtered order is checked with Contains against everything collected so far,
            // which is a linear scan per order. The unfiltered results keep their order, and
            // filtered orders not already present are added after them.
            foreach (var filteredOrder in await LoadOpenOrdersCore(credentials, symbol, OpenOnly.PartiallyFilledStopOrders, cancellationToken))
            {
                if (!results.Contains(filteredOrder))
                {
                    results.Add(filteredOrder);
                }
            }

            Logger.LogInformation("Loaded {Count} Bybit SPOT open orders", results.Count);
            return results;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, is logged and rethrown, so a failed load is
            // never mistaken for having no open orders.
            Logger.LogError(ex, "Failed to load Bybit SPOT open orders");
            throw;
        }
    }

    private async Task<List<ActiveOrder>> LoadOpenOrdersCore(
        ExchangeCredentials credentials,
        string? symbol,
        string? orderFilter,
        CancellationToken cancellationToken)
    {
        var queryString = BuildQueryString(ConstBybitSpot.CategoryValue, symbol, orderFilter);

        var orders = await GetSigned<OrderListResponse>(
            "/v5/order/realtime",
            queryString,
            credentials,
            cancellationToken);

        // A non-zero retCode is logged and turned into an empty list for this query only. The
        // merged result can then still hold the orders from the other query, and no exception is
        // raised.
        if (orders.RetCode != 0)
        {
            Logger.LogWarning("Bybit open orders query failed, openOnly={OpenOnly}: {RetCode} {RetMsg}", orderFilter ?? OpenOnlyLogText.UseDefault, orders.RetCode, orders.RetMsg);
            return new List<ActiveOrder>();
        }

        // A missing result or list is treated as no orders, not as a failure.
        var items = orders.Result?.List ?? new List<OrderItem>();
        var mapped = new List<ActiveOrder>(items.Count);
        foreach (var dto in items)
        {
            var order = MapOrder(dto);
            // Skipped items are dropped without a message; only the number of mapped orders is
            // logged below.
            if (order is not null)
            {
                mapped.Add(order.Value);
            }
        }

        Logger.LogDebug("Loaded Bybit SPOT open orders, openOnly={OpenOnly}: {Count}", orderFilter ?? OpenOnlyLogText.UseDefault, mapped.Count);
        return mapped;
    }

    private static string BuildQueryString(string category, string? symbol, string? orderFilter)
    {
        // Parameters are added in a fixed order: category with the page-limit suffix, then
        // openOnly, then symbol. A null or empty filter or symbol is left out, so the unfiltered
        // call sends only category and page limit, plus the symbol when one is given.
        var query = $"{QueryConstants.Category}={category}{QueryConstants.PageLimitSuffix}";
        if (!string.IsNullOrEmpty(orderFilter))
        {
            query += $"&{QueryConstants.OpenOnly}={orderFilter}";
        }

        if (!string.IsNullOrEmpty(symbol))
        {
            query += $"&{QueryConstants.Symbol}={symbol}";
        }

        return query;
    }

    /// <summary>
    /// Maps a Bybit SPOT open order, or returns `null` to skip it.
    ///
    /// Only the statuses `New`, `PartiallyFilled` and `Untriggered` are kept.
    /// `New` and `Untriggered` are mapped to `OrderStatus.New`, `PartiallyFilled`
    /// to `OrderStatus.PartiallyFilled`, with `remainingQty = qty - cumExecQty`.
    /// </summary>
    private ActiveOrder? MapOrder(OrderItem dto)
    {
        // Symbol and order id identify the order, so an item missing either one is skipped.
        if (string.IsNullOrEmpty(dto.Symbol) ||
            string.IsNullOrEmpty(dto.OrderId))
        {
            return null;
        }

        var status = dto.OrderStatus ?? string.Empty;
        if (status is not NormalOrderStatus.New and
            not NormalOrderStatus.PartiallyFilled and
            not QueryConstants.Untriggered)
        {
            return null;
        }

        // If price or trigger price fails to parse, it stays 0, and a zero trigger price falls
        // back to the order price. For example, trigger "0" with price "25000.5" gives 25000.5,
        // while trigger "24000" gives 24000.
        decimal.TryParse(dto.Price, NumberStyles.Any, CultureInfo.InvariantCulture, out var priceValue);
        decimal.TryParse(dto.TriggerPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var triggerPriceValue);
        var activePrice = triggerPriceValue > 0m ? triggerPriceValue : priceValue;

        // Quantity is the one numeric field that must parse; without it the order is skipped
        // instead of being shown with zero size.
        if (!decimal.TryParse(dto.Qty, NumberStyles.Any, CultureInfo.InvariantCulture, out var originalQty))
        {
            return null;
        }

        // An executed quantity that fails to parse counts as 0, so the remaining quantity equals
        // the full quantity. For example, qty "2" with cumExecQty "0.5" leaves 1.5.
        decimal.TryParse(dto.CumExecQty, NumberStyles.Any, CultureInfo.InvariantCulture, out var cumExecQty);
        var remainingQty = originalQty - cumExecQty;

        // The side is upper-cased before matching, and a missing or unrecognised side defaults to
        // Buy.
        var side = (dto.Side ?? string.Empty).ToUpperInvariant() switch
        {
            NormalOrderSide.Buy => OrderSide.Buy,
            NormalOrderSide.Sell => OrderSide.Sell,
            _ => OrderSide.Buy
        };

        // The default arm is not reached, because the status check above lets only the three
        // listed statuses through.
        var orderStatus = status switch
        {
            // "Untriggered" is intentionally merged into exchangeStatus:new for UI consumption.
            NormalOrderStatus.New or QueryConstants.Untriggered => OrderStatus.New,
            NormalOrderStatus.PartiallyFilled => OrderStatus.PartiallyFilled,
            _ => OrderStatus.New
        };

        var kind = ResolveOrderKind(dto.OrderLinkId, dto.StopOrderType, dto.OrderType);

        long orderIdValue = ParseOrderId(dto.OrderId);

        // The creation time is read as Unix milliseconds. When it is absent or fails to parse, the
        // time of mapping is used instead.
        var createdAt = DateTimeOffset.UtcNow;
        if (long.TryParse(dto.CreatedTime, out var creationTimestampMs))
        {
            createdAt = DateTimeOffset.FromUnixTimeMilliseconds(creationTimestampMs);
        }

        return new ActiveOrder(
            orderIdValue,
            dto.OrderLinkId ?? string.Empty,
            dto.Symbol,
            ExchangeConstants.Bybit,
            MarketType.Spot,
            activePrice,
            remainingQty,
            originalQty,
            side,
            orderStatus,
            createdAt: createdAt,
            kind: kind);
    }

    /// <summary>
    /// Chooses the kind in order of precedence. A client order id prefix wins first, checked
    /// ordinally and case-sensitively in the order manual stop, take profit, protective stop loss.
    /// Otherwise a non-empty stopOrderType decides, and unknown values give Regular. With neither,
    /// every remaining path returns Regular, so orderType does not change the result.
    /// </summary>
    private static ActiveOrderKind ResolveOrderKind(string? orderLinkId, string? stopOrderType, string? orderType)
    {
        if (!string.IsNullOrEmpty(orderLinkId))
        {
            if (orderLinkId.StartsWith(ClientOrderIdConstants.ManualStop, StringComparison.Ordinal))
            {
                return ActiveOrderKind.PendingStop;
            }

            if (orderLinkId.StartsWith(ClientOrderIdConstants.TakeProfit, StringComparison.Ordinal))
            {
                return ActiveOrderKind.TakeProfit;
            }

            if (orderLinkId.StartsWith(ClientOrderIdConstants.ProtectiveStopLoss, StringComparison.Ordinal))
            {
                return ActiveOrderKind.StopLoss;
            }
        }

        if (!string.IsNullOrEmpty(stopOrderType))
        {
            return stopOrderType switch
            {
                QueryConstants.TakeProfit or QueryConstants.PartialTakeProfit => ActiveOrderKind.TakeProfit,
                QueryConstants.StopLoss or QueryConstants.PartialStopLoss => ActiveOrderKind.StopLoss,
                QueryConstants.TrailingStop => ActiveOrderKind.PendingStop,
                _ => ActiveOrderKind.Regular
            };
        }

        var upper = (orderType ?? string.Empty).ToUpperInvariant();
        if (upper == NormalOrderType.Limit || upper == NormalOrderType.LimitMaker)
        {
            return ActiveOrderKind.Regular;
        }

        if (upper is NormalOrderType.Market)
        {
            return ActiveOrderKind.Regular;
        }

        return ActiveOrderKind.Regular;
    }

    /// <summary>
    /// Turns the exchange's string id into the numeric id that ActiveOrder carries, by delegating
    /// to SymbolIdHasher.ParseSymbolId.
    /// </summary>
    private static long ParseOrderId(string orderId)
    {
        return SymbolIdHasher.ParseSymbolId(orderId);
    }
}
