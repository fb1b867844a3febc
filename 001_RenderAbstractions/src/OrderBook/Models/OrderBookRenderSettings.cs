namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Настройки отрисовки стакана.
/// </summary>
public sealed class OrderBookRenderSettings
{
	/// <summary>
	/// Высота строки (в пикселях).
	/// </summary>
	public int RowHeight { get; init; } = 20;

	/// <summary>
	/// Размер шрифта.
	/// </summary>
	public int FontSize { get; init; } = 11;

	/// <summary>
	/// Рисовать сетку (границы ячеек и зазор между ними).
	/// </summary>
	public bool ShowGrid { get; init; } = true;

	/// <summary>
	/// Отступ справа от колонки цен (в пикселях).
	/// </summary>
	public int RightPadding { get; init; } = 15;

	/// <summary>
	/// Число знаков после запятой в цене; null — по величине цены, а не по шагу: от 1000 — без знаков
	/// (с округлением, 2500,5 читается «2 501»), от 1 — два знака, меньше 1 — ведущие нули плюс четыре
	/// знака (или все знаки цены, если их больше), ноль — два знака.
	/// </summary>
	public int? PricePrecision { get; init; }

	/// <summary>
	/// Автоматически центрировать стакан по спреду.
	/// </summary>
	public bool AutoCenterEnabled { get; init; } = true;

	/// <summary>
	/// Показывать полосы объёма.
	/// </summary>
	public bool ShowVolumeBar { get; init; } = true;

	/// <summary>
	/// Шаг сетки круглых уровней в тиках (0 — выключено).
	/// </summary>
	public int RoundLevelGridStep { get; init; }

	/// <summary>
	/// Число строк прокрутки на один щелчок колеса мыши.
	/// </summary>
	public int ScrollRowsPerWheelClick { get; init; } = 5;
}
