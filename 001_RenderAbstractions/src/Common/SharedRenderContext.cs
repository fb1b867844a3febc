/*
 * Hands data between producer threads and the render thread. Writers store the latest order book,
 * PnL, levels and settings and raise a matching dirty flag, while ticks and signal triggers
 * accumulate in lists. The render side polls IsDirty, then calls CreateSnapshot, which packages
 * everything into a RenderSnapshot and resets all flags and accumulated lists under the same lock,
 * so no write lands between the read and the reset. Raw order book updates travel separately
 * through WriteRawOrderBookUpdate and TakeRawOrderBookUpdate, where only the newest update is
 * kept.
 */
using System;
using System.Collections.Generic;
using Render.Abstractions.OrderBook.Models;
using Render.Abstractions.Pnl.Models;
using Render.Abstractions.Trades.Models;
using TradeSystem.Core.OrderBook;
using RenderArea = Render.Abstractions.Common.Models.RenderArea;
using RenderSnapshot = Render.Abstractions.Common.Models.RenderSnapshot;

namespace Render.Abstractions.Common;

/// <summary>
/// Потокобезопасная точка обмена данными между потоком данных и UI-потоком рендера.
/// </summary>
public sealed class SharedRenderContext
{
	/// <summary>
	/// Guards every list and reference field; the flags are also volatile so that IsDirty can read
	/// them without taking the lock.
	/// </summary>
	private readonly object _lock = new();
	/// <summary>
	/// Writes alternate between two preallocated buffers per side, so a write never clears the
	/// lists that the currently pending update still references.
	/// </summary>
	private readonly List<OrderBookLevel>[] _rawBidsPool = new[] { new List<OrderBookLevel>(256), new List<OrderBookLevel>(256) };
	private readonly List<OrderBookLevel>[] _rawAsksPool = new[] { new List<OrderBookLevel>(256), new List<OrderBookLevel>(256) };
	private readonly List<TradeRenderTick> _pendingTicks = new(64);
	private volatile bool _isPaused;

	private OrderBookRenderData? _orderBookData;
	private volatile bool _orderBookDirty;
	private OrderBookUpdate? _pendingOrderBookUpdate;
	private int _rawPoolIndex;

	private volatile bool _tradesDirty;
	private volatile int _priceStepMultiplier = 1;

	// PnL
	private PnlRenderData? _pnlData;
	private volatile bool _pnlDirty;

	// Cluster
	private volatile bool _clusterDirty;

	// Resize / окно
	private RenderArea _currentArea;
	private volatile bool _areaChanged;
	private volatile bool _multiplierChanged;
	private volatile bool _quoteVolumeMode;
	private volatile bool _quoteVolumeModeChanged;

	// Price Levels
	private IReadOnlyList<PriceRenderLevel> _priceLevels = System.Array.Empty<PriceRenderLevel>();
	private volatile bool _levelsDirty;

	// Signal Levels
	private IReadOnlyList<SignalRenderLevel> _signalLevels = System.Array.Empty<SignalRenderLevel>();
	private volatile bool _signalLevelsDirty;
	private readonly List<decimal> _pendingSignalTriggers = new(4);
	private volatile bool _signalTriggersDirty;

	/// <summary>
	/// Read without the lock, relying on the volatile flags; the consistent state is taken later by
	/// CreateSnapshot under the lock.
	/// </summary>
	public bool IsDirty => _orderBookDirty || _tradesDirty || _pnlDirty || _clusterDirty || _areaChanged
		|| _multiplierChanged || _quoteVolumeModeChanged || _levelsDirty
		|| _signalLevelsDirty || _signalTriggersDirty;
	public int PriceStepMultiplier => _priceStepMultiplier;
	public bool QuoteVolumeMode => _quoteVolumeMode;

	public void WriteOrderBookData(OrderBookRenderData data)
	{
		lock (_lock)
		{
			_orderBookData = data;
			_orderBookDirty = true;
		}
	}

