using Render.Abstractions.Common.Models;

namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Цветовая схема стакана. Из неё же берут цвета лента сделок, кластеры и панель PnL
/// (FromOrderBookScheme), и её сохраняет тема рендеринга (RenderThemeDefinition, JSON).
/// </summary>
public sealed class OrderBookColorScheme
{
	/// <summary>Фон панели</summary>
	public RenderColor Background { get; init; }

	/// <summary>Фон строк покупок</summary>
	public RenderColor BidBackground { get; init; }

	/// <summary>Фон строк продаж</summary>
	public RenderColor AskBackground { get; init; }

	/// <summary>Фон лучшей цены покупки</summary>
	public RenderColor BidBestBackground { get; init; }

	/// <summary>Фон лучшей цены продажи</summary>
	public RenderColor AskBestBackground { get; init; }

	/// <summary>Фон ячейки объёма покупок</summary>
	public RenderColor BidQuantityBackground { get; init; }

	/// <summary>Фон ячейки объёма продаж</summary>
	public RenderColor AskQuantityBackground { get; init; }

	/// <summary>Полоса объёма покупок</summary>
	public RenderColor BidVolumeBar { get; init; }

	/// <summary>Полоса объёма продаж</summary>
	public RenderColor AskVolumeBar { get; init; }

	/// <summary>Полоса крупного объёма покупок</summary>
	public RenderColor BidVolumeBarHigh { get; init; }

	/// <summary>Полоса крупного объёма продаж</summary>
	public RenderColor AskVolumeBarHigh { get; init; }

	/// <summary>Границы ячеек</summary>
	public RenderColor CellBorder { get; init; }

	/// <summary>Подсветка строки под курсором</summary>
	public RenderColor HoverBackground { get; init; }

	/// <summary>Текст цены</summary>
	public RenderColor TextPrice { get; init; }

	/// <summary>Текст объёма</summary>
	public RenderColor TextVolume { get; init; }

	/// <summary>Обводка тика сделки</summary>
	public RenderColor TradeTickStroke { get; init; }

	/// <summary>Текст тика сделки</summary>
	public RenderColor TradeTickText { get; init; }

	/// <summary>Линии сетки круглых уровней</summary>
	public RenderColor RoundLevelGridColor { get; init; }

	/// <summary>Текст бейджа ордера</summary>
	public RenderColor BadgeText { get; init; }

	/// <summary>Фон бейджа ордера на покупку</summary>
	public RenderColor BuyBadgeBackground { get; init; }

	/// <summary>Фон бейджа ордера на продажу</summary>
	public RenderColor SellBadgeBackground { get; init; }

	/// <summary>Фон кнопки отмены на бейдже</summary>
	public RenderColor BadgeCancelBackground { get; init; }

	/// <summary>Крестик кнопки отмены</summary>
	public RenderColor BadgeCancelButton { get; init; }

	/// <summary>Подсветка строки с ордером на покупку</summary>
	public RenderColor OrderRowHighlightBid { get; init; }

	/// <summary>Подсветка строки с ордером на продажу</summary>
	public RenderColor OrderRowHighlightAsk { get; init; }

	/// <summary>Подсветка строки при переносе ордера</summary>
	public RenderColor OrderMoveRowHighlight { get; init; }

	/// <summary>Фон цен позиции в прибыли</summary>
	public RenderColor PositionProfitHighlight { get; init; }

	/// <summary>Фон цен позиции в убытке</summary>
	public RenderColor PositionLossHighlight { get; init; }

	/// <summary>Линия стоп-лосса</summary>
	public RenderColor StopLossLine { get; init; }

	/// <summary>Линия тейк-профита</summary>
	public RenderColor TakeProfitLine { get; init; }

	/// <summary>Текст бейджа стопа/тейка</summary>
	public RenderColor StopTakeText { get; init; }

	/// <summary>Фон полосы ордеров за пределами экрана</summary>
	public RenderColor OffScreenStripBackground { get; init; }

	/// <summary>Стрелка полосы ордеров за пределами экрана</summary>
	public RenderColor OffScreenStripArrow { get; init; }

	/// <summary>Подсветка диапазона линейки</summary>
	public RenderColor RulerMeasurementHighlight { get; init; }

	/// <summary>Линия линейки</summary>
	public RenderColor RulerMeasurementLine { get; init; }

	/// <summary>Текст линейки</summary>
	public RenderColor RulerMeasurementText { get; init; }

	/// <summary>Фон кластеров</summary>
	public RenderColor ClusterBackground { get; init; }

	/// <summary>Объём покупок в кластере</summary>
	public RenderColor ClusterBuyVolume { get; init; }

