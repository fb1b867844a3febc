/*
 * Watches BingX futures execution reports and hands new stop-loss and take-profit orders that the
 * stop/take manager does not yet track over to it. The subscription is made in the constructor and
 * lasts until Dispose. Each report goes through OnReport, which filters it, builds an ActiveOrder
 * with the trigger as its price, and passes that to RestoreFromExchangeOrder.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Abstractions.UserData;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;
using TradeSystem.Services.BingX.UsdtFutures.UserData;

namespace TradeSystem.Services.BingX.UsdtFutures.Trading;

public sealed class BingXStopTakeRebinder : IDisposable
{
    private readonly IStopTakeManager _stopTakeManager;
    private readonly ILogger<BingXStopTakeRebinder> _logger;
    private readonly IDisposable _subscription;

    public BingXStopTakeRebinder(
        IUserDataStreamService bingXFuturesUserDataService,
        IStopTakeManager stopTakeManager,
        ILogger<BingXStopTakeRebinder> logger)
    {
        _stopTakeManager = stopTakeManager;
        _logger = logger;
        _subscription = bingXFuturesUserDataService.SubscribeExecutionReports()
            .Subscribe(OnReport);

        _logger.LogInformation(StopTakeLogPrefixes.BingXRebind + " Rebinder активен");
    }

    private void OnReport(IExecutionReport report)
    {
        try
        {
            // RawOrderType exists only on BingX reports. The mapper upper-cases it, so the
            // comparisons below match any input case.
            if (report is not BingXUsdtFuturesExecutionReport bingRep)
                return;

            var isStop = bingRep.RawOrderType is "STOP_MARKET" or "STOP";
            var isTake = bingRep.RawOrderType is "TAKE_PROFIT_MARKET" or "TAKE_PROFIT";
            if (!isStop && !isTake)
                return;

            // Only newly placed, non-cancelled orders are picked up; fills and cancels are ignored
            // here.
            if (report.OrderStatus != OrderStatus.New)
                return;

            if (report.ExecutionType == ExecutionType.Canceled)
                return;

            // Orders the manager already tracks are skipped, so repeated reports for the same
            // order don't restore it twice.
            if (report.OrderId <= 0 || _stopTakeManager.IsTrackedByExchangeOrderId(report.OrderId))
                return;

            // The trigger is StopPrice, falling back to Price when the stop price is zero or
            // unparsed. Example: StopPrice 0 and Price 61000 give 61000.
            var trigger = report.StopPrice > 0 ? report.StopPrice : report.Price;
            if (trigger <= 0)
                return;

            var active = new ActiveOrder(
                orderId: report.OrderId,
                clientOrderId: report.ClientOrderId,
                symbol: report.Symbol,
                exchangeId: "BingX",
                marketType: MarketType.Futures,
                price: trigger,
                remainingQuantity: report.OriginalQuantity,
                originalQuantity: report.OriginalQuantity,
                side: report.Side,
                status: OrderStatus.New,
                createdAt: DateTimeOffset.UtcNow,
                kind: isTake ? ActiveOrderKind.TakeProfit : ActiveOrderKind.StopLoss);

            _stopTakeManager.RestoreFromExchangeOrder(active);

            _logger.LogInformation(StopTakeLogPrefixes.BingXRebind + " Внешний {Kind} подхвачен линией: {Symbol} OrderId={OrderId}, Trigger={Trigger}",
                isTake ? "TakeProfit" : "StopLoss",
                report.Symbol, report.OrderId, trigger);
        }
        catch (Exception ex)
        {
            // Errors are logged here instead of propagating out of the subscription callback.
            _logger.LogError(ex, StopTakeLogPrefixes.BingXRebind + " Ошибка обработки отчёта {Symbol}", report.Symbol);
        }
    }

    public void Dispose()
    {
        _subscription.Dispose();
    }
}
