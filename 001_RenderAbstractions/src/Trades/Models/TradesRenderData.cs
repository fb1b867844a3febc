namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Данные для отрисовки потока сделок
/// </summary>
public sealed class TradesRenderData
{
	/// <summary>
	/// Лучшая цена покупки (Bid).
	/// </summary>
	public decimal? BestBidPrice { get; }

  /// <summary>
  /// Лучшая цена предложения (Ask).
  /// </summary>
	public decimal? BestAskPrice { get; }

	/// <summary>
	/// Y-координата строки лучшего бида, если доступна.
	/// </summary>
	public int? BestBidRowY { get; }

	/// <summary>
	/// Y-координата строки лучшего аска, если доступна.
	/// </summary>
	public int? BestAskRowY { get; }

	/// <summary>
	/// Высота строки стакана.
	/// </summary>
	public int OrderBookRowHeight { get; }

	/// <summary>
	/// Создает панельные данные потока сделок.
	/// </summary>
	public TradesRenderData(decimal? bestBidPrice, decimal? bestAskPrice,
		int? bestBidRowY, int? bestAskRowY, int orderBookRowHeight)
	{
		BestBidPrice = bestBidPrice;
		BestAskPrice = bestAskPrice;
		BestBidRowY = bestBidRowY;
		BestAskRowY = bestAskRowY;
		OrderBookRowHeight = orderBookRowHeight;
	} // TradesRenderData

	/// <summary>
	/// Пустое состояние панели потока сделок.
	/// </summary>
	public static TradesRenderData Empty()
	{
		// Without a best bid or ask, both prices and row positions are null. The row height falls
		// back to 16 px, so code that divides by it never gets zero.
		return new TradesRenderData(null, null, null, null, 16);
	} // Empty
} // TradesRenderData
