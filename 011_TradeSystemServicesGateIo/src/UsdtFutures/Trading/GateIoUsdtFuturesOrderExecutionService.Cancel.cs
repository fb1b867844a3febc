/*
 * Cancels a GateIo USDT futures order by exchange id or, when no id is given, by its order text.
 * Conditional orders go to the price-orders endpoint and plain orders to the orders endpoint.
 * Cancel checks the input and credentials, then picks the route: an id found in the shared
 * conditional registry, or a marker-shaped client id, goes straight to CancelConditional.
 * Otherwise a DELETE on the orders path is tried, with a fallback to CancelConditional when the
 * exchange says the order is gone and a positive id exists. An "order gone" reply is treated as
 * success at every level.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.Trading;
using TradeSystem.Services.GateIo.UsdtFutures.UserData.Mapping;

namespace TradeSystem.Services.GateIo.UsdtFutures.Trading;

/// <content>
/// Отмена ордеров GateIo.Futures (обычный vs условный).
/// </content>
public sealed partial class GateIoUsdtFuturesOrderExecutionService
{
    /// <remarks>
    /// Отмена по <b>биржевому</b> id; без id — по тексту ордера.
    /// Условные (id в реестре условных или маркер po#/sl#/tp# при известном id) — через <c>/price_orders</c>,
    /// иначе <c>/futures/usdt/orders</c>; если обычный ордер не найден — пробуем <c>/price_orders</c>.
    /// «Ордера уже нет» = успех, не ошибка.
    /// </remarks>
    public async Task<OrderCancelResult> Cancel(string symbol, long? orderId, string? clientOrderId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(symbol))
            return OrderCancelResult.Failed("Trading.Error.SymbolMissing");

        // Only both being absent is rejected; a positive id alone or a text alone is enough to
        // address the order.
        if (orderId == null && string.IsNullOrEmpty(clientOrderId))
            return OrderCancelResult.Failed("Trading.Error.OrderIdMissing");

        // Credentials are read on every call, so a key change takes effect on the next cancel
        // without a restart.
        ExchangeCredentials? credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials == null || !credentials.IsValid)
        {
            return OrderCancelResult.Failed(
                TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));
        }

        try
        {
            // The pattern `is > 0L` excludes null, zero and negative ids. The marker test only
            // matters together with a positive id, because the price-orders DELETE needs a numeric
            // id.
            if (orderId is > 0L
                && (_registry.IsConditional(MarketType.Futures, orderId.Value) || IsMarker(clientOrderId)))
            {
                return await CancelConditional(symbol, orderId.Value, clientOrderId, credentials, cancellationToken);
            }

            try
            {
                // A positive id takes priority. Otherwise the client id is turned into the
                // exchange's text form and used in the path.
                string identifier = orderId is > 0L ? orderId.Value.ToString() : GateIoOrderText.ToText(clientOrderId!);
                using var root = await _http.DeleteAsync($"{OrdersPath}/{identifier}", null, credentials, cancellationToken);
                long cancelledId = GateIoTradingMath.ReadId(root.RootElement);
                // If the response carries no positive id, the requested id is returned, or 0 when
                // the order was cancelled by text only.
                return OrderCancelResult.Succeeded(cancelledId > 0 ? cancelledId : orderId ?? 0, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
            }
            catch (GateIoApiException ex) when (GateIoTradingErrors.IsOrderGone(ex) && orderId is > 0L)
            {
                // Среди обычных не найден — возможно, это условный: пробуем /price_orders.
                return await CancelConditional(symbol, orderId.Value, clientOrderId, credentials, cancellationToken);
            }
        }
        catch (GateIoApiException ex)
        {
            // This also catches an "order gone" reply for a cancel by text, where the inner filter
            // does not apply because there is no id to retry under /price_orders.
            if (GateIoTradingErrors.IsOrderGone(ex))
                return OrderCancelResult.Succeeded(orderId ?? 0, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);

            _logger.LogWarning("[Service] [GateIo] [Futures] [Trading] Отмена отклонена биржей: {Label} {Message}", ex.ErrorCode, ex.Message);
            return OrderCancelResult.Failed(
                GateIoTradingErrors.ToMessage(ex, "Trading.Error.CancelFailed", ExchangeLabel), ex.HttpStatus, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            // Any other failure, including cancellation of the token, becomes a failed result
            // instead of an exception.
            _logger.LogError(ex, "[Service] [GateIo] [Futures] [Trading] Ошибка отмены ордера");
            return OrderCancelResult.Failed(TradingError.Key("Trading.Error.CancelFailed", ex.Message));
        }
    }

    /// <summary>Отмена price-triggered: REST <c>DELETE /price_orders/{id}</c>; «уже нет» = успех (идемпотентно).</summary>
    private async Task<OrderCancelResult> CancelConditional(
        string symbol,
        long id,
        string? clientOrderId,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // The response is disposed at once; only the absence of an exception matters here.
        try
        {
            using var root = await _http.DeleteAsync($"{PriceOrdersPath}/{id}", null, credentials, cancellationToken);
        }
        catch (GateIoApiException ex) when (GateIoTradingErrors.IsOrderGone(ex))
        {
            _logger.LogInformation("[Service] [GateIo] [Futures] [Trading] Cancel условного: уже нет ({Label}) — идемпотентный успех: {Symbol} id={Id}",
                ex.ErrorCode, symbol, id);
        }

        // The registry entry is dropped both after a real cancel and after an "already gone"
        // reply, so a stale id does not keep routing later calls to /price_orders.
        _registry.Remove(MarketType.Futures, id);
        return OrderCancelResult.Succeeded(id, clientOrderId ?? string.Empty, DateTimeOffset.UtcNow);
    }

    /// <summary>Маркер условного ордера: префикс вида <c>po#</c>/<c>sl#</c>/<c>tp#</c> и непустой хвост.</summary>
    private static bool IsMarker(string? clientOrderId)
    {
        // Only the length and the third character are checked. For example, "sl#42" passes (length
        // 5, '#' at index 2), while "sl#" fails because its length is 3.
        return !string.IsNullOrEmpty(clientOrderId)
            && clientOrderId!.Length > 3
            && clientOrderId[2] == '#';
    }
}
