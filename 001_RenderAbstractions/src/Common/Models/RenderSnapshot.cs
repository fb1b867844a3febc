/*
 * Carries one frame's render input from the data side to the renderer: the latest order book, PnL
 * and level data, plus the trades collected since the previous frame, each paired with a flag
 * saying whether it changed. The constructor replaces absent lists with empty arrays and clamps
 * the price multiplier, so readers never see null collections or a multiplier below 1. NeedsRender
 * folds the change flags into one answer, and Empty gives a shared frame with nothing to draw and
 * a zero area.
 */
using System;
using System.Collections.Generic;
using Render.Abstractions.OrderBook.Models;
using Render.Abstractions.Pnl.Models;
using Render.Abstractions.Trades.Models;

namespace Render.Abstractions.Common.Models;

/// <summary>
/// Неизменяемый снимок данных для рендеринга одного кадра.
/// </summary>
public sealed class RenderSnapshot
{
	public OrderBookRenderData? OrderBookData { get; }
	/// <summary>
	/// Holds the array passed to the constructor by reference; SharedRenderContext hands over a
	/// freshly built array for each snapshot.
	/// </summary>
	public IReadOnlyList<TradeRenderTick> PendingTicks { get; }
	public PnlRenderData? PnlData { get; }

	/// <summary>Изменения стакана.</summary>
	public bool HasOrderBookUpdate { get; }
	/// <summary>Новые сделки.</summary>
	public bool HasTradesUpdate { get; }
	public bool HasPnlUpdate { get; }
	public bool HasClusterUpdate { get; }

	public RenderArea Area { get; }
	public bool AreaChanged { get; }
	/// <summary>Кратность отображаемой шкалы цен (1 = native tick).</summary>
	public int PriceStepMultiplier { get; }
	/// <summary>Режим отображения объёма в котируемой валюте (quote).</summary>
	public bool QuoteVolumeMode { get; }
	public bool QuoteVolumeModeChanged { get; }
	/// <summary>Постоянные уровни цен (горизонтальные линии).</summary>
	public IReadOnlyList<PriceRenderLevel> PriceLevels { get; }
	/// <summary>Уровни обновлены (нужна перерисовка).</summary>
	public bool HasLevelsUpdate { get; }

	/// <summary>Дискретные уровни стратегии (сигнальные триггеры).</summary>
	public IReadOnlyList<SignalRenderLevel> SignalLevels { get; }
	/// <summary>Набор уровней обновлён (необходима перерисовка).</summary>
	public bool HasSignalLevelsUpdate { get; }
	/// <summary>Уровни, сработавшие за текущий кадр.</summary>
	public IReadOnlyList<decimal> TriggeredSignalLevels { get; }

	/// <summary>
	/// Состояние синхронизации стакана. Может быть null.
	/// </summary>
	public RenderSyncState? SyncState { get; internal set; }

	public RenderSnapshot(
		OrderBookRenderData? orderBookData,
		TradeRenderTick[] pendingTicks,
		PnlRenderData? pnlData,
		bool hasOrderBookUpdate,
		bool hasTradesUpdate,
		bool hasPnlUpdate,
		bool hasClusterUpdate,
		RenderArea area,
		bool areaChanged,
		int priceStepMultiplier,
		bool quoteVolumeMode = false,
		bool quoteVolumeModeChanged = false,
		IReadOnlyList<PriceRenderLevel>? priceLevels = null,
		bool hasLevelsUpdate = false,
		IReadOnlyList<SignalRenderLevel>? signalLevels = null,
		bool hasSignalLevelsUpdate = false,
		IReadOnlyList<decimal>? triggeredSignalLevels = null)
	{
		OrderBookData = orderBookData;
		PendingTicks = pendingTicks;
		PnlData = pnlData;

		HasOrderBookUpdate = hasOrderBookUpdate;
		HasTradesUpdate = hasTradesUpdate;
		HasPnlUpdate = hasPnlUpdate;
		HasClusterUpdate = hasClusterUpdate;

		Area = area;
		AreaChanged = areaChanged;
		// Values of zero or less become 1, so both 0 and -3 yield a multiplier of 1.
		PriceStepMultiplier = Math.Max(1, priceStepMultiplier);
		QuoteVolumeMode = quoteVolumeMode;
		QuoteVolumeModeChanged = quoteVolumeModeChanged;
		PriceLevels = priceLevels ?? Array.Empty<PriceRenderLevel>();
		HasLevelsUpdate = hasLevelsUpdate;
		SignalLevels = signalLevels ?? Array.Empty<SignalRenderLevel>();
		HasSignalLevelsUpdate = hasSignalLevelsUpdate;
		TriggeredSignalLevels = triggeredSignalLevels ?? Array.Empty<decimal>();
	}

	/// <summary>
	/// A non-empty TriggeredSignalLevels is enough on its own to force a render, even when every
	/// flag is false.
	/// </summary>
	public bool NeedsRender =>
		HasOrderBookUpdate || HasTradesUpdate || HasPnlUpdate || HasClusterUpdate || AreaChanged
		|| QuoteVolumeModeChanged || HasLevelsUpdate || HasSignalLevelsUpdate || TriggeredSignalLevels.Count > 0;

	/// <summary>
	/// Created once and shared by all callers; the omitted trailing arguments fall back to their
	/// defaults, so its triggered levels are also empty.
	/// </summary>
	public static RenderSnapshot Empty { get; } = new(
		null,
		Array.Empty<TradeRenderTick>(),
		null,
		false,
		false,
		false,
		false,
		new RenderArea(0, 0, 0, 0),
		false,
		1,
		false,
		false,
		null,
		false);
}
