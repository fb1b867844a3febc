/*
 * Keeps trigger prices of BingX futures stop-loss and take-profit orders in sync with the exchange
 * by polling open orders every 10 seconds. A subscription to the stop/take manager's change events
 * maintains a set of keys for exchange-side orders, and that set only decides whether a tick sends
 * a request at all. Each tick loads every open order, keeps stop and take orders the manager knows
 * by exchange order id, and passes their price back as the trigger price. The event callback and
 * the loop share the key set under one lock, and Dispose cancels the loop and ends the
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Abstractions.Trading;

namespace TradeSystem.Services.BingX.UsdtFutures.Trading;

/// <summary>
/// Раз в 10 секунд обновляет TriggerPrice отслеживаемых стоп/тейк ордеров (BingX).
/// </summary>
public sealed class BingXStopTakeTriggerPoller : IDisposable
{
    private readonly IOpenOrdersLoader _openOrdersLoader;
    private readonly IStopTakeManager _stopTakeManager;
    private readonly ILogger<BingXStopTakeTriggerPoller> _logger;
    private readonly IDisposable _changesSubscription;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _sync = new();
    /// <summary>
    /// One key per symbol and order type, so a stop and a take on the same symbol count separately;
    /// only its emptiness is read by the loop.
    /// </summary>
    private readonly HashSet<string> _trackedKeys = new();

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    public BingXStopTakeTriggerPoller(
        IOpenOrdersLoader bingXFuturesOpenOrdersLoader,
        IStopTakeManager stopTakeManager,
        ILogger<BingXStopTakeTriggerPoller> logger)
    {
        _openOrdersLoader = bingXFuturesOpenOrdersLoader;
        _stopTakeManager = stopTakeManager;
        _logger = logger;

        // The loop is started after the subscription exists, so events arriving from then on are
        // already counted when the first tick runs.
        _changesSubscription = stopTakeManager.Changes.Subscribe(OnStopTakeChanged);
        // Fire-and-forget: the returned task is discarded, so the loop catches and logs its own
        // errors.
        _ = Task.Run(() => PollLoop(_cts.Token));

        logger.LogInformation("[Service] [BingX] [Swap] [StopTakePoll] Поллер активен");
    }

    private void OnStopTakeChanged(StopTakeChangedEvent evt)
    {
        // Events for other exchanges or market types are ignored and never add or remove keys.
        if (evt.Instrument.MarketType != MarketType.Futures
            || !string.Equals(evt.Instrument.ExchangeId, "BingX", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // HashSet semantics make a repeated Set a no-op and a Remove of an absent key harmless.
        var key = $"{evt.Instrument.Symbol.Value}|{evt.Type}";
        // Only exchange-side orders (Exchange mode) that were added or updated stay tracked; any
        // other reason or mode removes the key.
        var track = evt.Reason is StopTakeChangeReason.Set or StopTakeChangeReason.QuantityUpdated
            && evt.Order?.Mode == StopTakeExecutionMode.Exchange;

        lock (_sync)
        {
            if (track)
                _trackedKeys.Add(key);
            else
                _trackedKeys.Remove(key);
        }
    }

    private async Task PollLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first poll happens a full interval after
                // construction; cancelling the token ends the wait with
                // OperationCanceledException.
                await Task.Delay(PollInterval, token);

                bool any;
                // Only the count is read under the lock; the lock is released before the awaited
                // request.
                lock (_sync) any = _trackedKeys.Count > 0;
                if (!any) continue;

                // A null symbol loads orders for all symbols in one request per tick, however many
                // keys are tracked.
                var list = await _openOrdersLoader.LoadOpenOrders(null, token);
                foreach (var o in list)
                {
                    // Regular and PendingStop orders are skipped; the loader maps conditional
                    // orders' stop price into Price, so this is the trigger level.
                    if (o.Kind is not (ActiveOrderKind.StopLoss or ActiveOrderKind.TakeProfit)) continue;
                    if (!_stopTakeManager.IsTrackedByExchangeOrderId(o.OrderId)) continue;
                    _stopTakeManager.UpdateTriggerPrice(o.OrderId, o.Price);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, including a load error rethrown by the loader, is logged and
                // the loop retries on the next tick.
                _logger.LogError(ex, "[Service] [BingX] [Swap] [StopTakePoll] Ошибка тика поллинга");
            }
        }
    }

    public void Dispose()
    {
        // Cancellation ends the loop at its delay or next token check.
        _cts.Cancel();
        _cts.Dispose();
        _changesSubscription.Dispose();
    }
}