	/// <summary>
	/// Передаёт сырой OB Update в Render поток.
	/// Копирует данные из исходных списков в один из двух заранее выделенных пулов.
	/// </summary>
	public void WriteRawOrderBookUpdate(OrderBookUpdate update)
	{
		lock (_lock)
		{
			// Выбираем для записи один из двух пулов, чередуя их
			int poolIdx = _rawPoolIndex;
			// Flips 0 to 1 and 1 to 0, so successive writes use pools 0, 1, 0, 1 and so on.
			_rawPoolIndex = 1 - _rawPoolIndex;

			var bids = _rawBidsPool[poolIdx];
			var asks = _rawAsksPool[poolIdx];

			bids.Clear();
			// The levels are copied into the pool lists, so the caller's own lists are not
			// retained after this returns.
			for (int i = 0, n = update.Bids.Count; i < n; i++) bids.Add(update.Bids[i]);

			asks.Clear();
			for (int i = 0, n = update.Asks.Count; i < n; i++) asks.Add(update.Asks[i]);

			// Создаем новый struct типа OrderBookUpdate, ссылающийся на списки пула
			_pendingOrderBookUpdate = new OrderBookUpdate(
				update.Symbol,
				bids,
				asks,
				update.FirstUpdateId,
				update.LastUpdateId,
				update.EventTimeMs);

			// Помечаем стакан изменённым; Render поток заберёт последний апдейт
			_orderBookDirty = true;
		}
	}

	public OrderBookUpdate? TakeRawOrderBookUpdate()
	{
		lock (_lock)
		{
			// Returns null when nothing arrived since the last take; an unread update that a newer
			// write replaced is lost, because only the latest one is kept.
			if (_pendingOrderBookUpdate is not { } src) return null;

			// ВАЖНО: копируем списки в собственные массивы рендер-потока.
			// Без копирования получатель ссылался бы на буфер пула, который
			// WriteRawOrderBookUpdate перезаписывает при следующих записях.
			var bidsSrc = src.Bids;
			var asksSrc = src.Asks;

			var bids = bidsSrc.Count > 0
				? System.Linq.Enumerable.ToArray(bidsSrc)
				: System.Array.Empty<OrderBookLevel>();
			var asks = asksSrc.Count > 0
				? System.Linq.Enumerable.ToArray(asksSrc)
				: System.Array.Empty<OrderBookLevel>();

			// Создаём копию struct для рендер-потока с локальными массивами
			var localUpdate = new OrderBookUpdate(
				src.Symbol,
				bids,
				asks,
				src.FirstUpdateId,
				src.LastUpdateId,
				src.EventTimeMs);

			// Clearing the pending update means each update is handed out at most once;
			// _orderBookDirty is left for CreateSnapshot to reset.
			_pendingOrderBookUpdate = null;
			return localUpdate;
		}
	}

	public void SetPaused(bool paused)
	{
		// Written outside the lock. While paused, AddTick discards incoming ticks, and entering
		// the pause also drops the ones already queued.
		_isPaused = paused;
		if (paused)
		{
			lock (_lock)
			{
				_pendingTicks.Clear();
				_tradesDirty = false;
			}
		}
	}

	/// <summary>Количество накопившихся тиков, ожидающих выгрузки на UI-поток.</summary>
	public int PendingTicksCount
	{
		get { lock (_lock) return _pendingTicks.Count; }
	}

	/// <summary>
	/// Ticks accumulate in arrival order, duplicates included, until the next CreateSnapshot takes
	/// them.
	/// </summary>
	public void AddTick(TradeRenderTick tick)
	{
		if (_isPaused) return;
		lock (_lock)
		{
			_pendingTicks.Add(tick);
			_tradesDirty = true;
		}
	}

	public void WritePnlData(PnlRenderData data)
	{
		lock (_lock)
		{
			_pnlData = data;
			_pnlDirty = true;
		}
	}

	/// <summary>
	/// A single volatile write, so no lock is taken.
	/// </summary>
	public void MarkClusterDirty() => _clusterDirty = true;

	public void NotifyResize(RenderArea newArea)
	{
		lock (_lock)
		{
			_currentArea = newArea;
			_areaChanged = true;
		}
	}

