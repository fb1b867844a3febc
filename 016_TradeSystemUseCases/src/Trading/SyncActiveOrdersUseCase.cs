/*
 * Keeps the active-order store in step with exchange execution reports. ProcessExecutionReport
 * logs each report and then routes it by order status. Terminal statuses remove the order,
 * PartiallyFilled updates or adds it, and New adds it only when it is not already tracked. Any
 * other status leaves the store untouched. Entries are looked up by order id together with symbol,
 * and the caller-supplied market type is recorded on orders created from a report.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;
using TradeSystem.Core.UserData;

namespace TradeSystem.UseCases.Trading;

public sealed class SyncActiveOrdersUseCase
{
    private readonly IActiveOrderStore _activeOrderStore;
    private readonly ILogger<SyncActiveOrdersUseCase> _logger;

    public SyncActiveOrdersUseCase(
        IActiveOrderStore activeOrderStore,
        ILogger<SyncActiveOrdersUseCase> logger)
    {
        _activeOrderStore = activeOrderStore;
        _logger = logger;
    }

    public void ProcessExecutionReport(IExecutionReport report, MarketType marketType)
    {
        _logger.LogInformation(
            "Processing execution report: Exchange={ExchangeId}, Market={MarketType}, OrderId={OrderId}, Symbol={Symbol}, Status={Status}, ExecType={ExecutionType}, Side={Side}, Type={OrderType}, Price={Price}, StopPrice={StopPrice}, Qty={Qty}, Filled={Filled}, LastQty={LastQty}, LastPrice={LastPrice}, ClientOrderId={ClientOrderId}",
            report.ExchangeId, marketType, report.OrderId, report.Symbol, report.OrderStatus,
            report.ExecutionType, report.Side, report.OrderType, report.Price, report.StopPrice,
            report.OriginalQuantity, report.CumulativeFilledQuantity, report.LastExecutedQuantity,
            report.LastExecutedPrice, report.ClientOrderId);

        // Filled, Canceled, Expired and Rejected share one path because each ends the order's life
        // in the store.
        switch (report.OrderStatus)
        {
            case OrderStatus.Filled:
            case OrderStatus.Canceled:
            case OrderStatus.Expired:
            case OrderStatus.Rejected:
                HandleTerminalStatus(report);
                break;

            case OrderStatus.PartiallyFilled:
                HandlePartialFill(report, marketType);
                break;

            case OrderStatus.New:
                HandleNewOrder(report, marketType);
                break;

            default:
                _logger.LogDebug("Ignoring execution report with status {Status}", report.OrderStatus);
                break;
        }
    }

    /// <summary>
    /// The result depends only on the execution type, so a report can count as a trade whatever its
    /// order status.
    /// </summary>
    public static bool IsTradeExecution(IExecutionReport report) => report.ExecutionType == ExecutionType.Trade;

    private void HandleTerminalStatus(IExecutionReport report)
    {
        // The entry is read before removal so the log can still show the window id and kind of the
        // order being dropped; an untracked order logs "(unknown)" for both.
        var existing = _activeOrderStore.Get(report.OrderId, report.Symbol);
        var removed = _activeOrderStore.Remove(report.OrderId, report.Symbol);

        _logger.LogInformation(
            "Order terminated: Exchange={ExchangeId}, OrderId={OrderId}, Symbol={Symbol}, Status={Status}, Side={Side}, Type={OrderType}, Price={Price}, Filled={Filled}, Removed={Removed}, Window={WindowId}, Kind={Kind}",
            report.ExchangeId, report.OrderId, report.Symbol, report.OrderStatus,
            report.Side, report.OrderType, report.Price,
            report.CumulativeFilledQuantity, removed,
            existing?.SourceWindowId ?? "(unknown)", existing?.Kind.ToString() ?? "(unknown)");
    }

    private void HandlePartialFill(IExecutionReport report, MarketType marketType)
    {
        var existing = _activeOrderStore.Get(report.OrderId, report.Symbol);
        if (existing is not null)
        {
            // Only the status and cumulative filled quantity change, while other fields, including
            // the source window, come from the tracked entry. The result takes effect only once it
            // is stored with AddOrUpdate.
            var updated = existing.Value.WithUpdatedStatus(OrderStatus.PartiallyFilled, report.CumulativeFilledQuantity);
            _activeOrderStore.AddOrUpdate(updated);
            _logger.LogDebug(
                "Updated partially filled order: OrderId={OrderId}, RemainingQty={RemainingQty}",
                report.OrderId, updated.RemainingQuantity);
        }
        else
        {
            // A partial fill for an untracked order registers it fresh, with the remaining
            // quantity derived from the report.
            AddFromExecutionReport(report, OrderStatus.PartiallyFilled, marketType);
        }
    }

    private void HandleNewOrder(IExecutionReport report, MarketType marketType)
    {
        var existing = _activeOrderStore.Get(report.OrderId, report.Symbol);
        // An already tracked order is left as is, so a New report cannot overwrite its window id
        // or kind with the defaults used in AddFromExecutionReport.
        if (existing is not null)
        {
            _logger.LogInformation(
                "Received New execution report for order already tracked locally — pre-existing window retained: " +
                "Exchange={ExchangeId}, OrderId={OrderId}, Symbol={Symbol}, ExistingWindow={WindowId}",
                report.ExchangeId, report.OrderId, report.Symbol, existing.Value.SourceWindowId ?? "(unknown)");
            return;
        }

        AddFromExecutionReport(report, OrderStatus.New, marketType);
    }

    private void AddFromExecutionReport(IExecutionReport report, OrderStatus status, MarketType marketType)
    {
        // For example, an original quantity of 10 with 4 filled gives 6; with nothing filled, the
        // full quantity remains.
        var remainingQty = report.OriginalQuantity - report.CumulativeFilledQuantity;

        // Orders learned from reports carry no source window and are always Regular; the creation
        // time is converted from the report's Unix-millisecond value.
        var order = new ActiveOrder(
            orderId: report.OrderId,
            clientOrderId: report.ClientOrderId,
            symbol: report.Symbol,
            exchangeId: report.ExchangeId,
            marketType: marketType,
            price: report.Price,
            remainingQuantity: remainingQty,
            originalQuantity: report.OriginalQuantity,
            side: report.Side,
            status: status,
            sourceWindowId: null,
            createdAt: DateTimeOffset.FromUnixTimeMilliseconds(report.OrderCreationTime),
            kind: ActiveOrderKind.Regular);

        _activeOrderStore.AddOrUpdate(order);

        _logger.LogInformation(
            "Registered order from execution report: Exchange={ExchangeId}, Market={MarketType}, OrderId={OrderId}, Symbol={Symbol}, Side={Side}, Status={Status}, Price={Price}, Qty={Qty}, RemainingQty={RemainingQty}",
            report.ExchangeId, marketType, report.OrderId, report.Symbol,
            report.Side, status, report.Price, report.OriginalQuantity, remainingQty);
    }
}
