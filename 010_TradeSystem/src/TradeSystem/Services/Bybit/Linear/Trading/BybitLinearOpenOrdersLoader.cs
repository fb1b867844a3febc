/*
 * Loads open futures orders by calling the same signed endpoint twice, once without an order
 * filter and once with a fixed filter. Both passes share the credentials read once at the start
 * and run one after the other. Each row is converted to an ActiveOrder; rows without an id or
 * symbol, with a status outside three accepted values, or with an unparsable quantity are dropped.
 * The second pass adds only orders not already collected. An API error in one pass empties only
 * that pass; exceptions from either pass reach the outer catch.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Text;
using Bybit.Payloads;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Exchange;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Subscriptions;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Bybit.Common;
using TradeSystem.Services.Bybit.Common.Dto;

namespace TradeSystem.Services.Bybit.Linear.Trading;

public sealed class BybitLinearOpenOrdersLoader
    : BaseBybitSignedHttpService, IOpenOrdersLoader
{
    private readonly ICredentialStorage _credentialStorage;

    protected override string MarketTypeLabel => StringTable.GetString174();
    public MarketType MarketType => MarketType.Futures;

    public BybitLinearOpenOrdersLoader(
        HttpClient               httpClient,
        ICredentialStorage       credentialStorage,
        ILogger<BybitLinearOpenOrdersLoader> logger,
        IServerTimeSynchronizer  timeSynchronizer)
        : base(httpClient, logger, timeSynchronizer)
    {
        _credentialStorage = credentialStorage;
    }

    /// <summary>
    /// No credentials or an API error on both passes end in an empty list; any exception is
    /// logged and rethrown, so a failed load is never mistaken for having no open orders.
    /// </summary>
    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
         string? symbol = null,
        CancellationToken cancellationToken = default)
    {
        Logger.LogInformation(StringTable.CachedString409(), symbol ?? StringTable.CachedString356());
        try
        {
            var credentials = await _credentialStorage.Get(StringTable.GetString31());
            if (credentials is null)
            {
                Logger.LogWarning(StringTable.CachedString410());
                return Array.Empty<ActiveOrder>();
            }

            // Both passes are merged, and an order returned by both requests appears once.
            var result = new List<ActiveOrder>();

            // 1) Обычные ордера (без orderFilter).
            result.AddRange(await LoadOpenOrdersInner(credentials, symbol, orderFilter: null, cancellationToken));
            // 2) Условные: тейк, стоп, трейлинг и тд.
            foreach (var filteredOrder in await LoadOpenOrdersInner(credentials, symbol, StringTable.GetString204(), cancellationToken))
            {
                // Duplicate detection relies on ActiveOrder's Equals, comparing against every
                // order gathered so far.
                if (!result.Contains(filteredOrder))
                {
                    result.Add(filteredOrder);
                }
            }

            Logger.LogInformation(StringTable.CachedString411(), result.Count);
            return result;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, StringTable.CachedString412());
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }
    private async Task<List<ActiveOrder>> LoadOpenOrdersInner(
        ExchangeCredentials credentials,
        string? symbol,
        string? orderFilter,
        CancellationToken cancellationToken)
    {
        // A query built from the same symbol but a different filter is what separates the two
        // passes.
        var query = BuildOpenOrdersQuery(symbol, orderFilter);
        var sign = await GetSigned<OrderListResponse>(
            StringTable.CachedString371(),
            query,
            credentials,
            cancellationToken);

        if (sign.RetCode != 0)
        {
            Logger.LogWarning(StringTable.CachedString413(), orderFilter ?? StringTable.CachedString373(), sign.RetCode, sign.RetMsg);
            // Returning an empty list here lets the other pass still contribute its orders.
            return new List<ActiveOrder>();
        }

        // A missing result or list counts as zero rows.
        var rows = sign.Result?.List ?? new List<OrderItem>();
        var list = new List<ActiveOrder>(rows.Count);
        foreach (var row in rows)
        {
            Logger.LogInformation(
                StringTable.CachedString414(),
                row.OrderId,
                row.Symbol,
                row.Side,
                row.OrderStatus,
                row.OrderType,
                row.StopOrderType,
                row.OrderLinkId,
                row.TriggerPrice);
            // Rejected rows are skipped silently after the raw row has been logged above.
            var order = ParseOrder(row);
            if (order is null)
            {
                continue;
            }

            Logger.LogInformation(
                StringTable.CachedString415(),
                order.Value.OrderId,
                order.Value.Kind,
                order.Value.Side);
            list.Add(order.Value);
        }

        Logger.LogInformation(StringTable.CachedString416(), orderFilter ?? StringTable.CachedString373(), list.Count);
        return list;
    }

    /// <summary>query: category, опц. orderFilter, опц. symbol.</summary>
    private static string BuildOpenOrdersQuery(string? symbol, string? orderFilter)
    {
        var q = StringTable.GetString270();
        if (!string.IsNullOrEmpty(orderFilter))
        {
            q += StringTable.GetString233() + orderFilter;
        }

        if (!string.IsNullOrEmpty(symbol))
        {
            q += StringTable.GetString234() + symbol;
        }

        return q;
    }

    // ---------------- parsing ----------------

    private ActiveOrder? ParseOrder(OrderItem row)
    {
        // Without a symbol or id the order cannot be keyed, so it is dropped.
        if (string.IsNullOrEmpty(row.Symbol) || string.IsNullOrEmpty(row.OrderId))
        {
            return null;
        }

        // A null status is replaced by a table default before the three-way check.
        var rawStatus = row.OrderStatus ?? StringTable.GetString13();
        if (rawStatus != StringTable.GetString193()
            && rawStatus != StringTable.GetString194()
            && rawStatus != StringTable.GetString235())
        {
            return null;
        }

        decimal.TryParse(row.Price, NumberStyles.Any, CultureInfo.InvariantCulture, out var orderPrice);
        // A failed parse leaves the value at 0; e.g. price "0" with trigger "25000" gives 25000,
        // and an unparsable trigger falls back to the order price.
        decimal.TryParse(row.TriggerPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var trigger);
        // Для условных ордеров Bybit часто отдаёт price="0", а триггер — в triggerPrice; делаем единую цену для UI/фильтрации.
        var price = trigger > 0m ? trigger : orderPrice;

        // Quantity is the only numeric field whose parse failure drops the order.
        if (!decimal.TryParse(row.Qty, NumberStyles.Any, CultureInfo.InvariantCulture, out var origQty))
        {
            return null;
        }

        decimal.TryParse(row.CumExecQty, NumberStyles.Any, CultureInfo.InvariantCulture, out var executed);
        // E.g. qty "10" with cumExecQty "4" gives remaining 6; an unparsable executed quantity
        // counts as 0, giving 10.
        var remaining = origQty - executed;

        // A null or unmatched side maps to Buy.
        var side = (row.Side ?? StringTable.GetString13()).ToUpperInvariant() switch
        {
            var s when s == StringTable.GetString76()  => OrderSide.Buy,
            var s when s == StringTable.GetString77()  => OrderSide.Sell,
            _ => OrderSide.Buy
        };

        // Only statuses that passed the filter above reach here; two of them map to New and one to
        // PartiallyFilled.
        var status = rawStatus switch
        {
            var s when s == StringTable.GetString193()   => OrderStatus.New,
            var s when s == StringTable.GetString235()   => OrderStatus.New,
            var s when s == StringTable.GetString194()   => OrderStatus.PartiallyFilled,
            _                                        => OrderStatus.New
        };

        // Вид ордера: по префиксу orderLinkId, затем по stopOrderType, затем по orderType.
        var kind = ClassifyOrderKind(row.OrderLinkId, row.StopOrderType, row.OrderType);

        // createdTime может отсутствовать / прийти как строка — fallback к "сейчас".
        var time = DateTimeOffset.UtcNow;
        if (long.TryParse(row.CreatedTime, out var ms))
        {
            // The value is read as milliseconds since the Unix epoch, with a zero offset.
            time = DateTimeOffset.FromUnixTimeMilliseconds(ms);
        }

        // Exchange id and market type are fixed for every order this loader returns; the order id
        // is stored only as a long.
        return new ActiveOrder(
            orderId: ParseOrderId(row.OrderId),
            clientOrderId: row.OrderLinkId ?? string.Empty,
            symbol: row.Symbol,
            exchangeId: StringTable.GetString0(),
            marketType: MarketType.Futures,
            price: price,
            remainingQuantity: remaining,
            originalQuantity: origQty,
            side: side,
            status: status,
            createdAt: time,
            kind: kind);
    }

    /// <summary>
    /// The first rule that matches wins: link-id prefixes (ordinal, case-sensitive) are checked
    /// first, then stopOrderType, then orderType. A non-empty stopOrderType that matches none of
    /// its values returns Regular without looking at orderType, so an empty link id with an unknown
    /// stop type stays Regular even if orderType would match.
    /// </summary>
    private static ActiveOrderKind ClassifyOrderKind(string? linkId, string? stopOrderType, string? orderType)
    {
        if (!string.IsNullOrEmpty(linkId))
        {
            if (linkId.StartsWith(StringTable.GetString236(), StringComparison.Ordinal))
            {
                return ActiveOrderKind.PendingStop;
            }

            if (linkId.StartsWith(StringTable.GetString205(), StringComparison.Ordinal))
            {
                return ActiveOrderKind.TakeProfit;
            }

            if (linkId.StartsWith(StringTable.GetString206(), StringComparison.Ordinal))
            {
                return ActiveOrderKind.StopLoss;
            }
        }

        if (!string.IsNullOrEmpty(stopOrderType))
        {
            return stopOrderType switch
            {
                var s when s == StringTable.GetString202() || s == StringTable.GetString208() => ActiveOrderKind.TakeProfit,
                var s when s == StringTable.GetString207() => ActiveOrderKind.PendingStop,
                var s when s == StringTable.GetString203() || s == StringTable.GetString209() => ActiveOrderKind.StopLoss,
                _                              => ActiveOrderKind.Regular
            };
        }

        // Only this last step upper-cases its input before comparing.
        return (orderType ?? StringTable.GetString13()).ToUpperInvariant() switch
        {
            var s when s == StringTable.GetString237() || s == StringTable.GetString238() => ActiveOrderKind.TakeProfit,
            var s when s == StringTable.GetString239()      => ActiveOrderKind.StopLoss,
            _                            => ActiveOrderKind.Regular
        };
    }

    /// <summary>
    /// The string id is turned into a long through the shared symbol-id helper.
    /// </summary>
    private static long ParseOrderId(string orderId) => SymbolIdHasher.ParseSymbolId(orderId);
}