	public void SetPriceStepMultiplier(int multiplier)
	{
		lock (_lock)
		{
			var normalized = Math.Max(1, multiplier);
			// Only a real change raises the flag: calling with 0 while the multiplier is already 1
			// normalizes to 1 and changes nothing.
			if (_priceStepMultiplier != normalized)
			{
				_priceStepMultiplier = normalized;
				_multiplierChanged = true;
			}
		}
	}

	public void UpdateLevels(IReadOnlyList<PriceRenderLevel> levels)
	{
		lock (_lock)
		{
			_priceLevels = levels ?? System.Array.Empty<PriceRenderLevel>();
			_levelsDirty = true;
		}
	}

	public void SetQuoteVolumeMode(bool enabled)
	{
		lock (_lock)
		{
			if (_quoteVolumeMode != enabled)
			{
				_quoteVolumeMode = enabled;
				_quoteVolumeModeChanged = true;
			}
		}
	}

	public void UpdateSignalLevels(IReadOnlyList<SignalRenderLevel>? signalLevels)
	{
		lock (_lock)
		{
			_signalLevels = signalLevels ?? System.Array.Empty<SignalRenderLevel>();
			_signalLevelsDirty = true;
		}
	}

	/// <summary>
	/// Triggers pile up until the next snapshot, which hands them over once as
	/// TriggeredSignalLevels; the same price added twice appears twice.
	/// </summary>
	public void TriggerSignalLevel(decimal price)
	{
		lock (_lock)
		{
			_pendingSignalTriggers.Add(price);
			_signalTriggersDirty = true;
		}
	}

	public RenderSnapshot CreateSnapshot()
	{
		lock (_lock)
		{
			// Ticks and triggers are copied to arrays because their lists are cleared below; the
			// level lists are passed as they are, since this class only ever replaces those
			// references.
			var triggeredLevels = _pendingSignalTriggers.Count > 0
				? _pendingSignalTriggers.ToArray()
				: System.Array.Empty<decimal>();

			var snap = new RenderSnapshot(
				_orderBookData,
				_pendingTicks.Count > 0 ? _pendingTicks.ToArray() : Array.Empty<TradeRenderTick>(),
				_pnlData,
				_orderBookDirty,
				_tradesDirty,
				_pnlDirty,
				_clusterDirty,
				_currentArea,
				_areaChanged,
				_priceStepMultiplier,
				_quoteVolumeMode,
				_quoteVolumeModeChanged,
				_priceLevels,
				_levelsDirty,
				_signalLevels,
				_signalLevelsDirty,
				triggeredLevels);

			// Order book and PnL data stay in place after the reset, so later snapshots still
			// carry them with their update flags set to false.
			_orderBookDirty = false;
			_tradesDirty = false;
			_pnlDirty = false;
			_clusterDirty = false;
			_areaChanged = false;
			_multiplierChanged = false;
			_quoteVolumeModeChanged = false;
			_levelsDirty = false;
			_signalLevelsDirty = false;
			_signalTriggersDirty = false;
			_pendingTicks.Clear();
			_pendingSignalTriggers.Clear();

			return snap;
		}
	}

	/// <summary>Сброс всех буферов (смена символа / поиск).</summary>
	public void Clear()
	{
		lock (_lock)
		{
			// _currentArea is not reset here, and the pause state is left as it was.
			_orderBookData = null;
			_orderBookDirty = false;

			_pendingOrderBookUpdate = null;
			_rawBidsPool[0].Clear();
			_rawBidsPool[1].Clear();
			_rawAsksPool[0].Clear();
			_rawAsksPool[1].Clear();

			_pendingTicks.Clear();
			_tradesDirty = false;

			_pnlData = null;
			_pnlDirty = false;

			_clusterDirty = false;

			_areaChanged = false;

			_priceStepMultiplier = 1;
			_multiplierChanged = false;
			_quoteVolumeMode = false;
			_quoteVolumeModeChanged = false;

			_priceLevels = System.Array.Empty<PriceRenderLevel>();
			_levelsDirty = false;

			_signalLevels = System.Array.Empty<SignalRenderLevel>();
			_signalLevelsDirty = false;
			_pendingSignalTriggers.Clear();
			_signalTriggersDirty = false;
		}
	}
}
