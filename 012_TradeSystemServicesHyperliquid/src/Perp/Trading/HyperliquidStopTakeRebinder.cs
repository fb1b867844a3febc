/*
 * Adopts reduce-only stop-loss and take-profit orders that the stop/take manager does not yet
 * track, using the perp user data stream's execution reports. The subscription is opened in the
 * constructor and closed in Dispose, and it is the only state kept besides the manager and logger.
 * Each report runs through a chain of early returns: Hyperliquid report type, not a standalone
 * fill, SL/TP order type, reduce-only, status New and not canceled, positive untracked order id,
 * and positive trigger. Whatever passes is rebuilt as an active order and restored into the
 * manager.
 */
using System;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.Hyperliquid.Common.Private;

namespace TradeSystem.Services.Hyperliquid.Perp.Trading;

/// <summary>
/// Подхват STOP/TAKE-ордеров, выставленных ВНЕ линии. Источник — поток execution reports:
/// новый reduce-only триггер приходит отчётом со статусом New и OrderId, который линия ещё
/// не ведёт (IsTrackedByExchangeOrderId(orderId)=false); такой ордер восстанавливается
/// в StopTakeManager.
/// </summary>
public sealed class HyperliquidStopTakeRebinder : IDisposable
{
    private const string Tag = "[Service] [Hyperliquid] [Perp] [StopTakeRebind]";

    private readonly IStopTakeManager _stopTakeManager;
    private readonly ILogger<HyperliquidStopTakeRebinder> _logger;
    private readonly IDisposable _subscription;

    public HyperliquidStopTakeRebinder(IUserDataStreamService hyperliquidPerpUserDataService,
        IStopTakeManager stopTakeManager, ILogger<HyperliquidStopTakeRebinder> logger)
    {
        _stopTakeManager = stopTakeManager;
        _logger = logger;

        // Reports published before construction are not seen. Only reports arriving after this
        // point can be adopted.
        _subscription = hyperliquidPerpUserDataService.SubscribeExecutionReports()
            .Subscribe(OnReport);

        _logger.LogInformation("{Tag} Rebinder активен", Tag);
    }

    /// <summary>
    /// All processing sits inside the try, so an exception from one report is logged instead of
    /// being thrown back into the stream's producer.
    /// </summary>
    private void OnReport(IExecutionReport report)
    {
        try
        {
            if (report is not HyperliquidExecutionReport hl)
                return;

            // Standalone fills are trade events, not order-state reports, so they never describe a
            // resting trigger.
            if (hl.IsStandaloneFill)
                return;

            var isTakeProfit = report.OrderType is OrderType.TakeProfit or OrderType.TakeProfitLimit;
            var isStopLoss = report.OrderType is OrderType.StopLoss or OrderType.StopLossLimit;
            if (!isTakeProfit && !isStopLoss)
                return;

            // только reduce-only триггеры
            if (!hl.IsReduceOnly)
                return;

            // Both checks are needed. A report can carry status New while its execution type is
            // Canceled, and such a report is ignored.
            if (report.OrderStatus != OrderStatus.New || report.ExecutionType == ExecutionType.Canceled)
                return;

            // уже ведёт линия — не дублируем
            if (report.OrderId <= 0 || _stopTakeManager.IsTrackedByExchangeOrderId(report.OrderId))
                return;

            // триггер SL/TP лежит в stopPrice, иначе берётся цена ордера
            var trigger = report.StopPrice > 0m ? report.StopPrice : report.Price;
            // If neither the stop price nor the order price is positive, there is no usable
            // trigger. For example, StopPrice 0 and Price 0 returns here, while StopPrice 25.5
            // with Price 25 uses 25.5.
            if (trigger <= 0m)
                return;

            // A New order has not filled yet, so the remaining quantity equals the original one.
            // The creation time is the moment of adoption, not the exchange's order time, and no
            // source window is linked.
            var active = new ActiveOrder(
                orderId: report.OrderId,
                clientOrderId: report.ClientOrderId,
                symbol: report.Symbol,
                exchangeId: "Hyperliquid",
                marketType: MarketType.Futures,
                price: trigger,
                remainingQuantity: report.OriginalQuantity,
                originalQuantity: report.OriginalQuantity,
                side: report.Side,
                status: OrderStatus.New,
                sourceWindowId: null,
                createdAt: DateTimeOffset.UtcNow,
                kind: isTakeProfit ? ActiveOrderKind.TakeProfit : ActiveOrderKind.StopLoss);

            // The manager receives the order without any order placed. The order already exists on
            // the exchange, and this only makes it tracked.
            _stopTakeManager.RestoreFromExchangeOrder(active);

            _logger.LogInformation(
                "{Tag} Внешний {Kind} подхвачен линией: {Symbol} OrderId={OrderId}, Trigger={Trigger}, Size={Size}",
                Tag, isTakeProfit ? "TakeProfit" : "StopLoss", report.Symbol, report.OrderId, trigger,
                report.OriginalQuantity);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Tag} Ошибка обработки отчёта {Symbol}", Tag, report.Symbol);
        }
    }

    /// <summary>
    /// After disposal no further reports are processed, and orders placed outside the line are no
    /// longer picked up.
    /// </summary>
    public void Dispose() => _subscription.Dispose();
}
