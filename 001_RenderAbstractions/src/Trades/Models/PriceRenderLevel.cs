using Render.Abstractions.Common.Models;

namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Горизонтальный уровень цены для UI-отрисовки по сигналу «уровни цен» со стратегии.
/// </summary>
/// <remarks>
/// DTO-граница «после» consumer'а: пересекает слой рендера только в виде примитивов.
/// </remarks>
public sealed class PriceRenderLevel
{
	/// <summary>Цена уровня (Y-координата горизонтальной пунктирной линии).</summary>
	public decimal Price { get; init; }

	/// <summary>
	/// Опциональный цвет линии (ARGB) — override для цвета из приложения-хоста.
	/// <c>null</c> — берётся цвет по умолчанию.
	/// </summary>
	public RenderColor? CustomColor { get; init; }

	/// <summary>
	/// Опциональная толщина линии (PenThickness) в пикселях.
	/// <c>null</c> — берётся толщина по умолчанию.
	/// </summary>
	public int? CustomWidth { get; init; }
}
