/*
 * Watches BingX Spot conditional orders (take-profit, stop-loss, pending stop) on the exchange and
 * emits a synthetic Canceled execution report when one drops out of the open-orders list. A
 * background loop wakes every 10 seconds, asks ShouldPoll whether there is anything to watch,
 * loads open orders, and compares the conditional ones by order id with the previous tick's
 * snapshot. Keys tracked from StopTake manager events, the previous snapshot and the
 * empty-snapshot flag are shared between the event callback and the loop, so they are guarded by
 * one lock. Trigger prices of tracked orders are refreshed from each response along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Trading;

namespace TradeSystem.Services.BingX.Spot.Trading;

/// <summary>
/// Страховка order-WS BingX Spot для условных стоп/тейк-ордеров.
/// </summary>
/// <remarks>
/// Раз в 10 секунд загружает открытые ордера и сравнивает условные ордера со снимком предыдущего тика:
/// исчезнувший ордер считается исполненным или отменённым на бирже, и для него эмитится синтетический
/// Canceled-репорт.
/// </remarks>
public sealed class BingXSpotOrderSyncPoller : IDisposable
{
    /// <summary>
    /// Fixed period between ticks; a tick that finds nothing to watch simply waits another full
    /// interval.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    private readonly IOpenOrdersLoader _openOrdersLoader;
    private readonly IStopTakeManager _stopTakeManager;
    private readonly IActiveOrderStore _activeOrderStore;
    private readonly Action<TradeSystem.Core.UserData.IExecutionReport> _syntheticReportSink;
    private readonly ILogger<BingXSpotOrderSyncPoller> _logger;
    private readonly IDisposable _changesSubscription;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _sync = new();

    /// <summary>
    /// Symbol|Type keys of StopTake entries that currently have an exchange order; a non-empty set
    /// alone makes ShouldPoll return true.
    /// </summary>
    private readonly HashSet<string> _trackedKeys = new();
    /// <summary>
    /// Conditional orders seen on the previous successful tick, keyed by exchange order id; it is
    /// replaced whole, never mutated, so the copy taken under the lock can be read outside it.
    /// </summary>
    private Dictionary<long, ActiveOrder> _previousConditionals = new();
    /// <summary>
    /// Set after one empty response while the previous snapshot was non-empty, so that only a
    /// second empty response in a row is treated as real.
    /// </summary>
    private bool _emptySnapshotPending;

    public BingXSpotOrderSyncPoller(
        IOpenOrdersLoader bingXSpotOpenOrdersLoader,
        IStopTakeManager stopTakeManager,
        IActiveOrderStore activeOrderStore,
        Action<TradeSystem.Core.UserData.IExecutionReport> syntheticReportSink,
        ILogger<BingXSpotOrderSyncPoller> logger)
    {
        _openOrdersLoader = bingXSpotOpenOrdersLoader;
        _stopTakeManager = stopTakeManager;
        _activeOrderStore = activeOrderStore;
        _syntheticReportSink = syntheticReportSink;
        _logger = logger;

        // Отслеживаем ключи StopTake-менеджера, по которым выставлены условные ордера BingX Spot.
        _changesSubscription = stopTakeManager.Changes.Subscribe(OnStopTakeChanged);
        // The loop starts immediately but its first request happens only after the first delay;
        // its task is not awaited, so failures stay inside its own catch blocks.
        _ = Task.Run(() => PollLoop(_cts.Token));

        _logger.LogInformation("[Service] [BingX] [Spot] [OrderSyncPoll] Поллер активен");
    }

    private void OnStopTakeChanged(StopTakeChangedEvent evt)
    {
        // Events for other markets or exchanges are ignored; the exchange id is compared
        // case-insensitively.
        if (evt.Instrument.MarketType != TradeSystem.Core.Common.MarketType.Spot ||
            !string.Equals(evt.Instrument.ExchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Symbol and the StopTake type together form the key, so a stop-loss and a take-profit on
        // the same symbol are tracked separately.
        var key = $"{evt.Instrument.Symbol.Value}|{evt.Type}";
        // Трекаем ключ, пока по нему у менеджера стоит ордер в режиме Order; иначе ключ снимается.
        var isConditionalOrderKey = evt.Reason is StopTakeChangeReason.Set or StopTakeChangeReason.QuantityUpdated &&
                                    evt.Order is { Mode: StopTakeExecutionMode.Exchange };
        // Change events and the poll loop run on different threads, so the set is touched only
        // under the shared lock.
        lock (_sync)
        {
            if (isConditionalOrderKey)
            {
                _trackedKeys.Add(key);
            }
            else
            {
                _trackedKeys.Remove(key);
            }
        }
    }

    private async Task PollLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PollInterval, token);
                if (!ShouldPoll())
                {
                    continue;
                }

                var openOrders = await _openOrdersLoader.LoadOpenOrders(cancellationToken: token);

                // Orders with a non-positive id cannot be matched between ticks and are skipped; a
                // repeated id keeps the last entry.
                var currentConditionals = new Dictionary<long, ActiveOrder>();
                foreach (var o in openOrders)
                {
                    if (o.OrderId <= 0 || !IsConditional(o.Kind))
                    {
                        continue;
                    }

                    currentConditionals[o.OrderId] = o;

                    // Триггерная цена могла дрейфовать после модификации — подтягиваем свежее значение
                    // из ответа openOrders (только если биржевой ордер реально трекается StopTakeManager-ом).
                    if ((o.Kind == ActiveOrderKind.TakeProfit || o.Kind == ActiveOrderKind.StopLoss) &&
                        _stopTakeManager.IsTrackedByExchangeOrderId(o.OrderId))
                    {
                        _stopTakeManager.UpdateTriggerPrice(o.OrderId, o.Price);
                    }
                }

                Dictionary<long, ActiveOrder> previous;
                lock (_sync)
                {
                    // Example: the previous tick held orders 11 and 12; an empty reply sets the
                    // flag and skips the tick, and if the next reply is empty too, both orders get
                    // Canceled reports, while a reply holding only 11 clears the flag and reports
                    // just 12.
                    if (currentConditionals.Count == 0 && _previousConditionals.Count > 0 && !_emptySnapshotPending)
                    {
                        // Защита от ложного пустого ответа openOrders: первый пустой снимок не считаем
                        // исчезновением условных ордеров — повтор на следующем тике.
                        _emptySnapshotPending = true;
                        continue;
                    }

                    _emptySnapshotPending = false;
                    // The swap happens before the diff, so a sink that throws later does not cause
                    // the same disappearance to be reported twice.
                    previous = _previousConditionals;
                    _previousConditionals = currentConditionals;
                }

                // Only ids present last time and missing now are reported; new ids just join the
                // snapshot, so the first tick after start never emits anything.
                foreach (var (orderId, gone) in previous)
                {
                    if (currentConditionals.ContainsKey(orderId))
                    {
                        continue;
                    }

                    _logger.LogInformation(
                        "[Service] [BingX] [Spot] [OrderSyncPoll] Условный ордер исчез с биржи (отменён на сайте/сработал): {Symbol} OrderId={OrderId} Kind={Kind} — синтетический Canceled",
                        gone.Symbol,
                        orderId,
                        gone.Kind);

                    EmitSyntheticCanceled(gone);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop continues; if the load threw, the old
                // snapshot stays and is compared again on the next tick.
                _logger.LogError(ex, "[Service] [BingX] [Spot] [OrderSyncPoll] Ошибка тика поллинга");
            }
        }
    }

    private bool ShouldPoll()
    {
        lock (_sync)
        {
            // A non-empty previous snapshot keeps polling going even after all keys are removed,
            // so a last disappearance is still noticed.
            if (_trackedKeys.Count > 0 || _previousConditionals.Count > 0)
            {
                return true;
            }
        }

        // Дешевая проверка локального store без сетевых вызовов — поллить биржу имеет смысл только когда
        // есть условные ордера этой биржи Spot.
        return _activeOrderStore
            .GetAll()
            .Any(order => order.MarketType == TradeSystem.Core.Common.MarketType.Spot &&
                          order.OrderId > 0 &&
                          IsConditional(order.Kind) &&
                          string.Equals(order.ExchangeId, "BingX", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsConditional(ActiveOrderKind kind) =>
        kind is ActiveOrderKind.TakeProfit
            or ActiveOrderKind.StopLoss
            or ActiveOrderKind.PendingStop;

    /// <summary>
    /// Builds a Canceled report from the vanished order's symbol, side, original quantity, price,
    /// order id and client order id, with all fill and commission amounts set to zero, and passes
    /// it to the injected sink.
    /// </summary>
    private void EmitSyntheticCanceled(ActiveOrder order)
    {
        try
        {
            // One timestamp is used for both time fields of the report.
            var nowUnixTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var report = new TradeSystem.Services.BingX.Spot.UserData.BingXSpotExecutionReport(
                nowUnixTime,
                nowUnixTime,
                order.Symbol,
                order.Side,
                TradeSystem.Core.UserData.OrderType.StopLoss,
                order.OriginalQuantity,
                order.Price,
                TradeSystem.Core.UserData.OrderStatus.Canceled,
                TradeSystem.Core.UserData.ExecutionType.Canceled,
                order.OrderId,
                0m,
                0m,
                0m,
                0m,
                0m,
                false,
                0m,
                null,
                order.ClientOrderId);

            _syntheticReportSink(report);
        }
        catch (Exception ex)
        {
            // A failing sink only logs a warning, so the remaining vanished orders of the same
            // tick are still reported.
            _logger.LogWarning(ex, "[Service] [BingX] [Spot] [OrderSyncPoll] Не удалось эмитить синтетический Canceled: {Symbol} OrderId={OrderId}", order.Symbol, order.OrderId);
        }
    }

    public void Dispose()
    {
        // Cancelling first makes the loop exit at its next await; disposing the subscription then
        // stops further key updates.
        _cts.Cancel();
        _cts.Dispose();
        _changesSubscription.Dispose();
    }
}
