/*
 * Moves a resting futures order to a new price. A regular order is amended in place with a PUT
 * that changes only its price. A conditional order, identified by kind or by the registry, is read
 * back from the exchange, deleted and posted again with the new trigger; if the new post fails, a
 * snapshot of the old envelope is posted to restore it. The _modifyInFlight set allows only one
 * move per order id at a time. The conditional registry is updated whenever an id disappears or a
 * new one appears. Helpers for JSON snapshotting and time-in-force mapping are also kept here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Credentials;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Credentials;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.GateIo.Common;
using TradeSystem.Services.GateIo.Common.Trading;
using TradeSystem.Services.GateIo.Common.UserData.Mapping;
using TradeSystem.Services.GateIo.UsdtFutures.UserData.Mapping;

namespace TradeSystem.Services.GateIo.UsdtFutures.Trading;

/// <content>
/// Перенос ордеров GateIo.Futures: обычный — <c>PUT amend</c> (меняет только price);
/// условный — cancel+place. Параллельный перенос того же ордера отклоняется.
/// </content>
public sealed partial class GateIoUsdtFuturesOrderExecutionService
{
    /// <remarks>
    /// Обычный ордер — <b>amend</b> (<c>PUT /futures/usdt/orders/{id}</c>): меняется только <c>price</c>.
    /// Условный — <b>cancel+place</b> через <c>/price_orders</c>. При неудаче постановки нового — восстановление
    /// ордера на старом месте (<c>ModifyRestored</c>). SL/TP-перья через Modify не переносятся.
    /// </remarks>
    public async Task<OrderModifyResult> Modify(
        string symbol,
        long? orderId,
        string? clientOrderId,
        decimal newPrice,
        decimal quantity,
        OrderSide side,
        ActiveOrderKind kind = ActiveOrderKind.Regular,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(symbol))
            return OrderModifyResult.Failed("Trading.Error.SymbolMissing");

        // Modify needs the exchange id; a text-only reference is not accepted, unlike Cancel.
        if (orderId == null || orderId.Value <= 0)
            return OrderModifyResult.Failed("Trading.Error.OrderIdMissing");

        if (newPrice <= 0m)
            return OrderModifyResult.Failed("Trading.Error.PriceZero");

        // Перенос поддерживается только для обычных и условных ордеров.
        if (kind is not (ActiveOrderKind.Regular or ActiveOrderKind.PendingStop))
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyUnsupported", kind));

        ExchangeCredentials? credentials = await _credentialStorage.Get(ExchangeId);
        if (credentials == null || !credentials.IsValid)
        {
            return OrderModifyResult.Failed(
                TradingError.Key("Trading.Error.CredentialsMissing", ExchangeLabel));
        }

        // TryAdd fails while another Modify for the same id is still running. The finally block
        // removes the id on every exit after this point, but the early returns above never touch
        // the set.
        if (!_modifyInFlight.TryAdd(orderId.Value, 0))
            return OrderModifyResult.Failed("Trading.Error.ModifyInProgress");
        try
        {
            // Условный ордер (по kind или по реестру) переносится через cancel+place, обычный — amend цены.
            if (kind == ActiveOrderKind.PendingStop
                || _registry.IsConditional(MarketType.Futures, orderId.Value))
            {
                // All exchange errors are handled inside the conditional path, except a failed
                // restore. That failure escapes as InvalidOperationException, reaches the general
                // catch below and yields ModifyFailed instead of ModifyRestored.
                return await ModifyConditionalViaCancelPlace(symbol, orderId.Value, newPrice, credentials, cancellationToken);
            }

            // The body carries only the price, so size and side on the exchange stay as they were.
            var body = new Dictionary<string, object?>
            {
                ["price"] = GateIoTradingMath.Price(newPrice)
            };

            using var root = await _http.PutAsync(
                $"{OrdersPath}/{orderId.Value}",
                query: null,
                jsonBody: GateIoTradingMath.ToJson(body),
                credentials, cancellationToken);

            // Gate may answer an amend with the same order. When the id or text is missing, the
            // old id and the caller's client id are returned.
            long newId = GateIoTradingMath.ReadId(root.RootElement);
            string? newClientOrderId = GateIoUserDataMapping.ClientOrderIdFromText(GateIoJson.ReadString(root.RootElement, "text"));
            _logger.LogInformation("[Service] [GateIo] [Futures] [Trading] Amend: {Symbol} id={Id} → price={Price}", symbol, orderId, newPrice);
            return OrderModifyResult.Succeeded(newId > 0 ? newId : orderId.Value,
                !string.IsNullOrEmpty(newClientOrderId) ? newClientOrderId! : clientOrderId ?? string.Empty,
                DateTimeOffset.UtcNow);
        }
        catch (GateIoApiException ex)
        {
            // In this path, Gate errors come from the amend PUT or from the conditional probe,
            // where "order gone" is already handled.
            _logger.LogWarning("[Service] [GateIo] [Futures] [Trading] Перенос отклонён биржей: {Label} {Message}", ex.ErrorCode, ex.Message);
            // Ордер исполнился или снят в момент переноса — канонический текст, не сырой лейбл.
            return OrderModifyResult.Failed(
                GateIoTradingErrors.IsOrderGone(ex)
                    ? "Trading.Error.OrderNotFound"
                    : TradingError.Key("Trading.Error.ModifyRejected", $"{ex.ErrorCode}: {ex.Message}"),
                ex.HttpStatus,
                DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            // The exception message is passed into the error key so the caller sees the cause.
            _logger.LogError(ex, "[Service] [GateIo] [Futures] [Trading] Ошибка Modify");
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyFailed", ex.Message));
        }
        finally { _modifyInFlight.TryRemove(orderId.Value, out _); }
    }

    /// <summary>
    /// Перенос <b>условного</b> ордера: текущий конверт <c>{initial,trigger}</c> читается с биржи, старый ордер
    /// снимается, новый ставится с новым <c>trigger.price</c> (и лимитной ценой, если она задана).
    /// Если постановка не удалась — старый конверт восстанавливается.
    /// </summary>
    private async Task<OrderModifyResult> ModifyConditionalViaCancelPlace(
        string symbol,
        long oldId,
        decimal newPrice,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        // Зонд: текущее состояние условного ордера на бирже.
        JsonDocument probeDoc;
        // The probe runs before anything is deleted, so a missing or finished order is reported
        // without any side effects.
        try
        {
            probeDoc = await _http.GetAsync($"{PriceOrdersPath}/{oldId}", null, credentials, cancellationToken);
        }
        catch (GateIoApiException exNotFound) when (GateIoTradingErrors.IsOrderGone(exNotFound))
        {
            return OrderModifyResult.Failed("Trading.Error.OrderNotFound");
        }

        Dictionary<string, object?> initial;
        Dictionary<string, object?> trigger;
        ActiveOrderKind resolvedKind;
        // The document is disposed at the end of this block. For that reason the envelope is
        // copied into dictionaries of plain CLR values that outlive it.
        using (var probe = probeDoc)
        {
            JsonElement probeRoot = probeDoc.RootElement;
            // A reply without a status is treated as open.
            string? probeStatus = GateIoJson.ReadString(probeRoot, "status") ?? "open";
            if (!string.Equals(probeStatus, "open", StringComparison.OrdinalIgnoreCase))
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.OrderNotActive", probeStatus));

            // Без конверта {initial,trigger} перенести нельзя.
            if (!probeRoot.TryGetProperty("initial", out var initialEl) || !probeRoot.TryGetProperty("trigger", out var triggerEl))
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.EmptyResponse", "price_orders/" + oldId));

            // Only the listed fields are copied. Any other field of the original order is not sent
            // again on repost or restore.
            initial = ToDictionary(initialEl, "contract", "size", "price", "close", "tif", "reduce_only", "auto_size");
            trigger = ToDictionary(triggerEl, "strategy_type", "price_type", "price", "rule", "expiration");
            // A contract size of 1 is passed, and the registry lookup supplies the known kind.
            // When nothing is decoded, PendingStop is assumed. The kind decides the new registry
            // entry and the returned marker.
            var decoded = GateIoUsdtFuturesUserDataWsMapper.ResolveConditional(probeRoot, contractSize: 1m,
                (contractName, id) => _registry.TryGet(MarketType.Futures, contractName, id, out var existing) ? existing : (ActiveOrderKind?)null);
            resolvedKind = decoded?.Kind ?? ActiveOrderKind.PendingStop;
        }

        // Copies are taken before the trigger and initial prices are overwritten below. This keeps
        // oldBody holding the original prices for a restore.
        var oldBody = new Dictionary<string, object?>
        {
            ["initial"] = new Dictionary<string, object?>(initial),
            ["trigger"] = new Dictionary<string, object?>(trigger)
        };
        trigger["price"] = GateIoTradingMath.Price(newPrice);
        // The limit price is replaced only when it parses to a positive number. For example, "0"
        // (a market-style trigger) stays "0", while "101.5" becomes the new price.
        if (initial.TryGetValue("price", out var priceVal)
            && decimal.TryParse(Convert.ToString(priceVal, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var lifted)
            && lifted > 0m)
        {
            initial["price"] = GateIoTradingMath.Price(newPrice); // лимитная цена следует за триггером
        }

        var newBody = new Dictionary<string, object?> { ["initial"] = initial, ["trigger"] = trigger };

        try
        {
            // The delete must succeed before anything is posted, so two live orders never exist at
            // once.
            using var cancelDoc = await _http.DeleteAsync($"{PriceOrdersPath}/{oldId}", null, credentials, cancellationToken);
        }
        catch (GateIoApiException ex) when (GateIoTradingErrors.IsOrderGone(ex))
        {
            // Ордер исчез между зондом и DELETE (сработал или снят) — новый не ставим.
            return OrderModifyResult.Failed("Trading.Error.OrderNotFound");
        }
        catch (GateIoApiException exCancel)
        {
            // Отказ DELETE (не «уже нет»): старый ордер цел — новый не ставим, чтобы не задвоить.
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyCancelFailed", $"{exCancel.ErrorCode}: {exCancel.Message}"));
        }

        // The old id is removed right after the delete. It will not come back even if the order is
        // restored, because a restore gets a new id.
        _registry.Remove(MarketType.Futures, oldId);

        try
        {
            // A posted conditional order always gets a fresh exchange id, so the caller must
            // switch to the id returned here.
            using var doc = await _http.PostAsync(PriceOrdersPath, null, GateIoTradingMath.ToJson(newBody), credentials, cancellationToken);
            long newId = GateIoTradingMath.ReadId(doc.RootElement);
            // A reply without a positive id counts as a failed post, and the old envelope is
            // restored.
            if (newId <= 0)
            {
                await TryRestoreConditional(symbol, oldBody, resolvedKind, credentials, cancellationToken);
                return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRestored", "empty response"));
            }
            // The new id is registered with the kind read from the old order, so later Cancel and
            // Modify calls route it to /price_orders.
            _registry.Set(MarketType.Futures, symbol, newId, resolvedKind);
            _logger.LogInformation("[Service] [GateIo] [Futures] [Trading] Перенос условного: {Symbol} {OldId} → {NewId} trigger={Trigger}", symbol, oldId, newId, newPrice);
            return OrderModifyResult.Succeeded(newId, GateIoOrderText.Marker(resolvedKind, newId), DateTimeOffset.UtcNow);
        }
        catch (GateIoApiException exPlace)
        {
            // Новый не встал — восстанавливаем условный ордер на старом месте.
            await TryRestoreConditional(symbol, oldBody, resolvedKind, credentials, cancellationToken);
            // The exchange's code and message go into the ModifyRestored key. That tells the
            // caller the order is back at its old price under a new id.
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRestored", $"{exPlace.ErrorCode}: {exPlace.Message}"));
        }
        catch (Exception exPlace)
        {
            // Сеть, таймаут или отмена: старый ордер уже снят — восстанавливаем без токена вызывающего.
            await TryRestoreConditional(symbol, oldBody, resolvedKind, credentials, CancellationToken.None);
            // When the restore here succeeds, the result is ModifyRestored; when it throws, the
            // exception leaves this method.
            return OrderModifyResult.Failed(TradingError.Key("Trading.Error.ModifyRestored", exPlace.Message));
        }
    }

    /// <summary>
    /// Восстановление условного ордера на старом месте после неудачного переноса.
    /// Ошибка или пустой ответ логируются и бросаются дальше, так что Modify сообщает о сбое, а не о восстановлении.
    /// </summary>
    private async Task TryRestoreConditional(
        string symbol,
        Dictionary<string, object?> oldBody,
        ActiveOrderKind kind,
        ExchangeCredentials credentials,
        CancellationToken cancellationToken)
    {
        try
        {
            // The untouched snapshot is posted again, so trigger, rule and limit price match the
            // order that was deleted.
            using var restore = await _http.PostAsync(PriceOrdersPath, null, GateIoTradingMath.ToJson(oldBody), credentials, cancellationToken);
            long restoredId = GateIoTradingMath.ReadId(restore.RootElement);
            // An empty id is turned into an exception so that it takes the same logging and
            // rethrow path as an exchange error.
            if (restoredId <= 0)
                throw new InvalidOperationException("empty response");
            // A restored order gets a new exchange id, and it is registered under that id.
            _registry.Set(MarketType.Futures, symbol, restoredId, kind);
            // The log carries the new id, since the old one no longer exists on the exchange.
            _logger.LogWarning("[Service] [GateIo] [Futures] [Trading] Условный ордер восстановлен на старом месте: {Symbol} id={Id}", symbol, restoredId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Service] [GateIo] [Futures] [Trading] НЕ УДАЛОСЬ восстановить условный ордер после неудачного переноса: {Symbol} — требуется ручная постановка", symbol);
            // Rethrowing stops the caller from reporting a restore that did not happen.
            throw new InvalidOperationException($"restore failed for {symbol}: {ex.Message}", ex);
        }
    }

    /// <summary>JSON-элемент → словарь только заявленных полей (сконвертированных в CLR-скаляры).</summary>
    private static Dictionary<string, object?> ToDictionary(JsonElement element, params string[] fields)
    {
        // A field missing from the element is left out of the result, not stored as null.
        // Reposting then omits it from the JSON.
        var result = new Dictionary<string, object?>();
        foreach (var field in fields)
        {
            if (!element.TryGetProperty(field, out var prop))
                continue;

            // Integers become long and other numbers become decimal. For example, size -3 gives
            // long -3 and 0.5 gives decimal 0.5. Strings stay strings, and objects, arrays and
            // JSON null become null.
            result[field] = prop.ValueKind switch
            {
                JsonValueKind.String => prop.GetString(),
                JsonValueKind.Number => prop.TryGetInt64(out long l) ? l : prop.GetDecimal(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null
            };
        }
        return result;
    }

    private static string ConvertTimeInForce(OrderIntent intent)
    {
        // LimitMaker always maps to "poc" regardless of the intent's TimeInForce.
        if (intent.Type == OrderType.LimitMaker)
            return "poc"; // PendingOrCancelled = post-only
        // Any TimeInForce value not listed falls through to "gtc".
        return intent.TimeInForce switch
        {
            TimeInForce.IOC => "ioc",
            TimeInForce.FOK => "fok",
            TimeInForce.GTX => "poc",
            _ => "gtc"
        };
    }
}
