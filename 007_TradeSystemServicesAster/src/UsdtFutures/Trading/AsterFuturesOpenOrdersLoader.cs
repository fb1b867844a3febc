/*
 * Loads open Aster futures orders and turns them into order-tab rows. LoadOpenOrders fetches the
 * list with stored credentials, optionally for one symbol, and parses each array element. It then
 * passes each element through Map, which drops orders that are closed or lack an id, symbol or
 * price, and classifies the rest by kind and display price. Missing credentials and any error
 * other than cancellation both yield an empty list, and errors are also logged.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Aster.Common;
using TradeSystem.Services.Aster.Common.Trading;

namespace TradeSystem.Services.Aster.UsdtFutures.Trading;

/// <summary>
/// Открытые ордера Aster для вкладки «Ордера» (<see cref="IOpenOrdersLoader"/>):
/// лимитные и условные.
/// </summary>
/// <remarks>
/// <para><b>Источник:</b> <c>GET /fapi/v3/openOrders</c>, при заданном символе — только по этой паре.</para>
/// </remarks>
public sealed class AsterFuturesOpenOrdersLoader : IOpenOrdersLoader
{
    private const string Path = "/fapi/v3/openOrders";
    private readonly AsterAuthenticatedHttpService _http;
    private readonly ICredentialStorage _credentialStorage;
    private readonly ILogger<AsterFuturesOpenOrdersLoader> _logger;

    public MarketType MarketType => MarketType.Futures;

    public AsterFuturesOpenOrdersLoader(
        AsterAuthenticatedHttpService http,
        ICredentialStorage credentialStorage,
        ILogger<AsterFuturesOpenOrdersLoader> logger)
    {
        _http = http;
        _credentialStorage = credentialStorage;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
        string? symbol = null, CancellationToken cancellationToken = default)
    {
        var creds = await _credentialStorage.Get("Aster").ConfigureAwait(false);
        // An empty list here cannot be told apart from an account with no open orders.
        if (creds == null || !creds.IsValid) return Array.Empty<ActiveOrder>();

        try
        {
            using var doc = await _http.GetAsync(Path,
                    string.IsNullOrEmpty(symbol) ? null : new Dictionary<string, string> { ["symbol"] = symbol },
                    creds, cancellationToken)
                .ConfigureAwait(false);

            var list = new List<ActiveOrder>();
            // A root that is not an array produces an empty list without an error log.
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    var order = Map(AsterOrderResponse.Parse(element), MarketType.Futures,
                        "Aster");
                    // Orders rejected by Map are skipped silently, so the logged count covers only
                    // mapped rows.
                    if (order.HasValue) list.Add(order.Value);
                }
            }

            _logger.LogInformation("[Service] [Aster] [Futures] [OpenOrders] Загружено {Count} ордеров (symbol={Symbol})",
                list.Count, symbol ?? "*");
            return list;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [Aster] [Futures] [OpenOrders] Ошибка загрузки открытых ордеров");
            return Array.Empty<ActiveOrder>();
        }
    }

    /// <summary>
    /// Ордер Aster в строку «Ордера»; <c>null</c> — ордер не открыт, без идентификатора,
    /// символа или цены.
    /// </summary>
    /// <remarks>
    /// <para><b>Вид:</b> сначала по префиксу <c>clientOrderId</c>; иначе у условного ордера
    /// <c>TAKE_PROFIT*</c> — <see cref="ActiveOrderKind.TakeProfit"/>, <c>closePosition</c> или
    /// <c>reduceOnly</c> — <see cref="ActiveOrderKind.StopLoss"/>, прочее — условный; обычный ордер
    /// без префикса — ручной.</para>
    /// <para><b>Цена:</b> условный — порог <c>stopPrice</c> (или <c>price</c>, если порога нет),
    /// лимитный — заявленная <c>price</c>.</para>
    /// </remarks>
    internal static ActiveOrder? Map(AsterOrderResponse r, MarketType market, string exchangeId)
    {
        // For example, an order with OrderId 0, an empty symbol, or one that is no longer open
        // gives null.
        if (r.OrderId <= 0 || string.IsNullOrEmpty(r.Symbol) || !r.IsOpen) return null;

        ActiveOrderKind kind;
        decimal price;
        var quantity = r.OrigQty;
        var remaining = r.RemainingQty;

        if (r.IsConditional)
        {
            // A recognised clientOrderId prefix wins over the type. Without one,
            // TAKE_PROFIT_MARKET becomes TakeProfit, STOP_MARKET with reduceOnly becomes StopLoss,
            // and a plain STOP becomes PendingStop.
            kind = AsterOrderIds.KindFromPrefix(r.ClientOrderId) ??
                (r.Type.StartsWith("TAKE_PROFIT", StringComparison.Ordinal) ? ActiveOrderKind.TakeProfit
                    : r.ClosePosition || r.ReduceOnly ? ActiveOrderKind.StopLoss
                    : ActiveOrderKind.PendingStop);

            // У условного ордера цена — порог срабатывания, если он задан.
            price = r.StopPrice > 0 ? r.StopPrice : r.Price;

            // A closePosition order is shown with zero quantity and zero remaining, whatever
            // OrigQty holds.
            if (r.ClosePosition)
            {
                quantity = 0m;
                remaining = 0m;
            }
        }
        else
        {
            // A regular order is dropped early when its price is not positive.
            if (r.Price <= 0) return null;
            kind = AsterOrderIds.KindFromPrefix(r.ClientOrderId) ?? ActiveOrderKind.Regular;
            price = r.Price;
        }

        // This catches a conditional order whose stopPrice and price are both non-positive.
        if (price <= 0) return null;

        // The creation time falls back from Time to UpdateTime, and to the current UTC time when
        // both are 0.
        var ts = r.Time > 0 ? r.Time : r.UpdateTime;
        // Status is only ever PartiallyFilled, when any quantity has executed, or New.
        return new ActiveOrder(
            r.OrderId, r.ClientOrderId, r.Symbol, exchangeId, market, price, remaining, quantity,
            AsterTradingMath.ParseSide(r.Side),
            r.ExecutedQty > 0 ? OrderStatus.PartiallyFilled : OrderStatus.New,
            createdAt: ts > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ts) : DateTimeOffset.UtcNow,
            kind: kind);
    }
}
