using TradeSystem.Core.Trading;

namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Бейдж активной заявки пользователя.
/// </summary>
/// <remarks>
/// Имя стороны — не «Bid/Ask», а именно «Buy/Sell» (по роли пользователя).
/// </remarks>
public readonly struct OrderBadge
{
    /// <summary>
    /// Биржевой ID заявки.
    /// </summary>
    public long OrderId { get; }

    /// <summary>
    /// Клиентский идентификатор заявки.
    /// </summary>
    public string ClientOrderId { get; }

    /// <summary>
    /// Цена заявки.
    /// </summary>
    public decimal Price { get; }

    /// <summary>
    /// Количество заявки.
    /// </summary>
    public decimal Quantity { get; }

    /// <summary>
    /// Отображаемое количество.
    /// </summary>
    public decimal DisplayQuantity { get; }

    /// <summary>
    /// Режим в котором показывать количество ($, quote).
    /// </summary>
    public bool IsQuoteMode { get; }

    /// <summary>
    /// Сторона заявки: true — buy, false — sell.
    /// </summary>
    public bool IsBuy { get; }

    /// <summary>
    /// Состояние hover-курсора.
    /// </summary>
    public bool IsHovered { get; }

    /// <summary>
    /// Вид активной заявки.
    /// </summary>
    public ActiveOrderKind Kind { get; }

    /// <summary>
    /// Заявка ещё не подтверждена биржей.
    /// </summary>
    public bool IsPending { get; }

    /// <summary>
    /// Список ордеров, слитых на этой цене в один бейдж; может быть <c>null</c>.
    /// </summary>
    public IReadOnlyList<(long OrderId, string ClientOrderId)>? MergedOrderIds { get; }

    /// <summary>
    /// Short form: the display quantity is the same as the quantity, quote mode and pending are
    /// off, and there are no merged orders.
    /// </summary>
    public OrderBadge(long orderId, string clientOrderId, decimal price,
                      decimal quantity, bool isBuy, bool isHovered = false,
                      ActiveOrderKind kind = default)
        : this(orderId, clientOrderId, price, quantity, quantity, false, isBuy, isHovered, kind, null, false)
    {
    }

    /// <summary>
    /// clientOrderId must not be null and throws ArgumentNullException otherwise. The merged list
    /// may be null.
    /// </summary>
    public OrderBadge(long orderId, string clientOrderId, decimal price,
                      decimal quantity, decimal displayQuantity,
                      bool isQuoteMode, bool isBuy, bool isHovered = false,
                      ActiveOrderKind kind = default,
                      IReadOnlyList<(long OrderId, string ClientOrderId)>? mergedOrderIds = null,
                      bool isPending = false)
    {
        OrderId = orderId;
        // Checked here because the cancel event passes this ID on to the handler.
        ClientOrderId = clientOrderId ?? throw new ArgumentNullException(nameof(clientOrderId));
        Price = price;
        Quantity = quantity;
        DisplayQuantity = displayQuantity;
        IsQuoteMode = isQuoteMode;
        IsBuy = isBuy;
        IsHovered = isHovered;
        Kind = kind;
        MergedOrderIds = mergedOrderIds;
        IsPending = isPending;
    } // OrderBadge

    /// <summary>
    /// Возвращает новый бейдж с обновлённым статусом наведения.
    /// </summary>
    public OrderBadge WithHovered(bool isHovered)
    {
        // The copy keeps the merged orders and the pending flag, so hovering does not lose which
        // orders a cancel would apply to.
        return new OrderBadge(OrderId, ClientOrderId, Price, Quantity, DisplayQuantity,
            IsQuoteMode, IsBuy, isHovered, Kind, MergedOrderIds, IsPending);
    } // WithHovered
} // OrderBadge
