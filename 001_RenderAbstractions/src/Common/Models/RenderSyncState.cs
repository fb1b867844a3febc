namespace Render.Abstractions.Common.Models;

/// <summary>
/// Состояние синхронизации стакана после кадра: лучшие цены, высота строки, прокрутка и карта
/// цена → Y центра строки. По нему соседние панели (лента сделок) выравниваются по строкам стакана.
/// </summary>
/// <param name="BestBid">Лучшая цена покупки (агрегированная).</param>
/// <param name="BestAsk">Лучшая цена продажи (агрегированная).</param>
/// <param name="RowHeight">Высота строки в пикселях.</param>
/// <param name="ScrollOffsetPixels">Смещение прокрутки в пикселях.</param>
/// <param name="TickSize">Шаг цены инструмента.</param>
/// <param name="PriceStepMultiplier">Кратность шага цены (1 = native tick).</param>
/// <param name="Version">Номер версии состояния (растёт с каждым кадром).</param>
/// <param name="RowMapping">Цена → Y центра строки.</param>
public sealed record RenderSyncState(
	decimal? BestBid,
	decimal? BestAsk,
	int RowHeight,
	int ScrollOffsetPixels,
	decimal TickSize,
	int PriceStepMultiplier,
	long Version,
	Dictionary<decimal, int> RowMapping)
{
	/// <summary>
	/// Цена → Y центра строки для видимых цен.
	/// </summary>
	public IReadOnlyDictionary<decimal, int> PriceToY => RowMapping;

	/// <summary>
	/// Число видимых цен в карте.
	/// </summary>
	public int VisiblePricesCount => RowMapping.Count;

	/// <summary>
	/// Отображаемый шаг цены: TickSize × PriceStepMultiplier.
	/// </summary>
	public decimal EffectiveTickSize => TickSize * PriceStepMultiplier;

	/// <summary>
	/// Y центра строки для цены, или null, если цена не видна.
	/// </summary>
	public int? GetYForPrice(decimal price)
	{
		return RowMapping.TryGetValue(price, out var y) ? y : null;
	}

	/// <summary>
	/// Цена строки, в которую попадает Y (не дальше половины высоты строки от её центра), или null.
	/// </summary>
	public decimal? GetPriceForY(int y)
	{
		int halfRow = RowHeight / 2;
		decimal? best = null;
		int bestDistance = int.MaxValue;
		foreach (var kvp in RowMapping)
		{
			int distance = Math.Abs(kvp.Value - y);
			if (distance <= halfRow && distance < bestDistance)
			{
				best = kvp.Key;
				bestDistance = distance;
			}
		}
		return best;
	}
}
