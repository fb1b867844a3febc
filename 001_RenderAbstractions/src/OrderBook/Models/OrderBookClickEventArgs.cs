namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Данные о клике по панели стакана.
/// </summary>
public sealed class OrderBookClickEventArgs : EventArgs
{
	/// <summary>
	/// Цена уровня, по которому сработал клик.
	/// </summary>
	public decimal Price { get; }

	/// <summary>
	/// Объём на уровне, по которому был клик.
	/// </summary>
	public decimal Quantity { get; }

	/// <summary>
	/// Сторона стакана, к которой относится клик.
	/// </summary>
	public OrderBookSide Side { get; }

	/// <summary>
	/// Координата X места клика.
	/// </summary>
	public int ClickX { get; }

	/// <summary>
	/// Координата Y места клика.
	/// </summary>
	public int ClickY { get; }

	/// <summary>
	/// Область колонки, в которой произошёл клик.
	/// </summary>
	public OrderBookClickArea ClickArea { get; }

	/// <summary>
	/// Время клика (UTC).
	/// </summary>
	public DateTimeOffset ClickTime { get; }

	/// <summary>
	/// Конструктор с автоматическим заполнением времени.
	/// </summary>
	public OrderBookClickEventArgs(decimal price, decimal quantity, OrderBookSide side,
		int clickX, int clickY, OrderBookClickArea clickArea)
	{
		// The price, quantity and side describe the book level that was clicked. ClickX and ClickY
		// are the pointer position within the panel.
		Price = price;
		Quantity = quantity;
		Side = side;
		ClickX = clickX;
		ClickY = clickY;
		ClickArea = clickArea;
		// The time is taken when the event data is built, not when a handler reads it. The value
		// is in UTC so that it is the same everywhere.
		ClickTime = DateTimeOffset.UtcNow;
	} // OrderBookClickEventArgs

	/// <summary>
	/// Клик на Bid стороне.
	/// </summary>
	public bool IsBidSide => Side == OrderBookSide.Bid;

	/// <summary>
	/// Клик на Ask стороне.
	/// </summary>
	public bool IsAskSide => Side == OrderBookSide.Ask;

	/// <summary>
	/// Строковое представление.
	/// </summary>
	public override string ToString() =>
		$"[{Side}] {Price} x {Quantity} ({ClickArea})";
} // OrderBookClickEventArgs
