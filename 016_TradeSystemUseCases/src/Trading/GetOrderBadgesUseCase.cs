using Microsoft.Extensions.Logging;
using Render.Abstractions.OrderBook.Models;
using TradeSystem.Abstractions.Trading;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;

namespace TradeSystem.UseCases.Trading;

/// <summary>
/// Use case for retrieving aggregated order badges for the order book.
/// Reads from the shared IActiveOrderStore and aggregates orders at the same price level per kind.
/// </summary>
public sealed class GetOrderBadgesUseCase
{
    private readonly IActiveOrderStore _activeOrderStore;
    private readonly ILogger<GetOrderBadgesUseCase> _logger;

    /// <summary>
    /// Event raised when orders affecting badges change.
    /// </summary>
    public event Action<ActiveOrderStoreChangedEventArgs>? OrdersChanged;

    /// <summary>
    /// Creates a new instance of the GetOrderBadgesUseCase.
    /// </summary>
    public GetOrderBadgesUseCase(IActiveOrderStore activeOrderStore, ILogger<GetOrderBadgesUseCase> logger)
    {
        _activeOrderStore = activeOrderStore;
        _logger = logger;

        // Subscribes for the object's lifetime; Unsubscribe must be called to detach, or the store
        // keeps this instance alive.
        _activeOrderStore.Changed += OnOrderStoreChanged;
    }

    private void OnOrderStoreChanged(ActiveOrderStoreChangedEventArgs args)
    {
        OrdersChanged?.Invoke(args);
    }

    /// <summary>
    /// Gets all aggregated order badges for an instrument from the active order store.
    /// </summary>
    /// <param name="symbol">Trading symbol.</param>
    /// <param name="marketType">Market type (spot or futures).</param>
    /// <param name="windowId">Window ID to filter orders by.</param>
    /// <param name="exchangeId">Exchange id to filter orders by.</param>
    /// <param name="volumeMode">Volume display mode (Quantity or Quote).</param>
    /// <param name="midPrice">Current mid price for pending limit order badges (when no intended amount).</param>
    /// <returns>List of order badges.</returns>
    public IReadOnlyList<OrderBadge> GetBadges(
        string symbol,
        MarketType marketType,
        string windowId,
        string exchangeId,
        VolumeMode volumeMode,
        decimal midPrice)
    {
        var orders = _activeOrderStore.GetBySymbolMarketAndWindow(symbol, marketType, windowId, exchangeId);
        var showQuote = volumeMode == VolumeMode.Quote;

        // Group by (price, isBuy, kind) and aggregate quantity
        var aggregated = new Dictionary<(decimal Price, bool IsBuy, ActiveOrderKind Kind), (decimal Quantity, decimal QuoteValue, List<(long OrderId, string ClientOrderId)> OrderIds, bool HasPending, bool HasConfirmed)>(orders.Count);

        for (var i = 0; i < orders.Count; i++)
        {
            var order = orders[i];

            var remainingQty = order.RemainingQuantity;
            // In quantity mode the "quote" slot holds remaining quantity, so both fields agree.
            var quoteValue = remainingQty;
            if (showQuote)
            {
                // Quote value prefers the intended amount, then price × remaining, then mid ×
                // remaining. Example: 2 remaining, no price, mid 100 gives 200; with no usable
                // price either, it stays the raw quantity.
                if (order.IntendedQuoteAmount.HasValue)
                {
                    quoteValue = order.IntendedQuoteAmount.Value;
                }
                else if (order.Price > 0)
                {
                    quoteValue = order.RemainingQuantity * order.Price;
                }
                else if (midPrice > 0)
                {
                    quoteValue = order.RemainingQuantity * midPrice;
                }
            }

            // Orders merge only when price, side and kind all match, so a buy and a sell at one
            // price give two badges.
            var key = (order.Price, order.IsBuy, order.Kind);
            if (aggregated.TryGetValue(key, out var existing))
            {
                // A pending order arriving after a confirmed one at this key is skipped, so
                // confirmed orders hide pending ones.
                if (!order.IsPending || !existing.HasConfirmed)
                {
                    // The first confirmed order replaces a group that held only pending orders,
                    // discarding their quantity and ids.
                    if (!order.IsPending && existing.HasPending && !existing.HasConfirmed)
                    {
                        var orderIds = new List<(long, string)> { (order.OrderId, order.ClientOrderId) };
                        aggregated[key] = (order.RemainingQuantity, quoteValue, orderIds, false, true);
                    }
                    else
                    {
                        existing.Quantity += order.RemainingQuantity;
                        existing.QuoteValue += quoteValue;
                        existing.OrderIds.Add((order.OrderId, order.ClientOrderId));
                        var hasConfirmed = existing.HasConfirmed || !order.IsPending;
                        // HasPending stays true only while every merged order is pending; one
                        // confirmed order clears it.
                        var hasPending = existing.HasPending && order.IsPending;
                        aggregated[key] = (existing.Quantity, existing.QuoteValue, existing.OrderIds, hasPending, hasConfirmed);
                    }
                }
            }
            else
            {
                var orderIds = new List<(long, string)> { (order.OrderId, order.ClientOrderId) };
                aggregated[key] = (order.RemainingQuantity, quoteValue, orderIds, order.IsPending, !order.IsPending);
            }
        }

        // Convert to OrderBadge list
        var badges = new List<OrderBadge>(aggregated.Count);
        foreach (var kvp in aggregated)
        {
            var (price, isBuy, kind) = kvp.Key;
            var (qty, quote, orderIdList, hasPending, _) = kvp.Value;
            // The id list is passed only when several orders were merged; a single order is
            // identified by the first id alone.
            var orderIds = orderIdList.Count > 1 ? orderIdList : null;
            // Every group has at least one id, so index 0 always exists.
            badges.Add(new OrderBadge(orderIdList[0].OrderId, orderIdList[0].ClientOrderId, price, qty, quote, showQuote, isBuy, false, kind, orderIds, hasPending));
        }

        _logger.LogDebug(
            "Computed {BadgeCount} order badges from {OrderCount} orders for {Symbol} {Market} window {Window} mode {Mode}",
            badges.Count, orders.Count, symbol, marketType, windowId, volumeMode);

        return badges;
    }

    /// <summary>
    /// Checks if a order store change event is relevant to the specified instrument and exchange.
    /// </summary>
    public bool IsRelevantChange(ActiveOrderStoreChangedEventArgs args, string symbol, MarketType marketType, string exchangeId)
    {
        // Matches on the order's symbol, market and exchange only; window is not checked, so a
        // change in another window still counts as relevant.
        return args.Order.Symbol == symbol &&
               args.Order.MarketType == marketType &&
               args.Order.ExchangeId == exchangeId;
    }

    /// <summary>
    /// Unsubscribes from order store events.
    /// Call this when the use case is no longer needed.
    /// </summary>
    public void Unsubscribe()
    {
        _activeOrderStore.Changed -= OnOrderStoreChanged;
    }
}
