namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Настройки отрисовки потока сделок
/// </summary>
public sealed class TradesRenderSettings
{
	/// <summary>
	/// Минимальный диаметр круга тика
	/// </summary>
	public int MinTickDiameter { get; init; } = 16;

	/// <summary>
	/// Максимальный диаметр круга тика
	/// </summary>
	public int MaxTickDiameter { get; init; } = 40;

	/// <summary>
	/// Базовый диаметр круга тика (от строки стакана)
	/// </summary>
	public int TickDiameter { get; init; } = 24;

	/// <summary>
	/// Внутренний отступ для текста от краев круга
	/// </summary>
	public int TextPadding { get; init; } = 4;

	/// <summary>
	/// Толщина обводки круга
	/// </summary>
	public int StrokeThickness { get; init; } = 1;

	/// <summary>
	/// Перекрытие между тиками (в пикселях)
	/// </summary>
	public int TickOverlap { get; init; } = 5;

	/// <summary>
	/// Размер шрифта для отображения объёма
	/// </summary>
	public int FontSize { get; init; } = 9;

	/// <summary>
	/// Точность отображения количества в сделке
	/// </summary>
	public int QuantityPrecision { get; init; } = 2;

	/// <summary>
	/// Количество знаков после запятой для объёма
	/// </summary>
	public int TradesVolumeDecimalPlaces { get; init; } = -1;

	/// <summary>
	/// Максимальное количество тиков в буфере
	/// </summary>
	public int MaxTicksInBuffer { get; init; } = 100;

	/// <summary>
	/// Правый отступ (в пикселях)
	/// </summary>
	public int RightPadding { get; init; } = 5;

	/// <summary>
	/// Толщина линий соединения тиков
	/// </summary>
	public int ConnectingLineThickness { get; init; } = 2;

} // TradesRenderSettings
