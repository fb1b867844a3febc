namespace Render.Abstractions.Cluster.Models;

/// <summary>
/// Настройки отрисовки кластерного хитмапа.
/// </summary>
public sealed class ClusterRenderSettings
{
	/// <summary>
	/// Высота строки (в пикселях), как у стакана.
	/// </summary>
	public int RowHeight { get; init; } = 20;

	/// <summary>
	/// Размер шрифта.
	/// </summary>
	public int FontSize { get; init; } = 11;

	/// <summary>
	/// Зазор между колонками интервалов (в пикселях).
	/// </summary>
	public int ColumnPadding { get; init; } = 2;

	/// <summary>
	/// Цветовая схема.
	/// </summary>
	public ClusterColorScheme ColorScheme { get; init; } = new();

	/// <summary>
	/// Рисовать рамку интервала.
	/// </summary>
	public bool ShowIntervalBorder { get; init; } = true;

	/// <summary>
	/// Максимальное число видимых интервалов.
	/// </summary>
	public int MaxVisibleIntervals { get; init; } = 10;

	/// <summary>
	/// Знаков после запятой в объёме кластера (отрицательное — сокращения K/M/B).
	/// </summary>
	public int ClusterVolumeDecimalPlaces { get; init; } = -1;
}
