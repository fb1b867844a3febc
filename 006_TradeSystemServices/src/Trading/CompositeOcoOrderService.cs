/*
 * Routes OCO requests to the injected exchange services. Each call walks them in injection order,
 * asks SupportsOco for the exchange and market type, and hands the call to the first service that
 * answers yes. When no service supports the pair, placing and cancelling return a failed result
 * naming the exchange and market type instead of throwing.
 */
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;

namespace TradeSystem.Services.Trading;

/// <summary>
/// Composite OCO service：路由到具体交易所的OCO服务
/// </summary>
public sealed class CompositeOcoOrderService : IOcoOrderService
{
    private readonly IReadOnlyList<IOcoOrderService> _services;
    private readonly ILogger<CompositeOcoOrderService> _logger;

    public CompositeOcoOrderService(
        IEnumerable<IOcoOrderService> services,
        ILogger<CompositeOcoOrderService> logger)
    {
        // The injected sequence is materialized once here, so every call walks the same fixed list
        // in the same order.
        _services = services.ToList();
        _logger = logger;
    }

    public bool SupportsOco(string exchangeId, MarketType marketType)
    {
        foreach (var service in _services)
        {
            if (service.SupportsOco(exchangeId, marketType)) return true;
        }
        return false;
    }

    public async Task<OcoOrderResult> PlaceOco(
        OcoOrderRequest request,
        CancellationToken cancellationToken = default)
    {
        var exchangeId = request.Instrument.ExchangeId;
        var marketType = request.Instrument.MarketType;

        foreach (var service in _services)
        {
            // Only the first supporting service is tried, and its result is returned as is,
            // whether it succeeded or failed, with no fallback to later services.
            if (!service.SupportsOco(exchangeId, marketType)) continue;
            return await service.PlaceOco(request, cancellationToken);
        }

        return OcoOrderResult.Failed(
            $"OCO not supported by exchange {exchangeId} marketType {marketType}");
    }

    public async Task<OrderCancelResult> CancelOcoList(
        string symbol,
        long orderListId,
        string exchangeId,
        MarketType marketType,
        CancellationToken cancellationToken = default)
    {
        foreach (var service in _services)
        {
            if (!service.SupportsOco(exchangeId, marketType)) continue;
            return await service.CancelOcoList(symbol, orderListId, exchangeId, marketType, cancellationToken);
        }

        return OrderCancelResult.Failed(
            $"OCO not supported by exchange {exchangeId} marketType {marketType}");
    }
}