	/// <summary>Объём продаж в кластере</summary>
	public RenderColor ClusterSellVolume { get; init; }

	/// <summary>Границы ячеек кластера</summary>
	public RenderColor ClusterCellBorder { get; init; }

	/// <summary>Граница нейтрального интервала</summary>
	public RenderColor ClusterIntervalBorderNeutral { get; init; }

	/// <summary>Граница бычьего интервала</summary>
	public RenderColor ClusterIntervalBorderBull { get; init; }

	/// <summary>Граница медвежьего интервала</summary>
	public RenderColor ClusterIntervalBorderBear { get; init; }

	/// <summary>Заливка бычьего интервала</summary>
	public RenderColor ClusterIntervalBorderBullMid { get; init; }

	/// <summary>Заливка медвежьего интервала</summary>
	public RenderColor ClusterIntervalBorderBearMid { get; init; }

	/// <summary>Подложка итогового объёма</summary>
	public RenderColor ClusterTotalVolumeBackground { get; init; }

	/// <summary>Подложка положительной дельты</summary>
	public RenderColor ClusterDeltaPositiveBackground { get; init; }

	/// <summary>Подложка отрицательной дельты</summary>
	public RenderColor ClusterDeltaNegativeBackground { get; init; }

	/// <summary>Граница ячейки с максимальным объёмом</summary>
	public RenderColor ClusterMaxVolumeBorder { get; init; }

	/// <summary>
	/// Предустановленная схема для светлой темы
	/// </summary>
	public static OrderBookColorScheme Light { get; } = new()
	{
		Background = RenderColor.FromHex("#F8F9FA"),
		BidBackground = RenderColor.FromHex("#E3F4E3"),
		AskBackground = RenderColor.FromHex("#FBE4E3"),
		BidBestBackground = RenderColor.FromHex("#5CB85C"),
		AskBestBackground = RenderColor.FromHex("#D9534F"),
		BidQuantityBackground = RenderColor.FromHex("#00000000"),
		AskQuantityBackground = RenderColor.FromHex("#00000000"),
		BidVolumeBar = RenderColor.FromHex("#B6E2A1"),
		AskVolumeBar = RenderColor.FromHex("#F2A6A0"),
		BidVolumeBarHigh = RenderColor.FromHex("#5CB85C"),
		AskVolumeBarHigh = RenderColor.FromHex("#D9534F"),
		CellBorder = RenderColor.FromHex("#DEE2E6"),
		HoverBackground = RenderColor.FromHex("#00000018"),
		TextPrice = RenderColor.FromHex("#212529"),
		TextVolume = RenderColor.FromHex("#212529"),
		TradeTickStroke = RenderColor.FromHex("#495057"),
		TradeTickText = RenderColor.FromHex("#FFFFFF"),
		RoundLevelGridColor = RenderColor.FromHex("#787878A0"),
		BadgeText = RenderColor.FromHex("#FFFFFF"),
		BuyBadgeBackground = RenderColor.FromHex("#5CB85C"),
		SellBadgeBackground = RenderColor.FromHex("#D9534F"),
		BadgeCancelBackground = RenderColor.FromHex("#6C757D"),
		BadgeCancelButton = RenderColor.FromHex("#FFFFFF"),
		OrderRowHighlightBid = RenderColor.FromHex("#5CB85C40"),
		OrderRowHighlightAsk = RenderColor.FromHex("#D9534F40"),
		OrderMoveRowHighlight = RenderColor.FromHex("#FFD70060"),
		PositionProfitHighlight = RenderColor.FromHex("#D1FAE5"),
		PositionLossHighlight = RenderColor.FromHex("#FEE2E2"),
		StopLossLine = RenderColor.FromHex("#B91C1C"),
		TakeProfitLine = RenderColor.FromHex("#047857"),
		StopTakeText = RenderColor.FromHex("#FFFFFF"),
		OffScreenStripBackground = RenderColor.FromHex("#E9ECEF"),
		OffScreenStripArrow = RenderColor.FromHex("#495057"),
		RulerMeasurementHighlight = RenderColor.FromHex("#2962FF26"),
		RulerMeasurementLine = RenderColor.FromHex("#2962FF"),
		RulerMeasurementText = RenderColor.FromHex("#212529"),
		ClusterBackground = RenderColor.FromHex("#F8F9FA"),
		ClusterBuyVolume = RenderColor.FromHex("#00B45A"),
		ClusterSellVolume = RenderColor.FromHex("#E63C3C"),
		ClusterCellBorder = RenderColor.FromHex("#DCDCDC"),
		ClusterIntervalBorderNeutral = RenderColor.FromHex("#B4B4B4"),
		ClusterIntervalBorderBull = RenderColor.FromHex("#5CB85C"),
		ClusterIntervalBorderBear = RenderColor.FromHex("#D9534F"),
		ClusterIntervalBorderBullMid = RenderColor.FromHex("#71D88A"),
		ClusterIntervalBorderBearMid = RenderColor.FromHex("#F0867D"),
		ClusterTotalVolumeBackground = RenderColor.FromHex("#FFB84D"),
		ClusterDeltaPositiveBackground = RenderColor.FromHex("#B6E2A1"),
		ClusterDeltaNegativeBackground = RenderColor.FromHex("#F2A6A0"),
		ClusterMaxVolumeBorder = RenderColor.FromHex("#E6B800")
	};

