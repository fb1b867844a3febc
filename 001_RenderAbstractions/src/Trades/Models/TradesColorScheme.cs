using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook.Models;

namespace Render.Abstractions.Trades.Models;

/// <summary>
/// Цветовая схема для панели потока сделок
/// </summary>
public readonly struct TradesColorScheme
{
	/// <summary>
	/// Цвет фона панели
	/// </summary>
	public RenderColor Background { get; init; }

	/// <summary>
	/// Цвет заливки круга для покупки (Buy)
	/// </summary>
	public RenderColor BuyFill { get; init; }

	/// <summary>
	/// Цвет заливки круга для продажи (Sell)
	/// </summary>
	public RenderColor SellFill { get; init; }

	/// <summary>
	/// Цвет обводки круга
	/// </summary>
	public RenderColor TickStroke { get; init; }

	/// <summary>
	/// Цвет текста внутри круга
	/// </summary>
	public RenderColor Text { get; init; }

	/// <summary>
	/// Цвет линии соединения тиков
	/// </summary>
	public RenderColor ConnectingLine { get; init; }

	/// <summary>
	/// Цвет фона кнопки изменения размера
	/// </summary>
	public RenderColor MultiplierButtonBackground { get; init; }

	/// <summary>
	/// Цвет фона кнопки при наведении
	/// </summary>
	public RenderColor MultiplierButtonHover { get; init; }

	/// <summary>
	/// Цвет текста кнопки
	/// </summary>
	public RenderColor MultiplierButtonText { get; init; }

	/// <summary>
	/// Цвет вертикальных линий сетки круглых уровней (кратное 10^n — ровно на тике).
	/// </summary>
	public RenderColor RoundLevelGridColor { get; init; }

	/// <summary>
	/// Создает цветовую схему на основе схемы OrderBook
	/// для единообразия с другими панелями
	/// </summary>
	public static TradesColorScheme FromOrderBookScheme(OrderBookColorScheme orderBookScheme)
	{
		// The theme is judged by the red channel of the order book background alone: below 100
		// counts as dark. For example, an R of 27 is dark and an R of 248 is light.
		var isTradesDark = orderBookScheme.Background.R < 100;

		// Fill, stroke, text and grid colours come from the order book, so trade ticks match the
		// book's best bid and ask rows. Only the button colours switch with the dark test, and the
		// connecting line is the same in both themes.
		return new TradesColorScheme
		{
			// Нейтральные элементы - наследуем от OrderBook
			Background = orderBookScheme.Background,
			BuyFill = orderBookScheme.BidBestBackground,
			SellFill = orderBookScheme.AskBestBackground,
			TickStroke = orderBookScheme.TradeTickStroke,
			Text = orderBookScheme.TradeTickText,

			ConnectingLine = RenderColor.FromHex("#495057"),
			MultiplierButtonBackground = isTradesDark ? RenderColor.FromHex("#2C3539") : RenderColor.FromHex("#E9ECEF"),
			MultiplierButtonHover = isTradesDark ? RenderColor.FromHex("#3D4549") : RenderColor.FromHex("#CED4DA"),
			MultiplierButtonText = isTradesDark ? RenderColor.FromHex("#D4D4D4") : RenderColor.FromHex("#495057"),

			// Круглые уровни (кратное 10^n) — наследуем от OrderBook.
			RoundLevelGridColor = orderBookScheme.RoundLevelGridColor
		};
	} // FromOrderBookScheme

	/// <summary>
	/// Предустановленная схема для светлой темы
	/// </summary>
	public static TradesColorScheme Light { get; } = new()
	{
		Background = RenderColor.FromHex("#F8F9FA"),
		BuyFill = RenderColor.FromHex("#5CB85C"),
		SellFill = RenderColor.FromHex("#D9534F"),
		TickStroke = RenderColor.FromHex("#495057"),
		Text = RenderColor.FromHex("#FFFFFF"),
		ConnectingLine = RenderColor.FromHex("#6C757D"),
		MultiplierButtonBackground = RenderColor.FromHex("#E9ECEF"),
		MultiplierButtonHover = RenderColor.FromHex("#CED4DA"),
		MultiplierButtonText = RenderColor.FromHex("#495057"),
		RoundLevelGridColor = new RenderColor(120, 120, 120, 160)
	};

	/// <summary>
	/// Предустановленная схема для темной темы
	/// </summary>
	public static TradesColorScheme Dark { get; } = new()
	{
		Background = RenderColor.FromHex("#1B2327"),
		BuyFill = RenderColor.FromHex("#229793"),
		SellFill = RenderColor.FromHex("#D0373A"),
		TickStroke = RenderColor.FromHex("#6C757D"),
		Text = RenderColor.FromHex("#FFFFFF"),
		ConnectingLine = RenderColor.FromHex("#495057"),
		MultiplierButtonBackground = RenderColor.FromHex("#2C3539"),
		MultiplierButtonHover = RenderColor.FromHex("#3D4549"),
		MultiplierButtonText = RenderColor.FromHex("#D4D4D4"),
		RoundLevelGridColor = new RenderColor(200, 200, 200, 160)
	};

} // TradesColorScheme
