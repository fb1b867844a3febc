namespace Render.Abstractions.OrderBook;

/// <summary>
/// Событие клика по кнопке [Cancel] на бейдже активной заявки.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description><see cref="OrderId"/> — биржевой ID заявки.</description></item>
///   <item><description><see cref="ClientOrderId"/> — клиентский ID заявки.</description></item>
///   <item><description><see cref="Symbol"/> — символ инструмента.</description></item>
///   <item><description><see cref="Price"/> — цена, на которой нарисован бейдж.</description></item>
/// </list>
/// </remarks>
public sealed class OrderBadgeCancelClickEventArgs : EventArgs
{
	/// <summary>
	/// Exchange ID of the order whose badge was clicked.
	/// </summary>
	public long OrderId { get; }

	/// <summary>
	/// Client ID of the same order.
	/// </summary>
	public string ClientOrderId { get; }

	public string Symbol { get; }

	public decimal Price { get; }

	/// <summary>
	/// Список ордеров на этой цене: пары (orderId, clientOrderId); может быть <c>null</c>.
	/// </summary>
	public IReadOnlyList<(long OrderId, string ClientOrderId)>? MergedOrderIds { get; }

	/// <summary>
	/// When several orders share one price, mergedOrderIds lists each of them, so the handler can
	/// cancel them all. When it is null, only the single order applies.
	/// </summary>
	public OrderBadgeCancelClickEventArgs(long orderId, string clientOrderId, string symbol, decimal price,
		IReadOnlyList<(long OrderId, string ClientOrderId)>? mergedOrderIds = null)
	{
		OrderId = orderId;
		ClientOrderId = clientOrderId;
		Symbol = symbol;
		Price = price;
		MergedOrderIds = mergedOrderIds;
	} // OrderBadgeCancelClickEventArgs
} // OrderBadgeCancelClickEventArgs