	/// <summary>
	/// Предустановленная схема для тёмной темы
	/// </summary>
	public static OrderBookColorScheme Dark { get; } = new()
	{
		Background = RenderColor.FromHex("#1B2327"),
		BidBackground = RenderColor.FromHex("#1E3433"),
		AskBackground = RenderColor.FromHex("#3A2428"),
		BidBestBackground = RenderColor.FromHex("#229793"),
		AskBestBackground = RenderColor.FromHex("#D0373A"),
		BidQuantityBackground = RenderColor.FromHex("#00000000"),
		AskQuantityBackground = RenderColor.FromHex("#00000000"),
		BidVolumeBar = RenderColor.FromHex("#1F5F5C"),
		AskVolumeBar = RenderColor.FromHex("#6B2A2D"),
		BidVolumeBarHigh = RenderColor.FromHex("#229793"),
		AskVolumeBarHigh = RenderColor.FromHex("#D0373A"),
		CellBorder = RenderColor.FromHex("#2C3539"),
		HoverBackground = RenderColor.FromHex("#FFFFFF20"),
		TextPrice = RenderColor.FromHex("#D4D4D4"),
		TextVolume = RenderColor.FromHex("#FFFFFF"),
		TradeTickStroke = RenderColor.FromHex("#6C757D"),
		TradeTickText = RenderColor.FromHex("#FFFFFF"),
		RoundLevelGridColor = RenderColor.FromHex("#C8C8C8A0"),
		BadgeText = RenderColor.FromHex("#FFFFFF"),
		BuyBadgeBackground = RenderColor.FromHex("#229793"),
		SellBadgeBackground = RenderColor.FromHex("#D0373A"),
		BadgeCancelBackground = RenderColor.FromHex("#495057"),
		BadgeCancelButton = RenderColor.FromHex("#FFFFFF"),
		OrderRowHighlightBid = RenderColor.FromHex("#22979340"),
		OrderRowHighlightAsk = RenderColor.FromHex("#D0373A40"),
		OrderMoveRowHighlight = RenderColor.FromHex("#FFD70040"),
		PositionProfitHighlight = RenderColor.FromHex("#14532D"),
		PositionLossHighlight = RenderColor.FromHex("#7F1D1D"),
		StopLossLine = RenderColor.FromHex("#F87171"),
		TakeProfitLine = RenderColor.FromHex("#4ADE80"),
		StopTakeText = RenderColor.FromHex("#FFFFFF"),
		OffScreenStripBackground = RenderColor.FromHex("#2C3539"),
		OffScreenStripArrow = RenderColor.FromHex("#D4D4D4"),
		RulerMeasurementHighlight = RenderColor.FromHex("#2962FF33"),
		RulerMeasurementLine = RenderColor.FromHex("#2962FF"),
		RulerMeasurementText = RenderColor.FromHex("#FFFFFF"),
		ClusterBackground = RenderColor.FromHex("#1B2327"),
		ClusterBuyVolume = RenderColor.FromHex("#00C864"),
		ClusterSellVolume = RenderColor.FromHex("#FF5050"),
		ClusterCellBorder = RenderColor.FromHex("#323232"),
		ClusterIntervalBorderNeutral = RenderColor.FromHex("#646464"),
		ClusterIntervalBorderBull = RenderColor.FromHex("#229793"),
		ClusterIntervalBorderBear = RenderColor.FromHex("#D0373A"),
		ClusterIntervalBorderBullMid = RenderColor.FromHex("#254949"),
		ClusterIntervalBorderBearMid = RenderColor.FromHex("#6B363A"),
		ClusterTotalVolumeBackground = RenderColor.FromHex("#B8731F"),
		ClusterDeltaPositiveBackground = RenderColor.FromHex("#2D5A3D"),
		ClusterDeltaNegativeBackground = RenderColor.FromHex("#5A2D2D"),
		ClusterMaxVolumeBorder = RenderColor.FromHex("#FFD700")
	};
} // OrderBookColorScheme
