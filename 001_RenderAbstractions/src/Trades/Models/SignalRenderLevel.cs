using Render.Abstractions.Common.Models;

namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Точка CVD-сигнала для UI-рендера: уровень и направление дивергенции.
/// </summary>
/// <remarks>
/// DTO-граница «после» стратегии: пересекает слой рендера только в виде примитивных полей.
/// </remarks>
public sealed class SignalRenderLevel
{
	/// <summary>Цена уровня, на котором сработал сигнал.</summary>
	public decimal Price { get; init; }

	/// <summary>Направление дивергенции — определяет цвет линии.</summary>
	public RenderSignalDirection Direction { get; init; }

	/// <summary>
	/// Опциональный цвет линии (ARGB) — override для пер-инструментных настроек.
	/// <c>null</c> — UI берёт дефолт по <see cref="Direction"/>.
	/// </summary>
	public RenderColor? CustomColor { get; init; }

	/// <summary>
	/// Опциональная толщина линии (PenThickness) в пикселях.
	/// <c>null</c> — UI берёт толщину по умолчанию.
	/// </summary>
	public int? CustomWidth { get; init; }
}
