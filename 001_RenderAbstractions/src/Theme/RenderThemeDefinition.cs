using Render.Abstractions.OrderBook.Models;

namespace Render.Abstractions.Theme;

/// <summary>
/// Цветовое описание темы отрисовки стаканов.
/// </summary>
public sealed class RenderThemeDefinition
{
	/// <summary>
	/// Идентификатор встроенной светлой темы.
	/// </summary>
	public const string LightId = "light";

	/// <summary>
	/// Идентификатор встроенной темной темы.
	/// </summary>
	public const string DarkId = "dark";

	/// <summary>
	/// Создает системное описание светлой темы.
	/// </summary>
	public static RenderThemeDefinition Light(string localizedName) => new()
	{
		Id = LightId,
		Name = localizedName,
		IsBuiltIn = true,
		OrderBook = OrderBookColorScheme.Light
	};

	/// <summary>
	/// Создает системное описание темной темы.
	/// </summary>
	public static RenderThemeDefinition Dark(string localizedName) => new()
	{
		Id = DarkId,
		Name = localizedName,
		IsBuiltIn = true,
		OrderBook = OrderBookColorScheme.Dark
	};

	/// <summary>
	/// Стабильный идентификатор темы.
	/// </summary>
	public string Id { get; init; } = string.Empty;

	/// <summary>
	/// Отображаемое имя темы.
	/// </summary>
	public string Name { get; init; } = string.Empty;

	/// <summary>
	/// Признак встроенной темы.
	/// </summary>
	public bool IsBuiltIn { get; init; }

	/// <summary>
	/// Цветовая схема стаканов.
	/// </summary>
	public OrderBookColorScheme OrderBook { get; init; }
} // RenderThemeDefinition
