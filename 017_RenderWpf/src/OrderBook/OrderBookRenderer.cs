/*
 * Draws a scrolling price ladder for one order book and turns mouse input on it into order, stop
 * and take-profit events. Snapshots arrive through UpdateWithoutRender. Each Render copies the
 * asks and bids, can merge them into coarser price buckets, fixes an anchor price and scroll
 * offset, and builds one row per price step from top to bottom. It then draws row fills, text,
 * order badges, TP/SL badges, off-screen strips, mode overlays and the ruler, in that order.
 * Render also rebuilds _priceToRowCenterY, which every later hit test, badge position and
 * published RenderSyncState reads, so mouse handling follows the last frame drawn. Initialize must
 * supply area and settings first; most setters only set _forceRedraw, while mouse, wheel,
 * centering and settings calls render at once.
 */
using Render.Abstractions.Common;
using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook;
using Render.Abstractions.OrderBook.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using TradeSystem.Core.Trading;

namespace Render.Wpf.OrderBook
{
    /// <summary>
    /// Implements the renderer contract and owns the context passed to it, which Dispose releases
    /// along with itself.
    /// </summary>
    public sealed class OrderBookRenderer : IOrderBookRenderer, IDisposable
    {
        private readonly IOrderBookRenderContext _context;
        /// <summary>
        /// Supplies the column layout, the visible row count and the volume bar widths; the
        /// renderer asks it rather than computing these itself.
        /// </summary>
        private readonly IOrderBookLayoutCalculator _layoutCalculator;
        private readonly ILogger<OrderBookRenderer>? _logger;
        /// <summary>
        /// Minimum time between two density diagnostics written from DrawUnifiedLevels.
        /// </summary>
        private static readonly TimeSpan _densityRenderLogInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Drawing bounds. Vertical positions used throughout run from 0 to Height with no _area.Y
        /// added, while horizontal positions add _area.X.
        /// </summary>
        private RenderArea _area;
        /// <summary>
        /// Default settings until Initialize or UpdateSettings replaces them.
        /// </summary>
        private OrderBookRenderSettings _settings = new();
        private OrderBookColorScheme _colorScheme = OrderBookColorScheme.Light;
        /// <summary>
        /// Last snapshot passed to UpdateWithoutRender; Render draws nothing while it is null.
        /// </summary>
        private OrderBookRenderData? _currentData;
        private bool _disposed;

        /// <summary>
        /// One-pixel gap between the volume and price cells when the grid is shown, none otherwise;
        /// it affects both cell placement and GetRequiredMinWidth.
        /// </summary>
        private int EffectiveCellGap => _settings.ShowGrid != false ? CellGap : 0;
        private int RightPadding => _settings.RightPadding;
        /// <summary>
        /// Left X of a badge of the given width whose right edge sits BadgeRightOffset pixels
        /// inside the area. Example: X 0, Width 300 and a 50 px badge give 300 − 50 − 1 = 249.
        /// </summary>
        private int ComputeBadgeStartX(int totalWidth) => _area.X + _area.Width - totalWidth - BadgeRightOffset;
        /// <summary>
        /// Right edge shared by all right-aligned badges; ComputeExpandedStartX subtracts a whole
        /// group's width from it.
        /// </summary>
        private int BadgeRightEdgeAnchor => _area.X + _area.Width - BadgeRightOffset;

        /// <summary>
        /// Full width of a badge, cancel section included, measured one point below the body font
        /// size.
        /// </summary>
        private int ComputeBadgeWidthInGroup(int badgeIndex)
        {
            var badge = _orderBadges[badgeIndex];
            string text = GetBadgeDisplayText(badge);
            return _context.MeasureText(text, _settings.FontSize - 1).Width + BadgePadding * 2 + CancelSectionWidth;
        }

        /// <summary>
        /// Same formula as ComputeBadgeWidthInGroup, used where a badge is drawn on its own.
        /// </summary>
        private int ComputeStandaloneBadgeWidth(int badgeIndex)
        {
            var badge = _orderBadges[badgeIndex];
            string text = GetBadgeDisplayText(badge);
            return _context.MeasureText(text, _settings.FontSize - 1).Width + BadgePadding * 2 + CancelSectionWidth;
        }

        /// <summary>
        /// Price shown on the middle row when _manualScrollOffset is zero; every place that sets it
        /// rounds it to a multiple of the effective step.
        /// </summary>
        private decimal _anchorPrice;
        /// <summary>
        /// False until a mid price has been found; SetTickSize and SetPriceStepMultiplier can clear
        /// it so that the next Render recenters.
        /// </summary>
        private bool _anchorInitialized;
        /// <summary>
        /// Index into _unifiedBuffer of the row under the cursor, or -1 when the cursor is off the
        /// rows or has left the control.
        /// </summary>
        private int _hoveredRowIndex = -1;
        /// <summary>
        /// While true, auto-centering is suspended and the mouse wheel scrolls.
        /// </summary>
        private bool _isMouseInside;
        /// <summary>
        /// Scroll distance in rows from the anchor; positive values move the window toward higher
        /// prices.
        /// </summary>
        private int _manualScrollOffset;

        /// <summary>
        /// Visible rows from top (highest price) to bottom, one per effective step, with
        /// zero-quantity placeholders for prices that have no depth; row hit tests index into it
        /// directly.
        /// </summary>
        private readonly List<OrderBookRenderLevel> _unifiedBuffer = new(256);
        /// <summary>
        /// Aggregated price-to-level map used to fill _unifiedBuffer. Asks and bids share one key
        /// space, so a bid written later replaces an ask at the same price.
        /// </summary>
        private readonly Dictionary<decimal, OrderBookRenderLevel> _priceLookup = new(512);

        /// <summary>
        /// Per-frame copies of the snapshot sides, fed into AggregateLevels.
        /// </summary>
        private readonly List<OrderBookRenderLevel> _asksBuffer = new(256);
        private readonly List<OrderBookRenderLevel> _bidsBuffer = new(256);
        /// <summary>
        /// Aggregated sides. The code takes the best ask from the last ask entry and the best bid
        /// from the first bid entry.
        /// </summary>
        private readonly List<OrderBookRenderLevel> _aggregatedAsksBuffer = new(256);
        private readonly List<OrderBookRenderLevel> _aggregatedBidsBuffer = new(256);

        /// <summary>
        /// Scratch map from bucket price to summed quantity and largest volume share; cleared at
        /// the start of each aggregation.
        /// </summary>
        private readonly Dictionary<decimal, (decimal quantity, float maxVolumePercentage)> _aggregationBuckets = new(256);
        /// <summary>
        /// Bucket keys, sorted high to low before the output is built.
        /// </summary>
        private readonly List<decimal> _aggregationSortedPrices = new(256);

        /// <summary>
        /// Number of ticks merged into one row; never below 1.
        /// </summary>
        private int _priceStepMultiplier = 1;
        private DateTime _lastDensityRenderLogUtc = DateTime.MinValue;

        /// <summary>
        /// Last cursor position from OnMouseMove, read by hover checks during Render and by
        /// IsHoveringBadgeCancelX.
        /// </summary>
        private int _mouseX;
        private int _mouseY;
        /// <summary>
        /// Values from the last accepted snapshot, compared by NeedsRedraw; MinValue means no
        /// snapshot has been seen yet.
        /// </summary>
        private DateTimeOffset _lastDataTimestamp = DateTimeOffset.MinValue;
        private int _lastDataBidsCount;
        private int _lastDataAsksCount;
        private decimal _lastBestBidPrice;
        private decimal _lastBestAskPrice;
        private decimal _lastBestBidQty;
        private decimal _lastBestAskQty;
        /// <summary>
        /// Set by many setters and consumed by NeedsRedraw; Render itself does not read it.
        /// </summary>
        private bool _forceRedraw;
        /// <summary>
        /// Column layout from the calculator, refreshed by Initialize, Resize and UpdateSettings.
        /// </summary>
        private ColumnLayout _cachedColumnLayout = new();
        /// <summary>
        /// Row count from the calculator. Render derives its own count from the height left after
        /// the off-screen strips and uses that count for the frame.
        /// </summary>
        private int _cachedTotalVisibleRows;

        /// <summary>
        /// Maps each price to the Y of its row center in the last frame. Render rebuilds it, and
        /// grid lines, badges, hit tests, the ruler and the sync state read it.
        /// </summary>
        private readonly Dictionary<decimal, int> _priceToRowCenterY = new(512);
        /// <summary>
        /// Parts of the hover ruler. Its text is rebuilt every frame, so changing these needs no
        /// cache reset.
        /// </summary>
        private bool _hoverRulerShowTicks = false;
        private bool _hoverRulerShowPercent = true;
        private bool _hoverRulerShowPnl = false;
        private bool _hoverRulerShowVolumeSum = false;
        private VolumeHighlightSettings _volumeHighlight = VolumeHighlightSettings.Default;
        /// <summary>
        /// Best ask and best bid after aggregation in the last Render; null when that side is
        /// empty.
        /// </summary>
        private decimal? _aggregatedBestAskPrice;
        private decimal? _aggregatedBestBidPrice;

        /// <summary>
        /// Position data from UpdatePositionHighlight; ComputePositionHighlight turns it into the
        /// price range below on each Render.
        /// </summary>
        private PositionHighlightInfo? _positionHighlightInfo;
        private bool _hasPositionHighlight;
        private decimal _posHighlightMinPrice;
        private decimal _posHighlightMaxPrice;
        private bool _posHighlightIsProfit;

        /// <summary>
        /// Active order badges as last passed in; the hover and drag indexes refer to positions in
        /// this list.
        /// </summary>
        private IReadOnlyList<OrderBadge> _orderBadges = Array.Empty<OrderBadge>();
        private string _symbol = string.Empty;
        private int _hoveredBadgeIndex = -1;
        /// <summary>
        /// Maps each badge price to IsBuy. When several badges share a price, the last one decides
        /// the row tint.
        /// </summary>
        private readonly Dictionary<decimal, bool> _pricesWithActiveOrders = new(32);

        /// <summary>
        /// Margin in rows. Auto-centering triggers when the best ask comes within this many rows of
        /// the top or the best bid within this many rows of the bottom.
        /// </summary>
        private const int AutoCenterThreshold = 10;

        /// <summary>
        /// When true, volumes appear as price times quantity in cells, highlight checks and ruler
        /// sums.
        /// </summary>
        private bool _quoteVolumeMode = false;

        /// <summary>
        /// The placement modes change what a click does in OnMouseClick and which overlay Render
        /// draws.
        /// </summary>
        private bool _isStopTakePlacementMode = false;
        private bool _isPendingOrderPlacementMode = false;
        private bool _isRulerMeasurementMode = false;
        /// <summary>
        /// Fixed end of the measuring ruler; null means the ruler only marks the hovered row.
        /// </summary>
        private decimal? _rulerAnchorPrice = null;
        /// <summary>
        /// Entry size used for PnL, in base units, or in quote currency when the flag below is set.
        /// </summary>
        private decimal _rulerEntryVolume = 0m;
        private bool _rulerEntryVolumeIsQuote = false;
        /// <summary>
        /// Ruler text and its width, cached per anchor and hovered price; setting the text to null
        /// forces a rebuild.
        /// </summary>
        private string? _cachedRulerText;
        private int _cachedRulerTextWidth;
        private decimal _cachedRulerAnchor;
        private decimal _cachedRulerHovered;
        private bool _rulerShowTicks = true;
        private bool _rulerShowPercent = true;
        private bool _rulerShowPnl;
        private bool _rulerShowVolumeSum;
        private bool _isClosePositionLimitMode = false;
        /// <summary>
        /// Index of the order badge being dragged, or -1 when none; _dragCurrentY follows the
        /// cursor.
        /// </summary>
        private int _dragBadgeIndex = -1;
        private int _dragCurrentY;
        private decimal _dragTargetPrice;
        /// <summary>
        /// TP/SL drag state: -1 none, 0 take profit, 1 stop loss. These are the codes
        /// HitTestStopTakeBadgeBody returns.
        /// </summary>
        private int _dragStopTakeType = -1;
        private int _dragStopTakeCurrentY;
        private decimal _dragStopTakeFromPrice;
        private decimal _dragStopTakeTargetPrice;
        /// <summary>
        /// Hovered TP/SL badge body, using the same codes as the drag state.
        /// </summary>
        private int _hoveredStopTakeType = -1;
        private StopTakeLineInfo? _stopTakeLineInfo;
        /// <summary>
        /// Prices that keep auto-centering from moving the view while any of them lies in the
        /// visible window.
        /// </summary>
        private IReadOnlyList<decimal>? _levelPrices;

        /// <summary>
        /// Formatted text and measured width per price and per displayed quantity; each map is
        /// emptied completely when it reaches MaxCacheSize.
        /// </summary>
        private readonly Dictionary<decimal, CachedTextEntry> _priceTextCache = new(128);
        private readonly Dictionary<decimal, CachedTextEntry> _quantityTextCache = new(128);
        private const int MaxCacheSize = 256;

        /// <summary>
        /// Smallest price step. It is guessed from snapshot gaps until SetTickSize sets it, and the
        /// effective row step is this value times _priceStepMultiplier.
        /// </summary>
        private decimal _cachedTickSize = 0.01m;
        private bool _tickSizeCalculated;
        /// <summary>
        /// Current column widths, each at least MinCellWidth. The maximum text widths below grow at
        /// once and shrink only after ShrinkDelayFrames narrower frames in a row.
        /// </summary>
        private int _priceCellWidth = MinCellWidth;
        private int _volumeCellWidth = MinCellWidth;
        private int _maxPriceTextWidth;
        private int _maxVolumeTextWidth;
        private int _shrinkDelayPrice;
        private int _shrinkDelayVolume;
        /// <summary>
        /// Counted in UpdateCellWidths calls, which means rendered frames, not elapsed time.
        /// </summary>
        private const int ShrinkDelayFrames = 120;
        private const int MinCellWidth = 35;
        private const int CellTextPadding = 10;

        /// <summary>
        /// Last value sent through MinWidthChanged, so that the change-only path fires the event
        /// only on a new value.
        /// </summary>
        private int _lastReportedMinWidth;
        private const int MinWidthMargin = 2;
        /// <summary>
        /// Packed layout values from the last layout log line. A repeated signature suppresses the
        /// log unless something overflows.
        /// </summary>
        private long _lastLoggedRenderAreaSig;

        /// <summary>
        /// Heights of the strips that list items above and below the visible rows. Each is one row
        /// tall when its strip has items and 0 otherwise; rows start below the top strip.
        /// </summary>
        private int _topStripHeight;
        private int _bottomStripHeight;
        private readonly List<StripItem> _topStripItems = new(8);
        private readonly List<StripItem> _bottomStripItems = new(8);
        /// <summary>
        /// Left margin before the strip chevron, shared by strip drawing and strip click
        /// resolution.
        /// </summary>
        private const int StripArrowMargin = 4;

        /// <summary>
        /// One chip in an off-screen strip: the price to center on when clicked, its fill color and
        /// its label.
        /// </summary>
        private readonly struct StripItem
        {
            public readonly decimal Price;
            public readonly RenderColor Color;
            public readonly string Label;

            public StripItem(decimal price, RenderColor color, string label)
            {
                Price = price;
                Color = color;
                Label = label;
            }
        }

        private const int CellPadding = 4;
        private const int CellGap = 1;
        private const int BadgePadding = 2;
        /// <summary>
        /// This negative gap makes badges two pixels shorter than a row: a RowHeight of 18 gives
        /// badges 16 tall, centered on the row.
        /// </summary>
        private const int BadgeGap = -1;
        private const int CancelSectionWidth = 12;
        private const int BorderThickness = 1;
        private const float HighVolumeThreshold = 0.7f;
        private const int BadgeLeftRadius = 3;
        private const int BadgeDividerWidth = 0;
        private const int BadgeAreaMinPadding = 0;
        /// <summary>
        /// Collapsed groups show extra members as BadgeTailWidth-wide slivers, each shifted
        /// BadgeTailPeek pixels further left.
        /// </summary>
        private const int BadgeTailWidth = 6;
        private const int BadgeTailPeek = 3;
        private const int BadgeExpandGap = 2;
        private const int BadgeRightOffset = 1;

        /// <summary>
        /// Widest badge, widest tail fan and widest expanded group from the last UpdateOrderBadges;
        /// they are set there and written to its log.
        /// </summary>
        private int _maxBadgeWidth;
        private int _maxTailsExtraWidth;
        private int _maxExpandedGroupWidth;

        private const int StopTakeLineThickness = 1;
        private const int StopTakeLabelPadding = 3;
        private const int StopTakeLabelHeight = 14;
        private const int StopTakeCancelSize = 16;
        private const int StopTakeCancelMargin = 4;
        private const int StopTakeEditSize = 16;
        private const int StopTakeEditMargin = 3;

        /// <summary>
        /// Incremented each time a RenderSyncState is built; the new value becomes that state's
        /// Version.
        /// </summary>
        private long _syncStateVersion;

        /// <summary>
        /// Raised with GetRequiredMinWidth when that value changes, and on every Resize.
        /// </summary>
        public event Action<int>? MinWidthChanged;
        /// <summary>
        /// Raised at the end of each Render that reaches the drawing stage; early exits raise
        /// nothing.
        /// </summary>
        public event Action<RenderSyncState>? SyncStateUpdated;
        public event EventHandler<OrderBadgeCancelClickEventArgs>? BadgeCancelClicked;
        public event EventHandler<StopTakeButtonClickEventArgs>? StopTakeButtonClicked;
        public event EventHandler<OrderMoveRequestedEventArgs>? OrderMoveRequested;

        /// <summary>
        /// The context and layout calculator are required. The logger is optional, and every log
        /// call is skipped when it is null.
        /// </summary>
        public OrderBookRenderer(
            IOrderBookRenderContext context,
            IOrderBookLayoutCalculator layoutCalculator,
            ILogger<OrderBookRenderer>? logger = null)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _layoutCalculator = layoutCalculator ?? throw new ArgumentNullException(nameof(layoutCalculator));
            _logger = logger;
            _anchorInitialized = false;
        }

        /// <summary>
        /// Must run before the first useful Render: it sets bounds and settings and computes the
        /// cached column layout and row count.
        /// </summary>
        public void Initialize(RenderArea area, OrderBookRenderSettings settings)
        {
            _area = area;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            UpdateCachedLayout();
            _logger?.LogInformation("OrderBookRenderer initialized with area: {Width}x{Height}", area.Width, area.Height);
        }

        /// <summary>
        /// Both values depend only on area and settings, so every method that changes either one
        /// calls this.
        /// </summary>
        private void UpdateCachedLayout()
        {
            _cachedColumnLayout = _layoutCalculator.CalculateColumnLayout(_area, _settings);
            _cachedTotalVisibleRows = _layoutCalculator.CalculateVisibleRowsPerSide(_area, _settings.RowHeight);
        }

        /// <summary>
        /// Stores the snapshot and renders it. Unlike UpdateWithoutRender, it draws even when
        /// NeedsRedraw finds nothing changed.
        /// </summary>
        public void Update(OrderBookRenderData data)
        {
            UpdateWithoutRender(data);
            Render();
        }

        /// <summary>
        /// Stores the snapshot without drawing. The tick-size guess runs on each call until it
        /// succeeds. Change tracking is updated only when NeedsRedraw reports a change, and then
        /// _forceRedraw is set, so the next NeedsRedraw call returns true at its first check.
        /// </summary>
        public void UpdateWithoutRender(OrderBookRenderData data)
        {
            _currentData = data ?? throw new ArgumentNullException(nameof(data));

            UpdateTickSizeIfNeeded();

            if (!NeedsRedraw(data))
                return;

            UpdateDirtyTrackingState(data);
            _forceRedraw = true;
        }

        /// <summary>
        /// Cheap change test, in order: a pending force flag (consumed here), the first snapshot,
        /// the side sizes, the best bid and best ask price or quantity, then the timestamp. Deeper
        /// levels are not compared directly.
        /// </summary>
        private bool NeedsRedraw(OrderBookRenderData data)
        {
            if (_forceRedraw)
            {
                _forceRedraw = false;
                return true;
            }

            if (_lastDataTimestamp == DateTimeOffset.MinValue)
                return true;

            // A level added or removed on either side counts as a change.
            if (data.Bids.Count != _lastDataBidsCount || data.Asks.Count != _lastDataAsksCount)
                return true;

            if (data.Bids.Count > 0)
            {
                // The best bid is the first bid entry and the best ask the last ask entry,
                // matching how Render reads them.
                OrderBookRenderLevel bestBid = data.Bids[0];
                if (bestBid.Price != _lastBestBidPrice || bestBid.Quantity != _lastBestBidQty)
                    return true;
            }

            if (data.Asks.Count > 0)
            {
                OrderBookRenderLevel bestAsk = data.Asks[data.Asks.Count - 1];
                if (bestAsk.Price != _lastBestAskPrice || bestAsk.Quantity != _lastBestAskQty)
                    return true;
            }

            // With equal counts and best levels, only a new timestamp reveals changes deeper in
            // the book.
            if (data.Timestamp != _lastDataTimestamp)
                return true;

            return false;
        }

        /// <summary>
        /// When a side is empty, its stored best price and quantity keep their older values; the
        /// count check in NeedsRedraw still catches the change.
        /// </summary>
        private void UpdateDirtyTrackingState(OrderBookRenderData data)
        {
            _lastDataTimestamp = data.Timestamp;
            _lastDataBidsCount = data.Bids.Count;
            _lastDataAsksCount = data.Asks.Count;

            if (data.Bids.Count > 0)
            {
                OrderBookRenderLevel bestBid = data.Bids[0];
                _lastBestBidPrice = bestBid.Price;
                _lastBestBidQty = bestBid.Quantity;
            }

            if (data.Asks.Count > 0)
            {
                OrderBookRenderLevel bestAsk = data.Asks[data.Asks.Count - 1];
                _lastBestAskPrice = bestAsk.Price;
                _lastBestAskQty = bestAsk.Quantity;
            }
        }

        /// <summary>
        /// Guesses the tick as the smallest positive gap between neighbouring prices among the
        /// first ten levels of the bid side, or of the ask side when bids have fewer than two.
        /// Example: 100.5, 100.4, 100.2 give gaps of 0.1 and 0.2, so the guess is 0.1. Once a
        /// result is found, or SetTickSize has run, this does nothing.
        /// </summary>
        private void UpdateTickSizeIfNeeded()
        {
            OrderBookRenderData? currentData = _currentData;
            if (_tickSizeCalculated || currentData == null)
                return;

            var levels = currentData.Bids.Count >= 2 ? currentData.Bids : currentData.Asks;
            if (levels.Count < 2)
                return;

            decimal minTickSize = decimal.MaxValue;

            int checkCount = Math.Min(levels.Count, 10);
            for (int i = 1; i < checkCount; i++)
            {
                decimal diff = Math.Abs(levels[i].Price - levels[i - 1].Price);
                if (diff > 0 && diff < minTickSize)
                {
                    minTickSize = diff;
                }
            }

            // If every gap is zero, the guess stays pending until a later snapshot.
            if (minTickSize != decimal.MaxValue)
            {
                _cachedTickSize = minTickSize;
                _tickSizeCalculated = true;
                _logger?.LogDebug("Tick size calculated: {TickSize}", _cachedTickSize);
            }
        }

        /// <summary>
        /// Fits both columns to the widest visible text. A wider frame widens the column at once, a
        /// narrower one only after ShrinkDelayFrames consecutive narrower frames, and an equal one
        /// resets the countdown. Cell width is text width plus CellTextPadding, at least
        /// MinCellWidth: 52 px of text gives 62, and 20 px gives 35.
        /// </summary>
        private void UpdateCellWidths(IReadOnlyList<OrderBookRenderLevel> visibleAsks, IReadOnlyList<OrderBookRenderLevel> visibleBids)
        {
            int maxPriceWidth = 0;
            int maxVolumeWidth = 0;

            for (int i = 0; i < visibleAsks.Count; i++)
            {
                var level = visibleAsks[i];
                maxPriceWidth = Math.Max(maxPriceWidth, GetCachedPriceWidth(level.Price));
                // Empty rows have no volume text, so they never widen the volume column.
                if (level.Quantity > 0)
                {
                    decimal displayQty = GetDisplayQuantity(level.Price, level.Quantity);
                    maxVolumeWidth = Math.Max(maxVolumeWidth, GetCachedVolumeWidth(displayQty));
                }
            }

            for (int i = 0; i < visibleBids.Count; i++)
            {
                var level = visibleBids[i];
                maxPriceWidth = Math.Max(maxPriceWidth, GetCachedPriceWidth(level.Price));
                if (level.Quantity > 0)
                {
                    decimal displayQty = GetDisplayQuantity(level.Price, level.Quantity);
                    maxVolumeWidth = Math.Max(maxVolumeWidth, GetCachedVolumeWidth(displayQty));
                }
            }

            if (maxPriceWidth > _maxPriceTextWidth)
            {
                _maxPriceTextWidth = maxPriceWidth;
                _shrinkDelayPrice = 0;
            }
            else if (maxPriceWidth < _maxPriceTextWidth)
            {
                _shrinkDelayPrice++;
                if (_shrinkDelayPrice >= ShrinkDelayFrames)
                {
                    _maxPriceTextWidth = maxPriceWidth;
                    _shrinkDelayPrice = 0;
                }
            }
            else
            {
                _shrinkDelayPrice = 0;
            }

            if (maxVolumeWidth > _maxVolumeTextWidth)
            {
                _maxVolumeTextWidth = maxVolumeWidth;
                _shrinkDelayVolume = 0;
            }
            else if (maxVolumeWidth < _maxVolumeTextWidth)
            {
                _shrinkDelayVolume++;
                if (_shrinkDelayVolume >= ShrinkDelayFrames)
                {
                    _maxVolumeTextWidth = maxVolumeWidth;
                    _shrinkDelayVolume = 0;
                }
            }
            else
            {
                _shrinkDelayVolume = 0;
            }

            _priceCellWidth = Math.Max(MinCellWidth, _maxPriceTextWidth + CellTextPadding);
            _volumeCellWidth = Math.Max(MinCellWidth, _maxVolumeTextWidth + CellTextPadding);

            // The host hears about width changes only when the required minimum actually moves.
            NotifyMinWidthChangedIfNeeded();
        }

        private int GetCachedPriceWidth(decimal price)
        {
            var entry = GetCachedPriceEntry(price);
            return entry.Width;
        }

        private int GetCachedVolumeWidth(decimal quantity)
        {
            var entry = GetCachedQuantityEntry(quantity);
            return entry.Width;
        }

        /// <summary>
        /// Formats and measures each distinct price once. The text depends on PricePrecision and
        /// the width on FontSize, which is why UpdateSettings clears this cache.
        /// </summary>
        private CachedTextEntry GetCachedPriceEntry(decimal price)
        {
            if (_priceTextCache.TryGetValue(price, out var entry))
                return entry;

            string text = Common.NumberFormatter.FormatPrice(price, _settings.PricePrecision);
            int width = _context.MeasureText(text, _settings.FontSize).Width;
            entry = new CachedTextEntry(text, width);

            // When full, the cache drops every entry and starts over rather than evicting a single
            // one.
            if (_priceTextCache.Count >= MaxCacheSize)
                _priceTextCache.Clear();

            _priceTextCache[price] = entry;
            return entry;
        }

        private CachedTextEntry GetCachedQuantityEntry(decimal quantity)
        {
            if (_quantityTextCache.TryGetValue(quantity, out var entry))
                return entry;

            string text = Common.NumberFormatter.FormatQuantity(quantity);
            int width = _context.MeasureText(text, _settings.FontSize).Width;
            entry = new CachedTextEntry(text, width);

            if (_quantityTextCache.Count >= MaxCacheSize)
                _quantityTextCache.Clear();

            _quantityTextCache[quantity] = entry;
            return entry;
        }

        /// <summary>
        /// Reports the minimum width even when it is unchanged, unlike the change-only path, and
        /// leaves the redraw to the next Render.
        /// </summary>
        public void Resize(RenderArea newArea)
        {
            var oldX = _area.X;
            var oldW = _area.Width;
            var oldH = _area.Height;
            _area = newArea;
            UpdateCachedLayout();
            _forceRedraw = true;
            ForceNotifyMinWidth();
            _logger?.LogInformation(
                "[LAYOUT] [OB-RESIZE] _area X {OldX}->{NewX}, W {OldW}->{NewW}, H {OldH}->{NewH}, requiredMin={ReqMin}, priceCellW={PriceW}, volumeCellW={VolW}, rightPadding={RightPad}",
                oldX, newArea.X, oldW, newArea.Width, oldH, newArea.Height,
                GetRequiredMinWidth(), _priceCellWidth, _volumeCellWidth, RightPadding);
            _logger?.LogDebug(
                "OrderBookRenderer resized to: {Width}x{Height}, visibleRows={VisibleRows}",
                newArea.Width, newArea.Height, _cachedTotalVisibleRows);
        }

        /// <summary>
        /// New settings can change precision, font size and row height, so cached texts, widths and
        /// shrink counters all start over before the immediate Render.
        /// </summary>
        public void UpdateSettings(OrderBookRenderSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            UpdateCachedLayout();
            _priceTextCache.Clear();
            _quantityTextCache.Clear();
            _maxPriceTextWidth = 0;
            _maxVolumeTextWidth = 0;
            _shrinkDelayPrice = 0;
            _shrinkDelayVolume = 0;
            Render();
        }

        /// <summary>
        /// Sets the tick explicitly and stops the guessing. A changed value clears the anchor and
        /// scroll so the next Render recenters; zero or negative values are logged and ignored.
        /// </summary>
        public void SetTickSize(decimal tickSize)
        {
            if (tickSize <= 0)
            {
                _logger?.LogWarning("Invalid tick size {TickSize}, must be > 0", tickSize);
                return;
            }

            if (_cachedTickSize != tickSize)
            {
                _cachedTickSize = tickSize;
                _tickSizeCalculated = true;
                _forceRedraw = true;

                _anchorInitialized = false;
                _manualScrollOffset = 0;

                _logger?.LogInformation("Tick size set explicitly to: {TickSize}, aggregatedTickSize={AggregatedTickSize}",
                    tickSize, tickSize * _priceStepMultiplier);
            }
        }

        /// <summary>
        /// Changes how many ticks each row merges, with a minimum of 1. The price on the middle row
        /// is kept: it is rounded to the new step and becomes the anchor, and scroll is reset.
        /// Example: tick 0.01, anchor 100.00 and scroll 7 put 100.07 on the middle row; at
        /// multiplier 5 the step is 0.05, 100.07 / 0.05 = 2001.4 rounds to 2001, so the anchor
        /// becomes 100.05.
        /// </summary>
        public void SetPriceStepMultiplier(int multiplier)
        {
            int clampedMultiplier = Math.Max(1, multiplier);

            if (_priceStepMultiplier != clampedMultiplier)
            {
                // Computed with the old multiplier, before the field changes.
                decimal oldStep = _cachedTickSize * _priceStepMultiplier;
                decimal mouseTargetWorldPrice = _anchorPrice + (_manualScrollOffset * oldStep);

                _priceStepMultiplier = clampedMultiplier;
                _forceRedraw = true;

                decimal newStep = _cachedTickSize * clampedMultiplier;
                // Without a valid anchor there is no position to keep, so Render recenters on the
                // mid price instead.
                if (newStep > 0 && _anchorInitialized)
                {
                    _anchorPrice = Math.Round(mouseTargetWorldPrice / newStep) * newStep;
                    _manualScrollOffset = 0;
                }
                else
                {
                    _anchorInitialized = false; // Пересчитаем сразу при отрисовке
                    _manualScrollOffset = 0;
                }

                _logger?.LogInformation("Price step multiplier set to: {Multiplier}, tickSize={TickSize}, aggregatedTickSize={AggregatedTickSize}",
                    clampedMultiplier, _cachedTickSize, _cachedTickSize * clampedMultiplier);
            }
        }

        public int GetPriceStepMultiplier() => _priceStepMultiplier;

        /// <summary>
        /// Switching modes resets the measured volume widths, so the column fits the new text at
        /// once instead of waiting out the shrink delay.
        /// </summary>
        public void SetQuoteVolumeMode(bool enabled)
        {
            if (_quoteVolumeMode != enabled)
            {
                _quoteVolumeMode = enabled;
                _quantityTextCache.Clear();
                _maxVolumeTextWidth = 0;
                _shrinkDelayVolume = 0;
                _forceRedraw = true;
                _logger?.LogInformation("Quote volume mode set to: {Enabled}", enabled);
            }
        }

        public bool GetQuoteVolumeMode() => _quoteVolumeMode;

        /// <summary>
        /// Applies on the next Render; no cache needs clearing because the hover text is rebuilt
        /// every frame.
        /// </summary>
        public void SetHoverRulerSettings(bool showTicks, bool showPercent, bool showPnl, bool showVolumeSum)
        {
            _hoverRulerShowTicks = showTicks;
            _hoverRulerShowPercent = showPercent;
            _hoverRulerShowPnl = showPnl;
            _hoverRulerShowVolumeSum = showVolumeSum;
        }

        public void SetRulerEntryVolume(decimal volume, bool isQuote)
        {
            if (_rulerEntryVolume == volume && _rulerEntryVolumeIsQuote == isQuote)
                return;
            _rulerEntryVolume = volume;
            _rulerEntryVolumeIsQuote = isQuote;
            // PnL зависит только от объёма — текущая линейка уже могла пересчитаться
            // в OnMouseMove, инвалидируем кеш чтобы на следующем Render полетела
            // перерисованная строка с обновлённым PnL.
            _cachedRulerText = null;
        }

        /// <summary>
        /// Converts the entry volume to base units at the given price: base volume is returned
        /// unchanged, quote volume is divided by the price. Example: quote 1000 at price 250 gives
        /// 4. Zero or negative volume, or quote volume with a non-positive price, gives 0, which
        /// the callers show as a dash.
        /// </summary>
        private decimal ComputeEntryVolumeBase(decimal entryPrice)
        {
            if (_rulerEntryVolume <= 0m) return 0m;
            if (!_rulerEntryVolumeIsQuote) return _rulerEntryVolume;
            if (!(entryPrice > 0m)) return 0m;
            return _rulerEntryVolume / entryPrice;
        }

        /// <summary>
        /// Only an actual change drops the cached ruler text.
        /// </summary>
        public void SetRulerSettings(bool showTicks, bool showPercent, bool showPnl, bool showVolumeSum)
        {
            if (_rulerShowTicks != showTicks || _rulerShowPercent != showPercent ||
                _rulerShowPnl != showPnl || _rulerShowVolumeSum != showVolumeSum)
            {
                _rulerShowTicks = showTicks;
                _rulerShowPercent = showPercent;
                _rulerShowPnl = showPnl;
                _rulerShowVolumeSum = showVolumeSum;
                _cachedRulerText = null;
            }
        }

        /// <summary>
        /// Applies on the next Render without forcing one.
        /// </summary>
        public void SetVolumeHighlightSettings(VolumeHighlightSettings settings)
        {
            _volumeHighlight = settings;
        }

        /// <summary>
        /// In quote mode the shown volume is the notional value: price 100.5 with quantity 2 shows
        /// 201.0.
        /// </summary>
        private decimal GetDisplayQuantity(decimal price, decimal quantity)
        {
            if (!_quoteVolumeMode)
                return quantity;

            return price * quantity;
        }

        /// <summary>
        /// Merges levels into buckets of tick times multiplier and writes them, high to low, into
        /// destination. With a multiplier of 1 the source is copied as is, keeping its order.
        /// Quantities in a bucket are summed, and the volume share takes the largest member's
        /// value. Example: tick 0.01, multiplier 10: asks at 100.03 and 100.07 both land in 100.1
        /// with their quantities added.
        /// </summary>
        private void AggregateLevels(List<OrderBookRenderLevel> source, List<OrderBookRenderLevel> destination, OrderBookSide side)
        {
            destination.Clear();

            if (source.Count == 0)
                return;

            if (_priceStepMultiplier <= 1)
            {
                for (int i = 0; i < source.Count; i++)
                {
                    destination.Add(source[i]);
                }
                return;
            }

            decimal bucketSize = _cachedTickSize * _priceStepMultiplier;

            _aggregationBuckets.Clear();

            for (int i = 0; i < source.Count; i++)
            {
                var level = source[i];
                decimal bucketPrice = GetBucketPrice(level.Price, bucketSize, side);

                if (_aggregationBuckets.TryGetValue(bucketPrice, out var existing))
                {
                    _aggregationBuckets[bucketPrice] = (
                        existing.quantity + level.Quantity,
                        Math.Max(existing.maxVolumePercentage, level.VolumePercentage)
                    );
                }
                else
                {
                    _aggregationBuckets[bucketPrice] = (level.Quantity, level.VolumePercentage);
                }
            }

            _aggregationSortedPrices.Clear();
            _aggregationSortedPrices.AddRange(_aggregationBuckets.Keys);

            // The descending sort matches row order, highest price first.
            _aggregationSortedPrices.Sort((a, b) => b.CompareTo(a));

            for (int i = 0; i < _aggregationSortedPrices.Count; i++)
            {
                decimal price = _aggregationSortedPrices[i];
                var data = _aggregationBuckets[price];
                destination.Add(new OrderBookRenderLevel(price, data.quantity, side, data.maxVolumePercentage));
            }
        }

        /// <summary>
        /// Asks round up and bids round down to the bucket edge, so aggregation never places an ask
        /// below or a bid above its real price. Example with bucket 0.1: an ask at 100.03 becomes
        /// 100.1, a bid at 100.03 becomes 100.0.
        /// </summary>
        private decimal GetBucketPrice(decimal price, decimal bucketSize, OrderBookSide side)
        {
            if (side == OrderBookSide.Ask)
            {
                return Math.Ceiling(price / bucketSize) * bucketSize;
            }
            else
            {
                return Math.Floor(price / bucketSize) * bucketSize;
            }
        }

        /// <summary>
        /// Draws one complete frame from _currentData. It aggregates both sides, finds the best
        /// prices, updates the position highlight, fixes the anchor, applies auto-centering, sizes
        /// the off-screen strips, builds the row list and column widths, then draws the layers back
        /// to front and publishes the sync state last. It returns early, after clearing the frame,
        /// when there are no rows or no anchor yet.
        /// </summary>
        public void Render()
        {
            var data = _currentData;
            if (data == null)
                return;

            // Each return path below calls EndFrame, so BeginFrame and EndFrame pair up.
            _context.BeginFrame();
            _context.Clear(_colorScheme.Background);

            int totalVisibleRows = _cachedTotalVisibleRows;
            if (totalVisibleRows <= 0)
            {
                _context.EndFrame();
                return;
            }

            // The snapshot sides are copied because AggregateLevels takes a List.
            _asksBuffer.Clear();
            for (int i = 0; i < data.Asks.Count; i++)
            {
                _asksBuffer.Add(data.Asks[i]);
            }
            AggregateLevels(_asksBuffer, _aggregatedAsksBuffer, OrderBookSide.Ask);

            _bidsBuffer.Clear();
            for (int i = 0; i < data.Bids.Count; i++)
            {
                _bidsBuffer.Add(data.Bids[i]);
            }
            AggregateLevels(_bidsBuffer, _aggregatedBidsBuffer, OrderBookSide.Bid);

            // The best ask is the lowest ask, at the end of the high-to-low list; the best bid is
            // the highest bid, at its start.
            _aggregatedBestAskPrice = _aggregatedAsksBuffer.Count > 0 ? _aggregatedAsksBuffer[_aggregatedAsksBuffer.Count - 1].Price : null;
            _aggregatedBestBidPrice = _aggregatedBidsBuffer.Count > 0 ? _aggregatedBidsBuffer[0].Price : null;

            // Reads the aggregated best prices just computed, so it must run after them.
            ComputePositionHighlight();

            decimal effectiveTickSize = _cachedTickSize * _priceStepMultiplier;

            // On the first frame, or after a reset, the anchor goes to the mid price rounded to
            // the step. Example: best ask 100.05, best bid 100.00, step 0.01: 100.025 / 0.01 =
            // 10002.5, which Math.Round takes to the even 10002, giving 100.02.
            if (!_anchorInitialized && effectiveTickSize > 0)
            {
                var bestAsk = _aggregatedBestAskPrice;
                var bestBid = _aggregatedBestBidPrice;

                if (!bestAsk.HasValue && data.Asks.Count > 0)
                    bestAsk = data.Asks[data.Asks.Count - 1].Price;
                if (!bestBid.HasValue && data.Bids.Count > 0)
                    bestBid = data.Bids[0].Price;

                if (bestAsk.HasValue && bestBid.HasValue)
                {
                    decimal midPrice = (bestAsk.Value + bestBid.Value) / 2m;
                    _anchorPrice = Math.Round(midPrice / effectiveTickSize) * effectiveTickSize;
                    _anchorInitialized = true;
                }
            }

            // Without both best prices or a positive step, the frame is left blank.
            if (!_anchorInitialized || effectiveTickSize <= 0)
            {
                _context.EndFrame();
                return;
            }

            // Rows find their level only when the level's price lies exactly on the anchor's step
            // grid.
            _priceLookup.Clear();
            for (int i = 0; i < _aggregatedAsksBuffer.Count; i++)
            {
                var level = _aggregatedAsksBuffer[i];
                _priceLookup[level.Price] = level;
            }
            for (int i = 0; i < _aggregatedBidsBuffer.Count; i++)
            {
                var level = _aggregatedBidsBuffer[i];
                _priceLookup[level.Price] = level;
            }

            // Row i shows the price centerPrice − i × step, so centerPrice belongs to the top row
            // and topPrice (anchor plus scroll) falls on row totalVisibleRows / 2. Example: 40
            // rows, step 0.5, anchor 100, scroll 0: rows run from 110 down to 90.5, and row 20 is
            // 100.
            int centerOffset = totalVisibleRows / 2;
            decimal topPrice = _anchorPrice + (_manualScrollOffset * effectiveTickSize);
            decimal centerPrice = topPrice + (centerOffset * effectiveTickSize);

            // Auto-centering runs only while the cursor is outside and both sides have prices. The
            // two distances are the row indexes of the best ask and the best bid. It fires when
            // the ask is within AutoCenterThreshold rows of the top or the bid within that many of
            // the bottom; with 40 rows, an ask on row 8 or a bid on row 30 triggers it.
            if (_settings.AutoCenterEnabled && !_isMouseInside &&
                _aggregatedBestAskPrice.HasValue && _aggregatedBestBidPrice.HasValue)
            {
                decimal rowDistToAsk = (centerPrice - _aggregatedBestAskPrice.Value) / effectiveTickSize;
                decimal rowDistToBid = (centerPrice - _aggregatedBestBidPrice.Value) / effectiveTickSize;

                bool askOffScreen = rowDistToAsk < AutoCenterThreshold;
                bool bidOffScreen = rowDistToBid > totalVisibleRows - AutoCenterThreshold - 1;

                if (askOffScreen || bidOffScreen)
                {
                    // Any level price inside the visible window holds the view where it is.
                    bool hasBadgeOnScreen = false;
                    if (_levelPrices != null && _levelPrices.Count > 0)
                    {
                        decimal visibleBottom = centerPrice - totalVisibleRows * effectiveTickSize;
                        for (int i = 0; i < _levelPrices.Count; i++)
                        {
                            decimal p = _levelPrices[i];
                            if (p <= centerPrice && p >= visibleBottom)
                            {
                                hasBadgeOnScreen = true;
                                break;
                            }
                        }
                    }

                    // Recentering resets manual scroll and recomputes the top-row price for the
                    // rest of the frame.
                    if (!hasBadgeOnScreen)
                    {
                        decimal midPrice = (_aggregatedBestAskPrice.Value + _aggregatedBestBidPrice.Value) / 2m;
                        _anchorPrice = Math.Round(midPrice / effectiveTickSize) * effectiveTickSize;
                        _manualScrollOffset = 0;
                        topPrice = _anchorPrice;
                        centerPrice = topPrice + (centerOffset * effectiveTickSize);
                    }
                }
            }

            // Strip heights depend on which items fall outside the current rows, and the row count
            // depends on strip heights. So classification runs once, rows are refitted to the
            // remaining height, and classification runs again if the count changed.
            ClassifyOffScreenItems(centerPrice, totalVisibleRows, effectiveTickSize);

            int rowHeight = _settings.RowHeight;
            int innerHeight = _area.Height - _topStripHeight - _bottomStripHeight;
            int newTotalRows = rowHeight > 0 ? Math.Max(0, innerHeight / rowHeight) : 0;
            if (newTotalRows != totalVisibleRows && newTotalRows > 0)
            {
                totalVisibleRows = newTotalRows;
                centerOffset = totalVisibleRows / 2;
                centerPrice = topPrice + (centerOffset * effectiveTickSize);
                ClassifyOffScreenItems(centerPrice, totalVisibleRows, effectiveTickSize);
            }

            // Rows without depth are colored as asks at or above the best ask and as bids below
            // it; with no asks at all, every empty row counts as a bid.
            decimal bestAsk2 = _aggregatedBestAskPrice ?? decimal.MaxValue;

            _unifiedBuffer.Clear();
            for (int i = 0; i < totalVisibleRows; i++)
            {
                // Every row gets a price even without depth, so the ladder has no gaps.
                var price = centerPrice - (i * effectiveTickSize);
                if (_priceLookup.TryGetValue(price, out var existing))
                {
                    _unifiedBuffer.Add(existing);
                }
                else
                {
                    var side = (price >= bestAsk2) ? OrderBookSide.Ask : OrderBookSide.Bid;
                    _unifiedBuffer.Add(new OrderBookRenderLevel(price, 0, side, 0));
                }
            }

            // Fits both columns to every visible row.
            UpdateCellWidths(_unifiedBuffer, _unifiedBuffer);

            // The row map must be rebuilt before any drawing below, because the grid, badges,
            // strips and hit tests all read it.
            UpdatePriceToRowMappingUnified(_unifiedBuffer);

            // Layers are drawn back to front: grid lines, row cells and text, order badges, TP/SL
            // badges, strips, mode overlays, then the ruler.
            DrawRoundLevelGrid();

            DrawUnifiedLevels(_unifiedBuffer);

            DrawOrderBadges();

            DrawStopTakeLines();

            DrawOffScreenStrips();

            DrawStopTakePlacementIndicator();

            DrawPendingOrderPlacementIndicator();

            DrawOrderMoveIndicator();

            DrawRulerMeasurement();

            // Publishes hover ruler data for the hovered row, or null, on every frame.
            EmitRulerDisplayData();

            _context.EndFrame();

            // The sync state goes out after EndFrame and describes the frame just drawn.
            var syncState = CreateSyncState();
            SyncStateUpdated?.Invoke(syncState);
        }

        /// <summary>
        /// Builds what listeners need to line up with this frame. The row map is copied, so later
        /// frames do not alter a state already handed out.
        /// </summary>
        private RenderSyncState CreateSyncState()
        {
            decimal? bestBid = _aggregatedBestBidPrice;
            decimal? bestAsk = _aggregatedBestAskPrice;
            int rowHeight = _settings.RowHeight;
            int scrollOffset = GetScrollOffsetPixels();
            decimal tickSize = _cachedTickSize;
            int priceStepMultiplier = _priceStepMultiplier;
            long syncVersion = ++_syncStateVersion;
            var rowMapping = new Dictionary<decimal, int>(_priceToRowCenterY);

            return new RenderSyncState(
                BestBid: bestBid,
                BestAsk: bestAsk,
                RowHeight: rowHeight,
                ScrollOffsetPixels: scrollOffset,
                TickSize: tickSize,
                PriceStepMultiplier: priceStepMultiplier,
                Version: syncVersion,
                RowMapping: rowMapping);
        }

        /// <summary>
        /// Places the price column at the right edge, less RightPadding, and stretches the volume
        /// column from the left edge to one gap before it. If that space is narrower than the
        /// measured volume width, the measured width is used instead and the cell overlaps the
        /// price column. Fills go into one rectangle batch, and borders and text are drawn over
        /// them afterwards.
        /// </summary>
        private void DrawUnifiedLevels(List<OrderBookRenderLevel> buffer)
        {
            var bestAskPriceLocal = _aggregatedBestAskPrice;
            var bestBidPriceLocal = _aggregatedBestBidPrice;

            int priceCellWidth = _priceCellWidth;
            int rowHeight = _settings.RowHeight;
            int priceCellX = _area.X + _area.Width - priceCellWidth - RightPadding;

            int volumeCellX = _area.X;
            int volumeCellWidth = priceCellX - EffectiveCellGap - volumeCellX;
            bool volClamped = false;
            if (volumeCellWidth < _volumeCellWidth)
            {
                volClamped = true;
                volumeCellWidth = _volumeCellWidth;
            }

            int areaRight = _area.X + _area.Width;
            bool overflowRight = priceCellX + priceCellWidth + RightPadding > areaRight;
            bool overflowLeft = priceCellX < _area.X;
            bool anyOverflow = overflowRight || overflowLeft || volClamped;

            // Packs width and X (16 bits each), the price and measured volume widths (8 bits each)
            // and the overflow bit into one long for a cheap change check.
            long sig = ((long)(_area.Width & 0xFFFF) << 48)
                | ((long)(_area.X & 0xFFFF) << 32)
                | (uint)((priceCellWidth & 0xFF) << 24)
                | (uint)((_volumeCellWidth & 0xFF) << 16)
                | (uint)(anyOverflow ? 1 : 0);
            bool shouldLog = (sig != _lastLoggedRenderAreaSig) || anyOverflow;
            if (shouldLog)
            {
                _lastLoggedRenderAreaSig = sig;
                _logger?.LogInformation(
                    "[LAYOUT] [OB-RENDER-AREA] _area X={X} W={W} (right={R}) | priceCellX={PriceX} priceCellW={PriceW} volumeCellX={VolX} volumeCellW={VolW} (declared volW={DeclVolW}) | rightPad={RightPad} requiredMin={ReqMin} | overflowRight={OvR} overflowLeft={OvL} volClamped={VolClamp}",
                    _area.X, _area.Width, areaRight,
                    priceCellX, priceCellWidth, volumeCellX, volumeCellWidth, _volumeCellWidth,
                    RightPadding, GetRequiredMinWidth(),
                    overflowRight, overflowLeft, volClamped);
            }

            _context.BeginRectangleBatch();

            // At most once per interval, and only when a logger is present, logs the three largest
            // visible ask rows and bid rows by quantity with their bar widths.
            var now = DateTime.UtcNow;
            if (_logger != null && now - _lastDensityRenderLogUtc >= _densityRenderLogInterval)
            {
                _lastDensityRenderLogUtc = now;
                var nonZeroLevels = new List<OrderBookRenderLevel>(buffer.Count);
                for (int i = 0; i < buffer.Count; i++)
                {
                    var l = buffer[i];
                    if (l.Quantity > 0) nonZeroLevels.Add(buffer[i]);
                }
                nonZeroLevels.Sort((a, b) => b.Quantity.CompareTo(a.Quantity));
                int topA = 0, topB = 0;
                var sumDensity = new System.Text.StringBuilder();
                sumDensity.Append($"[DensityRender] sess={GetHashCode()} sym={_symbol} | volumeCellWidth={volumeCellWidth} | TOP-Q: ");
                for (int i = 0; i < nonZeroLevels.Count && (topA < 3 || topB < 3); i++)
                {
                    var l = nonZeroLevels[i];
                    bool isAsk = l.Side == OrderBookSide.Ask;
                    if (isAsk && topA >= 3) continue;
                    if (!isAsk && topB >= 3) continue;
                    int barW = _settings.ShowVolumeBar && l.VolumePercentage > 0f
                        ? _layoutCalculator.CalculateVolumeBarWidth(l.VolumePercentage, volumeCellWidth)
                        : 0;
                    sumDensity.Append($"{(isAsk ? "A" : "B")}@{l.Price} qty={l.Quantity} pct={l.VolumePercentage:P1} barW={barW}px; ");
                    if (isAsk) topA++; else topB++;
                }
                _logger.LogInformation(sumDensity.ToString());
            }
            for (int i = 0; i < buffer.Count; i++)
            {
                var level = buffer[i];
                // Rows start below the top strip.
                int y = _topStripHeight + (i * rowHeight);
                bool isAsk = level.Side == OrderBookSide.Ask;
                bool isEmpty = level.Quantity == 0;
                bool isBestPrice = (isAsk && bestAskPriceLocal.HasValue && level.Price == bestAskPriceLocal.Value) ||
                                  (!isAsk && bestBidPriceLocal.HasValue && level.Price == bestBidPriceLocal.Value);
                bool isHovered = _hoveredRowIndex == i;

                AddLevelRectanglesToBatch(level, y, priceCellX, volumeCellX, priceCellWidth, volumeCellWidth, rowHeight, isAsk, isEmpty, isBestPrice, isHovered);
            }

            _context.FlushRectangleBatch();

            // Centers text vertically in the row: a row of 18 with font 12 gives an offset of 3.
            int textYOffset = (rowHeight - _settings.FontSize) / 2;

            for (int i = 0; i < buffer.Count; i++)
            {
                var level = buffer[i];
                int y = _topStripHeight + (i * rowHeight);
                bool isEmpty = level.Quantity == 0;

                DrawLevelBordersAndText(level, y, priceCellX, volumeCellX, priceCellWidth, volumeCellWidth, rowHeight, textYOffset, isEmpty);
            }
        }

        /// <summary>
        /// Maps each visible price to the Y of its row center: with a top strip of 18 and rows of
        /// 18, row 2 maps to 18 + 36 + 9 = 63.
        /// </summary>
        private void UpdatePriceToRowMappingUnified(List<OrderBookRenderLevel> buffer)
        {
            _priceToRowCenterY.Clear();

            int rowHeight = _settings.RowHeight;
            int halfRow = rowHeight / 2;

            for (int i = 0; i < buffer.Count; i++)
            {
                int y = _topStripHeight + i * rowHeight;
                _priceToRowCenterY[buffer[i].Price] = y + halfRow;
            }
        }

        /// <summary>
        /// Adds the row's rectangles in paint order, each later one covering the earlier: price
        /// fill, volume cell, side tint, volume bar or threshold highlight, own-order tint, then
        /// hover tint.
        /// </summary>
        private void AddLevelRectanglesToBatch(
            OrderBookRenderLevel level,
            int y,
            int priceCellX,
            int volumeCellX,
            int priceCellWidth,
            int volumeCellWidth,
            int cellHeight,
            bool isAsk,
            bool isEmpty,
            bool isBestPrice,
            bool isHovered)
        {
            RenderColor priceBgColor;
            // Price fill precedence: the position range (except best-price rows), then best price,
            // then the side color for rows with depth, then the plain background.
            if (_hasPositionHighlight && !isBestPrice && level.Price >= _posHighlightMinPrice && level.Price <= _posHighlightMaxPrice)
            {
                priceBgColor = _posHighlightIsProfit
                    ? _colorScheme.PositionProfitHighlight
                    : _colorScheme.PositionLossHighlight;
            }
            else if (isBestPrice && !isEmpty)
            {
                priceBgColor = isAsk ? _colorScheme.AskBestBackground : _colorScheme.BidBestBackground;
            }
            else if (!isEmpty)
            {
                priceBgColor = isAsk ? _colorScheme.AskBackground : _colorScheme.BidBackground;
            }
            else
            {
                priceBgColor = _colorScheme.Background;
            }
            _context.AddRectangleToBatch(priceCellX, y, priceCellWidth, cellHeight, priceBgColor);

            RenderColor? volHighlightColor = null;
            // The larger threshold is checked first. With Threshold1 10 and Threshold2 50, volume
            // 60 takes Color2, 20 takes Color1 and 5 takes none. A zero threshold is off. In quote
            // mode the compared value is price times quantity.
            if (_volumeHighlight.Enabled && !isEmpty)
            {
                var displayQty = _quoteVolumeMode ? level.Price * level.Quantity : level.Quantity;
                if (_volumeHighlight.Threshold2 > 0m && displayQty >= _volumeHighlight.Threshold2)
                    volHighlightColor = _volumeHighlight.Color2;
                else if (_volumeHighlight.Threshold1 > 0m && displayQty >= _volumeHighlight.Threshold1)
                    volHighlightColor = _volumeHighlight.Color1;
            }

            if (!isEmpty)
            {
                RenderColor cellBgColor = isBestPrice
                    ? (isAsk ? _colorScheme.AskBestBackground : _colorScheme.BidBestBackground)
                    : _colorScheme.Background;
                _context.AddRectangleToBatch(volumeCellX, y, volumeCellWidth, cellHeight, cellBgColor);

                // Best rows keep their best-price fill; other rows add the side tint only when it
                // is not fully transparent.
                if (!isBestPrice)
                {
                    RenderColor qtyBgColor = isAsk ? _colorScheme.AskQuantityBackground : _colorScheme.BidQuantityBackground;
                    if (qtyBgColor.A > 0)
                    {
                        _context.AddRectangleToBatch(volumeCellX, y, volumeCellWidth, cellHeight, qtyBgColor);
                    }
                }

                // A threshold highlight replaces the volume bar. Bars at or above
                // HighVolumeThreshold, a 70% share, use the strong color.
                if (!volHighlightColor.HasValue)
                {
                    int barWidth = _settings.ShowVolumeBar && level.VolumePercentage > 0f
                        ? _layoutCalculator.CalculateVolumeBarWidth(level.VolumePercentage, volumeCellWidth)
                        : 0;
                    if (barWidth > 0)
                    {
                        RenderColor barColor = level.VolumePercentage >= HighVolumeThreshold
                            ? (isAsk ? _colorScheme.AskVolumeBarHigh : _colorScheme.BidVolumeBarHigh)
                            : (isAsk ? _colorScheme.AskVolumeBar : _colorScheme.BidVolumeBar);
                        _context.AddRectangleToBatch(volumeCellX, y, barWidth, cellHeight, barColor);
                    }
                }
            }

            if (volHighlightColor.HasValue)
            {
                _context.AddRectangleToBatch(volumeCellX, y, volumeCellWidth, cellHeight, volHighlightColor.Value);
                if (_volumeHighlight.HighlightFullRow)
                    _context.AddRectangleToBatch(priceCellX, y, priceCellWidth, cellHeight, volHighlightColor.Value);
            }

            // Rows with own orders are tinted by side. On empty rows only the price cell is
            // tinted, since no volume cell is drawn there.
            if (_pricesWithActiveOrders.TryGetValue(level.Price, out bool isBidOrder))
            {
                RenderColor highlightColor = isBidOrder
                    ? _colorScheme.OrderRowHighlightBid
                    : _colorScheme.OrderRowHighlightAsk;
                if (!isEmpty)
                {
                    _context.AddRectangleToBatch(volumeCellX, y, volumeCellWidth, cellHeight, highlightColor);
                }
                _context.AddRectangleToBatch(priceCellX, y, priceCellWidth, cellHeight, highlightColor);
            }

            if (isHovered)
            {
                if (!isEmpty)
                {
                    _context.AddRectangleToBatch(volumeCellX, y, volumeCellWidth, cellHeight, _colorScheme.HoverBackground);
                }
                _context.AddRectangleToBatch(priceCellX, y, priceCellWidth, cellHeight, _colorScheme.HoverBackground);
            }
        }

        /// <summary>
        /// Runs after the batch is flushed, so borders and text sit above all fills. Empty rows
        /// show only their price.
        /// </summary>
        private void DrawLevelBordersAndText(
            OrderBookRenderLevel level,
            int y,
            int priceCellX,
            int volumeCellX,
            int priceCellWidth,
            int volumeCellWidth,
            int cellHeight,
            int textYOffset,
            bool isEmpty)
        {
            if (_settings.ShowGrid)
            {
                _context.DrawCellBorders(priceCellX, y, priceCellWidth, cellHeight, _colorScheme.CellBorder, BorderThickness);
            }

            string priceText = GetCachedPriceString(level.Price);
            var priceEntry = GetCachedPriceEntry(level.Price);
            int priceX = priceCellX + CellPadding;
            _context.DrawText(priceText, RenderPosition.FromPoint(priceX, y + textYOffset), _colorScheme.TextPrice, _settings.FontSize);

            if (!isEmpty)
            {
                if (_settings.ShowGrid)
                {
                    _context.DrawCellBorders(volumeCellX, y, volumeCellWidth, cellHeight, _colorScheme.CellBorder, BorderThickness);
                }

                decimal displayQuantity = GetDisplayQuantity(level.Price, level.Quantity);
                string quantityText = GetCachedQuantityString(displayQuantity);
                var quantityEntry = GetCachedQuantityEntry(displayQuantity);
                int volumeX = volumeCellX + CellPadding;
                _context.DrawText(quantityText, RenderPosition.FromPoint(volumeX, y + textYOffset), _colorScheme.TextVolume, _settings.FontSize);
            }
        }

        /// <summary>
        /// Draws a 1 px line across the area on each row whose price, counted in effective steps,
        /// is a multiple of RoundLevelGridStep. Example: step 10 with effective tick 0.5: 105 is
        /// 210 steps and gets a line, 105.5 is 211 and does not. A step of 0 or less disables the
        /// lines. They are batched and drawn before the row fills.
        /// </summary>
        private void DrawRoundLevelGrid()
        {
            int step = _settings.RoundLevelGridStep;
            decimal effectiveTickSize = _cachedTickSize * _priceStepMultiplier;
            if (step <= 0 || effectiveTickSize <= 0m || _priceToRowCenterY.Count == 0)
                return;

            int x = _area.X;
            int width = _area.Width;
            var lineColor = _colorScheme.RoundLevelGridColor;

            _context.BeginRectangleBatch();
            foreach (var kvp in _priceToRowCenterY)
            {
                long priceLevel = (long)Math.Round(kvp.Key / effectiveTickSize);
                if (priceLevel % step == 0)
                    _context.AddRectangleToBatch(x, kvp.Value, width, 1, lineColor);
            }
            _context.FlushRectangleBatch();
        }

        private string GetCachedPriceString(decimal price) => GetCachedPriceEntry(price).Text;
        private string GetCachedQuantityString(decimal quantity) => GetCachedQuantityEntry(quantity).Text;

        /// <summary>
        /// Only marks the cursor as inside, which pauses auto-centering and enables wheel
        /// scrolling; nothing is redrawn.
        /// </summary>
        public void OnMouseEnter()
        {
            _isMouseInside = true;
            _logger?.LogDebug("Mouse entered orderbook area");
        }

        /// <summary>
        /// Clears hover state and redraws at once, so highlights disappear and auto-centering can
        /// resume.
        /// </summary>
        public void OnMouseLeave()
        {
            _isMouseInside = false;
            _hoveredRowIndex = -1;
            _hoveredBadgeIndex = -1;
            _forceRedraw = true;
            Render();
        }

        /// <summary>
        /// Updates badge, TP/SL and row hover in that order and renders only if one of them
        /// changed; returns whether it rendered.
        /// </summary>
        public bool OnMouseMove(int x, int y)
        {
            _mouseX = x;
            _mouseY = y;
            bool needsRedraw = false;

            int prevBadgeIndex = _hoveredBadgeIndex;
            _hoveredBadgeIndex = GetBadgeIndexAtPosition(x, y);
            if (prevBadgeIndex != _hoveredBadgeIndex)
                needsRedraw = true;

            int prevStopTakeType = _hoveredStopTakeType;
            // Covers only TP/SL badges drawn on their own.
            _hoveredStopTakeType = HitTestStopTakeBadgeBody(x, y);
            if (prevStopTakeType != _hoveredStopTakeType)
                needsRedraw = true;

            int prevRowIndex = _hoveredRowIndex;
            _hoveredRowIndex = GetRowIndexAtPosition(y);
            if (prevRowIndex != _hoveredRowIndex)
                needsRedraw = true;

            if (needsRedraw)
            {
                Render();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scrolls in whole rows, with delta in wheel units of 120 per notch. Example: delta 120
        /// with 3 rows per click adds 3 to the offset and brings higher prices into view; delta
        /// -240 subtracts 6; delta 30 gives 90 / 120 = 0 and scrolls nothing. Ignored while the
        /// cursor is outside.
        /// </summary>
        public void OnMouseWheel(int delta)
        {
            if (!_isMouseInside)
                return;

            int stepsPerClick = Math.Max(1, _settings.ScrollRowsPerWheelClick);
            int scrollDelta = (delta * stepsPerClick) / 120;

            _manualScrollOffset += scrollDelta;
            Render();
        }

        public event EventHandler<OrderBookClickEventArgs>? LevelClicked;

        /// <summary>
        /// Resolves a click in priority order: pending placement mode, stop/take placement mode, a
        /// standalone TP/SL cancel, an order badge cancel, a cancel inside an expanded group's
        /// TP/SL, then a plain row click. Only the last raises LevelClicked and returns its args;
        /// pending mode returns args without raising anything, and every other branch returns null.
        /// </summary>
        public OrderBookClickEventArgs? OnMouseClick(int x, int y)
        {
            _logger?.LogDebug("OnMouseClick called: x={X}, y={Y}", x, y);

            // In pending order mode the level under the cursor goes back to the caller without
            // raising events; a click off the rows gives null.
            if (_isPendingOrderPlacementMode)
            {
                int rowIndex = GetRowIndexAtPosition(y);
                _logger?.LogInformation("[PENDING_ORDER] V-mode click: x={X}, y={Y}, rowIndex={RowIndex}", x, y, rowIndex);
                var (level, _) = GetLevelAtRowIndex(rowIndex);
                if (level != null)
                {
                    var price = level.Value.Price;
                    _logger?.LogInformation("[PENDING_ORDER] V-mode: Клик по цене {Price}, qty={Qty}, side={Side}",
                        price, level.Value.Quantity, level.Value.Side);
                    return new OrderBookClickEventArgs(price, level.Value.Quantity, level.Value.Side, x, y, OrderBookClickArea.Price);
                }
                else
                {
                    _logger?.LogWarning("[PENDING_ORDER] V-mode: Клик в пустую область (rowIndex={RowIndex}, нет уровня)", rowIndex);
                }
                return null;
            }

            // Placement picks TP or SL by which side of the reference price was clicked, using the
            // current price if known and the entry price otherwise. Long with reference 100:
            // clicking 101 sets TP and 99 sets SL; for a short it is reversed. A click on the
            // reference row does nothing.
            if (_isStopTakePlacementMode)
            {
                int rowIndex = GetRowIndexAtPosition(y);
                var (level, _) = GetLevelAtRowIndex(rowIndex);
                if (level != null && _stopTakeLineInfo.HasValue && _stopTakeLineInfo.Value.EntryPrice.HasValue)
                {
                    decimal clickedPrice = level.Value.Price;
                    decimal referencePrice = _stopTakeLineInfo.Value.CurrentPrice ?? _stopTakeLineInfo.Value.EntryPrice.Value;
                    if (clickedPrice != referencePrice)
                    {
                        bool isLong = _stopTakeLineInfo.Value.IsLong;
                        var stopTakeType = (isLong && clickedPrice > referencePrice) || (!isLong && clickedPrice < referencePrice)
                            ? StopTakeLineType.TakeProfit
                            : StopTakeLineType.StopLoss;
                        _logger?.LogInformation("[STOP_TAKE] Z-mode: Клик на {Type} по цене {Price}", stopTakeType, clickedPrice);
                        StopTakeButtonClicked?.Invoke(this, new StopTakeButtonClickEventArgs(
                            stopTakeType, StopTakeButtonAction.Set, clickedPrice));
                    }
                }
                return null;
            }

            var stopTakeClick = GetStopTakeClickAtPosition(x, y);
            if (stopTakeClick != null)
            {
                _logger?.LogInformation("[STOP_TAKE] Рендер: Клик на кнопку {Action} {Type}, цена={Price}",
                    stopTakeClick.Action, stopTakeClick.Type, stopTakeClick.Price);
                StopTakeButtonClicked?.Invoke(this, stopTakeClick);
                return null;
            }

            _logger?.LogInformation("[CLICK] x={X}, y={Y}, hovIdx={HovIdx}, badges={Cnt}", x, y, _hoveredBadgeIndex, _orderBadges.Count);
            // A cancel needs the badge hovered at the last mouse move; the cross area is then
            // checked against that badge's current layout.
            if (_hoveredBadgeIndex >= 0 && IsCancelButtonClick(x, y, _hoveredBadgeIndex))
            {
                var badge = _orderBadges[_hoveredBadgeIndex];
                _logger?.LogInformation("Badge cancel clicked: OrderId={OrderId}, Price={Price}", badge.OrderId, badge.Price);
                BadgeCancelClicked?.Invoke(this, new OrderBadgeCancelClickEventArgs(badge.OrderId, badge.ClientOrderId, _symbol, badge.Price, badge.MergedOrderIds));
                return null;
            }

            _logger?.LogInformation("[CLICK] checking expanded ST cancel...");
            var expandedStopTakeClick = GetExpandedStopTakeCancelClick(x, y);
            _logger?.LogInformation("[CLICK] expandedStopTakeClick={Result}", expandedStopTakeClick != null ? $"{expandedStopTakeClick.Type}:{expandedStopTakeClick.Action}" : "null");
            if (expandedStopTakeClick != null)
            {
                _logger?.LogInformation("[STOP_TAKE] Раскрытая группа: клик Cancel {Type}, цена={Price}",
                    expandedStopTakeClick.Type, expandedStopTakeClick.Price);
                StopTakeButtonClicked?.Invoke(this, expandedStopTakeClick);
                return null;
            }

            if (_currentData == null)
            {
                _logger?.LogWarning("OnMouseClick: _currentData is null");
                return null;
            }

            int clickedRowIndex = GetRowIndexAtPosition(y);
            _logger?.LogDebug("OnMouseClick: rowIndex={RowIndex}", clickedRowIndex);
            if (clickedRowIndex < 0)
            {
                _logger?.LogWarning("OnMouseClick: rowIndex is negative");
                return null;
            }

            var (foundLevel, side) = GetLevelAtRowIndex(clickedRowIndex);

            if (!foundLevel.HasValue)
            {
                _logger?.LogWarning("OnMouseClick: level is null for rowIndex={RowIndex}", clickedRowIndex);
                return null;
            }

            _logger?.LogInformation("OrderBook clicked: {Side} Price={Price}, Quantity={Quantity}",
                side, foundLevel.Value.Price, foundLevel.Value.Quantity);

            var clickArea = DetermineClickArea(x);
            var eventArgs = new OrderBookClickEventArgs(foundLevel.Value.Price, foundLevel.Value.Quantity, foundLevel.Value.Side, x, y, clickArea);

            LevelClicked?.Invoke(this, eventArgs);

            return eventArgs;
        }

        /// <summary>
        /// Maps x to a column using the measured widths laid out right to left: price cell, gap,
        /// volume cell, and anything further left counts as the volume indicator area.
        /// </summary>
        private OrderBookClickArea DetermineClickArea(int x)
        {
            int priceCellX = _area.X + _area.Width - _priceCellWidth - RightPadding;
            int volumeCellX = priceCellX - EffectiveCellGap - _volumeCellWidth;

            if (x >= priceCellX && x < priceCellX + _priceCellWidth)
                return OrderBookClickArea.Price;

            if (x >= volumeCellX && x < volumeCellX + _volumeCellWidth)
                return OrderBookClickArea.Quantity;

            if (x < volumeCellX && x >= 0)
                return OrderBookClickArea.VolumeIndicator;

            return OrderBookClickArea.None;
        }

        /// <summary>
        /// Converts y to a row index. Example: top strip 18, rows 18, y 40 gives (40 − 18) / 18 =
        /// 1. A y inside either strip or outside the area gives -1.
        /// </summary>
        private int GetRowIndexAtPosition(int y)
        {
            int innerTop = _topStripHeight;
            int innerBottom = _area.Height - _bottomStripHeight;

            if (y < innerTop || y >= innerBottom)
                return -1;

            return (y - innerTop) / _settings.RowHeight;
        }

        /// <summary>
        /// Returns the row from the last frame, including empty placeholder rows with zero
        /// quantity, and its side as text; null outside the rows or before any data.
        /// </summary>
        private (OrderBookRenderLevel? level, string side) GetLevelAtRowIndex(int rowIndex)
        {
            if (_currentData == null || rowIndex < 0 || rowIndex >= _unifiedBuffer.Count)
                return (null, "");

            var level = _unifiedBuffer[rowIndex];
            string side = level.Side == OrderBookSide.Ask ? "Ask" : "Bid";
            return (level, side);
        }

        public void UpdateColorScheme(OrderBookColorScheme colorScheme)
        {
            _colorScheme = colorScheme;
            _logger?.LogDebug("OrderBookRenderer color scheme updated");

            if (_currentData != null)
            {
                Render();
            }
        }

        /// <summary>
        /// Replaces the data with an empty snapshot and redraws; if an anchor is already set, the
        /// ladder still shows empty rows around it.
        /// </summary>
        public void Clear()
        {
            _currentData = OrderBookRenderData.Empty();
            Render();
        }

        /// <summary>
        /// Returns row tops, not centers, for the aggregated best prices; a price not on a visible
        /// row gives null. The tuple puts the bid first.
        /// </summary>
        public (int? BestBidY, int? BestAskY, int RowHeight) GetBestPriceRowPositions()
        {
            if (_currentData == null || _priceToRowCenterY.Count == 0)
            {
                return (null, null, _settings.RowHeight);
            }

            var halfRow = _settings.RowHeight / 2;

            int? bestAskRowTop = null;
            if (_aggregatedBestAskPrice.HasValue && _priceToRowCenterY.TryGetValue(_aggregatedBestAskPrice.Value, out var bestAskCenterY))
            {
                bestAskRowTop = bestAskCenterY - halfRow;
            }

            int? bestBidRowTop = null;
            if (_aggregatedBestBidPrice.HasValue && _priceToRowCenterY.TryGetValue(_aggregatedBestBidPrice.Value, out var bestBidCenterY))
            {
                bestBidRowTop = bestBidCenterY - halfRow;
            }

            return (bestBidRowTop, bestAskRowTop, _settings.RowHeight);
        }

        /// <summary>
        /// Sum of the measured column widths, the gap, the right padding and MinWidthMargin.
        /// Example: 62 + 45 + 1 + 20 + 2 = 130.
        /// </summary>
        public int GetRequiredMinWidth()
        {
            return _priceCellWidth + _volumeCellWidth + EffectiveCellGap + RightPadding + MinWidthMargin;
        }

        /// <summary>
        /// Scroll offset in pixels: 3 rows of height 18 give 54.
        /// </summary>
        public int GetScrollOffsetPixels() => _manualScrollOffset * _settings.RowHeight;

        /// <summary>
        /// Anchors on the rounded mid of the last frame's best prices, falling back to raw snapshot
        /// prices. Scroll is reset and the frame redrawn even when no mid price is available.
        /// </summary>
        public void CenterOnSpread()
        {
            decimal effectiveTickSize = _cachedTickSize * _priceStepMultiplier;

            _logger?.LogInformation(
                "[HOTKEY DEBUG] OrderBookRenderer.CenterOnSpread: effectiveTickSize={EffTickSize} (cachedTickSize={CachedTickSize} * multiplier={Multiplier}), bestAsk={BestAsk}, bestBid={BestBid}, anchorBefore={Anchor}, scrollOffsetBefore={ScrollOffset}",
                effectiveTickSize, _cachedTickSize, _priceStepMultiplier,
                _aggregatedBestAskPrice, _aggregatedBestBidPrice,
                _anchorPrice, _manualScrollOffset);

            if (effectiveTickSize <= 0)
            {
                _logger?.LogWarning("[HOTKEY DEBUG] OrderBookRenderer.CenterOnSpread: effectiveTickSize <= 0, aborting");
                return;
            }

            var bestAsk = _aggregatedBestAskPrice;
            var bestBid = _aggregatedBestBidPrice;

            if (!bestAsk.HasValue || !bestBid.HasValue)
            {
                if (_currentData != null)
                {
                    if (!bestAsk.HasValue && _currentData.Asks.Count > 0)
                        bestAsk = _currentData.Asks[^1].Price;
                    if (!bestBid.HasValue && _currentData.Bids.Count > 0)
                        bestBid = _currentData.Bids[0].Price;
                }
            }

            if (bestAsk.HasValue && bestBid.HasValue)
            {
                decimal midPrice = (bestAsk.Value + bestBid.Value) / 2m;
                _anchorPrice = Math.Round(midPrice / effectiveTickSize) * effectiveTickSize;
                _anchorInitialized = true;
                _logger?.LogInformation(
                    "[HOTKEY DEBUG] OrderBookRenderer.CenterOnSpread: midPrice={MidPrice}, newAnchor={Anchor}",
                    midPrice, _anchorPrice);
            }
            else
            {
                _logger?.LogWarning("[HOTKEY DEBUG] OrderBookRenderer.CenterOnSpread: best prices not available, skipping anchor recalc");
            }

            _manualScrollOffset = 0;
            _forceRedraw = true;
            Render();
            _logger?.LogInformation(
                "[HOTKEY DEBUG] OrderBookRenderer.CenterOnSpread: Render() called, forceRedraw=true");
        }

        /// <summary>
        /// Anchors the middle row on the price rounded to the step and redraws. Example: 123.456
        /// with step 0.1 is 1234.56 steps, which rounds to 1235, giving 123.5.
        /// </summary>
        public void CenterOnPrice(decimal price)
        {
            decimal effectiveTickSize = _cachedTickSize * _priceStepMultiplier;
            if (effectiveTickSize <= 0)
                return;

            _anchorPrice = Math.Round(price / effectiveTickSize) * effectiveTickSize;
            _anchorInitialized = true;
            _manualScrollOffset = 0;
            _forceRedraw = true;

            _logger?.LogInformation(
                "OrderBookRenderer.CenterOnPrice: targetPrice={Price}, newAnchor={Anchor}",
                price, _anchorPrice);

            Render();
        }

        /// <summary>
        /// Tests y only; a strip of height 0 never matches.
        /// </summary>
        public bool IsHoveringStrip(int x, int y)
        {
            if (_topStripHeight > 0 && y >= 0 && y < _topStripHeight)
                return true;
            if (_bottomStripHeight > 0 && y >= (_area.Height - _bottomStripHeight) && y < _area.Height)
                return true;
            return false;
        }

        /// <summary>
        /// A click in a non-empty strip centers the ladder on the chip under the cursor, or on a
        /// fallback chip, and reports the click as handled.
        /// </summary>
        public bool TryHandleStripClick(int x, int y)
        {
            if (_topStripHeight > 0 && y >= 0 && y < _topStripHeight && _topStripItems.Count > 0)
            {
                decimal price = ResolveStripClickPrice(x, _topStripItems, isTopStrip: true);
                CenterOnPrice(price);
                return true;
            }
            int bottomTop = _area.Height - _bottomStripHeight;
            if (_bottomStripHeight > 0 && y >= bottomTop && y < _area.Height && _bottomStripItems.Count > 0)
            {
                decimal price = ResolveStripClickPrice(x, _bottomStripItems, isTopStrip: false);
                CenterOnPrice(price);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Repeats DrawSingleStrip's layout to find the chip under x. Chips are placed right to
        /// left from the right edge, last item first; when not all fit, a +N indicator reserves
        /// space on the left. A chip hit returns that chip's price, an indicator hit returns the
        /// first item, and any other x returns the last item.
        /// </summary>
        private decimal ResolveStripClickPrice(int mouseX, List<StripItem> items, bool isTopStrip)
        {
            const int stripTextPadding = 2;
            const int stripLabelPadding = 4;
            int itemFontSize = _settings.FontSize - 1;
            int rightEdge = _area.X + _area.Width - 1;
            // The left limit clears the chevron: margin 4, arrow 8, label padding 4.
            int leftLimit = _area.X + StripArrowMargin + 8 + stripLabelPadding;

            int droppedCount = CountFittingChips(items, itemFontSize, leftLimit, rightEdge);
            int missing = items.Count - droppedCount;

            int chipsLeftLimit = leftLimit;
            int indicatorEndX = -1;

            // Reserving space for the indicator can push out more chips, so the fit is counted
            // again and the label widened if needed.
            if (missing > 0)
            {
                string indicatorLabel = "+" + missing.ToString();
                int indicatorChipWidth = _context.MeasureText(indicatorLabel, itemFontSize).Width + stripLabelPadding;
                chipsLeftLimit = leftLimit + indicatorChipWidth + stripTextPadding;

                int repeatCount = CountFittingChips(items, itemFontSize, chipsLeftLimit, rightEdge);
                int repeatMissing = items.Count - repeatCount;
                if (repeatMissing > 0)
                {
                    indicatorLabel = "+" + repeatMissing.ToString();
                    int w = _context.MeasureText(indicatorLabel, itemFontSize).Width + stripLabelPadding;
                    indicatorChipWidth = Math.Max(indicatorChipWidth, w);
                    chipsLeftLimit = leftLimit + indicatorChipWidth + stripTextPadding;
                    indicatorEndX = leftLimit + indicatorChipWidth;
                }
            }

            int cursor = rightEdge;

            for (int i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                int labelW = _context.MeasureText(item.Label, itemFontSize).Width + stripLabelPadding;
                int chipX = cursor - labelW;
                if (chipX < chipsLeftLimit)
                    break;

                if (mouseX >= chipX && mouseX < chipX + labelW)
                    return item.Price;

                cursor = chipX - stripTextPadding;
            }

            // Items are sorted so the first is farthest from the visible rows, and the indicator
            // jumps there.
            if (indicatorEndX >= 0 && mouseX >= leftLimit && mouseX < indicatorEndX)
                return items[0].Price;

            // Otherwise the last item, the one nearest the visible rows, is used.
            return items[^1].Price;
        }

        /// <summary>
        /// An exact match returns the row center if it lies within the area; other prices snap to
        /// the nearest visible row, or give null.
        /// </summary>
        public int? GetYForPrice(decimal price, bool isBidSide)
        {
            if (_priceToRowCenterY.Count == 0)
                return null;

            if (_priceToRowCenterY.TryGetValue(price, out var y))
            {
                return y >= 0 && y < _area.Height ? y : null;
            }

            return FindNearestVisiblePriceY(price);
        }

        /// <summary>
        /// For badge placement: exact rows skip the area check, prices between rows snap to the
        /// nearest row, and with pinToEdge, prices beyond the visible range stick to the top or
        /// bottom row.
        /// </summary>
        private int? GetBadgeCenterY(decimal price, bool pinToEdge = false)
        {
            if (_priceToRowCenterY.TryGetValue(price, out var y))
                return y;

            return FindNearestVisiblePriceY(price, pinToEdge);
        }

        /// <summary>
        /// Scans the map for the nearest row and the visible price range. A price outside that
        /// range gives null unless pinToEdge is set, in which case the nearest Y is clamped into
        /// [half row, Height − half row]. Inside the range the nearest row wins: with rows at 100.0
        /// and 100.1, the price 100.04 lands on 100.0.
        /// </summary>
        private int? FindNearestVisiblePriceY(decimal price, bool pinToEdge = false)
        {
            if (_priceToRowCenterY.Count == 0)
                return null;

            decimal minPrice = decimal.MaxValue;
            decimal maxPrice = decimal.MinValue;
            decimal nearestDiff = decimal.MaxValue;
            int nearestY = 0;

            foreach (var kvp in _priceToRowCenterY)
            {
                if (kvp.Key < minPrice) minPrice = kvp.Key;
                if (kvp.Key > maxPrice) maxPrice = kvp.Key;
                decimal diff = Math.Abs(kvp.Key - price);
                if (diff < nearestDiff)
                {
                    nearestDiff = diff;
                    nearestY = kvp.Value;
                }
            }

            if (price < minPrice || price > maxPrice)
            {
                if (pinToEdge)
                {
                    int halfRow = _settings.RowHeight / 2;
                    return Math.Max(halfRow, Math.Min(nearestY, _area.Height - halfRow));
                }
                return null;
            }

            if (pinToEdge)
            {
                int halfRow = _settings.RowHeight / 2;
                return Math.Max(halfRow, Math.Min(nearestY, _area.Height - halfRow));
            }

            return nearestY >= 0 && nearestY < _area.Height ? nearestY : null;
        }

        public event Action<RulerDisplayData?>? RulerDisplayDataChanged;

        /// <summary>
        /// Builds the hover ruler for the hovered row, measured from the spread edge on its side:
        /// the best ask for prices at or above it, the best bid otherwise. Listeners get null
        /// whenever the ruler should hide: cursor outside or off the rows, a placement or ruler
        /// mode active, a side missing, the hovered row equal to the reference, or every part
        /// switched off.
        /// </summary>
        private void EmitRulerDisplayData()
        {
            if (!_isMouseInside
                || _hoveredRowIndex < 0
                || _isStopTakePlacementMode
                || _isPendingOrderPlacementMode
                || _isRulerMeasurementMode)
            {
                RulerDisplayDataChanged?.Invoke(null);
                return;
            }

            if (!_aggregatedBestAskPrice.HasValue || !_aggregatedBestBidPrice.HasValue)
            {
                RulerDisplayDataChanged?.Invoke(null);
                return;
            }

            var (level, _) = GetLevelAtRowIndex(_hoveredRowIndex);
            if (!level.HasValue)
            {
                RulerDisplayDataChanged?.Invoke(null);
                return;
            }

            decimal hoveredPrice = level.Value.Price;
            decimal bestAsk = _aggregatedBestAskPrice.Value;
            decimal bestBid = _aggregatedBestBidPrice.Value;
            decimal spreadReference = hoveredPrice >= bestAsk ? bestAsk : bestBid;
            decimal priceDiff = Math.Abs(hoveredPrice - spreadReference);

            if (priceDiff == 0m)
            {
                RulerDisplayDataChanged?.Invoke(null);
                return;
            }

            // Example: best ask 100.5, step 0.1, hover 101.0: the difference is 0.5, which is 5
            // ticks and 0.4975%, shown as 0.50%. Percent gets three decimals below 0.01%, two
            // below 1% and one from there up.
            decimal effectiveTickSize = _cachedTickSize * _priceStepMultiplier;
            int ticks = effectiveTickSize > 0m ? (int)Math.Round(priceDiff / effectiveTickSize) : 0;
            decimal percent = spreadReference > 0m ? (priceDiff / spreadReference) * 100m : 0m;

            decimal volumeNeeded = 0m;
            decimal? pnlValue = null;
            int pnlCountedRows = 0;
            decimal? volumeSum = null;

            string? pointsText = _hoverRulerShowTicks ? $"{ticks} п" : null;
            string? percentText = _hoverRulerShowPercent
                ? (percent < 0.01m ? $"{percent:F3}%" : percent < 1m ? $"{percent:F2}%" : $"{percent:F1}%")
                : null;
            string? pnlText = null;
            // PnL is the price difference times the entry volume in base units at the reference
            // price. Example: quote volume 1000 at 100.5 is about 9.95 base, and times 0.5 gives
            // about 4.98.
            if (_hoverRulerShowPnl)
            {
                decimal volumeBase = ComputeEntryVolumeBase(spreadReference);
                volumeNeeded = volumeBase;
                if (volumeBase > 0m)
                {
                    decimal pnl0 = priceDiff * volumeBase;
                    pnlValue = pnl0;
                    pnlText = "PnL " + FormatRulerMoney(pnl0);
                }
                else
                {
                    pnlText = "PnL —";
                }
            }

            string? volumeSumText = null;
            // Sums aggregated volume between the hovered and reference prices, both ends included.
            if (_hoverRulerShowVolumeSum)
            {
                decimal minPrice = Math.Min(hoveredPrice, spreadReference);
                decimal maxPrice = Math.Max(hoveredPrice, spreadReference);
                decimal sum = SumVolumeInPriceRange(minPrice, maxPrice, out int rowsInRange);
                volumeSum = sum;
                pnlCountedRows = rowsInRange;
                volumeSumText = FormatRulerMoney(sum);
            }

            if (pointsText == null && percentText == null && pnlText == null && volumeSumText == null)
            {
                RulerDisplayDataChanged?.Invoke(null);
                return;
            }

            int rowTop = _topStripHeight + (_hoveredRowIndex * _settings.RowHeight);

            // Logs the 1st, 51st, 101st and so on call while PnL or the sum is shown.
            _hoverRulerDiagCounter++;
            if (_hoverRulerDiagCounter % 50 == 1 && (_hoverRulerShowPnl || _hoverRulerShowVolumeSum))
            {
                _logger?.LogInformation(
                    "[HoverRuler] hover={Hover} ref={Ref} side={Side} diff={Diff} points={Points} percent={Percent} entryVolSelector={EntrySel} entryVolIsQuote={EntryIsQuote} entryVolBase={EntryBase} pnl={Pnl} sumRows={SumRows} sum={Sum} quoteMode={QuoteMode}",
                    hoveredPrice, spreadReference, hoveredPrice >= bestAsk ? "above" : "below",
                    priceDiff, ticks, percent.ToString("F4"), _rulerEntryVolume, _rulerEntryVolumeIsQuote,
                    volumeNeeded, pnlValue?.ToString("F4") ?? "—", pnlCountedRows,
                    volumeSum?.ToString("F4") ?? "—", _quoteVolumeMode);
            }

            RulerDisplayDataChanged?.Invoke(new RulerDisplayData
            {
                PointsText = pointsText,
                PercentText = percentText,
                PnlText = pnlText,
                VolumeSumText = volumeSumText,
                RowCenterY = rowTop + (_settings.RowHeight / 2),
                RowHeight = _settings.RowHeight,
            });
        }

        /// <summary>
        /// Fires only when the value differs from the last one sent.
        /// </summary>
        private void NotifyMinWidthChangedIfNeeded()
        {
            var requiredWidth = GetRequiredMinWidth();
            if (requiredWidth != _lastReportedMinWidth)
            {
                _lastReportedMinWidth = requiredWidth;
                MinWidthChanged?.Invoke(requiredWidth);
            }
        }

        /// <summary>
        /// Fires whenever the value is positive, even if unchanged, and records it as sent.
        /// </summary>
        private void ForceNotifyMinWidth()
        {
            var requiredWidth = GetRequiredMinWidth();
            if (requiredWidth > 0)
            {
                _lastReportedMinWidth = requiredWidth;
                MinWidthChanged?.Invoke(requiredWidth);
            }
        }

        /// <summary>
        /// Takes effect on the next Render, which derives the price range.
        /// </summary>
        public void UpdatePositionHighlight(PositionHighlightInfo? highlightInfo)
        {
            _positionHighlightInfo = highlightInfo;
            _forceRedraw = true;
        }

        /// <summary>
        /// TP/SL lines change what is drawn and can change the required width, so the host is told
        /// if the minimum moved; drawing waits for the next Render.
        /// </summary>
        public void UpdateStopTakeLines(StopTakeLineInfo? lineInfo)
        {
            _stopTakeLineInfo = lineInfo;
            _forceRedraw = true;
            _logger?.LogInformation(
                "[BADGE MARGIN] UpdateStopTakeLines: hasInfo={HasInfo}, tp={HasTP}, sl={HasSL}, rightPadding={RightPadding}, minWidth={MinWidth}, areaWidth={AreaWidth}",
                lineInfo.HasValue, lineInfo?.TakeProfitPrice.HasValue ?? false, lineInfo?.StopLossPrice.HasValue ?? false, RightPadding, GetRequiredMinWidth(), _area.Width);
            NotifyMinWidthChangedIfNeeded();
        }

        /// <summary>
        /// Stores the given reference; auto-centering reads it on each frame.
        /// </summary>
        public void UpdateLevelPrices(IReadOnlyList<decimal> levelPrices)
        {
            _levelPrices = levelPrices;
        }

        public void SetStopTakePlacementMode(bool active)
        {
            _isStopTakePlacementMode = active;
            _forceRedraw = true;
        }

        public void SetPendingOrderPlacementMode(bool active)
        {
            _logger?.LogInformation("[PENDING_ORDER] Renderer.SetPendingOrderPlacementMode: {Active} (было {Previous})", active, _isPendingOrderPlacementMode);
            _isPendingOrderPlacementMode = active;
            _forceRedraw = true;
        }

        /// <summary>
        /// Leaving ruler mode also drops the anchor and the cached text.
        /// </summary>
        public void SetRulerMeasurementMode(bool active)
        {
            _isRulerMeasurementMode = active;
            if (!active)
            {
                _rulerAnchorPrice = null;
                _cachedRulerText = null;
            }
            _forceRedraw = true;
        }

        public void SetRulerAnchor(decimal anchorPrice)
        {
            _rulerAnchorPrice = anchorPrice;
            _cachedRulerText = null;
            _forceRedraw = true;
        }

        public void ClearRulerAnchor()
        {
            _rulerAnchorPrice = null;
            _cachedRulerText = null;
            _forceRedraw = true;
        }

        public decimal? GetHoveredPrice()
        {
            if (_hoveredRowIndex < 0)
                return null;
            var (level, _) = GetLevelAtRowIndex(_hoveredRowIndex);
            return level?.Price;
        }

        /// <summary>
        /// True only while the hovered badge is a Regular or PendingStop order, the kinds
        /// StartBadgeDrag accepts.
        /// </summary>
        public bool IsHoveringBadge => _hoveredBadgeIndex >= 0
            && _hoveredBadgeIndex < _orderBadges.Count
            && IsDraggableKind(_orderBadges[_hoveredBadgeIndex].Kind);

        /// <summary>
        /// Uses the last mouse position recorded by OnMouseMove.
        /// </summary>
        public bool IsHoveringBadgeCancelX => _hoveredBadgeIndex >= 0
            && _hoveredBadgeIndex < _orderBadges.Count
            && IsCancelButtonClick(_mouseX, _mouseY, _hoveredBadgeIndex);

        private static bool IsDraggableKind(ActiveOrderKind kind)
            => kind == ActiveOrderKind.Regular || kind == ActiveOrderKind.PendingStop;

        public void SetClosePositionLimitMode(bool active)
        {
            _isClosePositionLimitMode = active;
            _forceRedraw = true;
        }

        /// <summary>
        /// Only Regular and PendingStop badges can be dragged. TP/SL kinds return false so the caller can
        /// fall back to other handling.
        /// </summary>
        public bool StartBadgeDrag(int x, int y)
        {
            if (_orderBadges.Count == 0) return false;
            int badgeIndex = GetBadgeIndexAtPosition(x, y);
            if (badgeIndex < 0) return false;
            if (!IsDraggableKind(_orderBadges[badgeIndex].Kind)) return false;

            // The drag starts at the badge's own price; UpdateBadgeDrag then moves the target row
            // by row.
            _dragBadgeIndex = badgeIndex;
            _dragCurrentY = y;
            _dragTargetPrice = _orderBadges[badgeIndex].Price;
            _forceRedraw = true;
            return true;
        }

        /// <summary>
        /// Follows the cursor; outside the rows, the last target price stays.
        /// </summary>
        public bool UpdateBadgeDrag(int x, int y)
        {
            if (_dragBadgeIndex < 0) return false;
            _dragCurrentY = y;

            var targetRowIndex = GetRowIndexAtPosition(y);
            var (level, _) = GetLevelAtRowIndex(targetRowIndex);
            if (level.HasValue)
                _dragTargetPrice = level.Value.Price;
            _forceRedraw = true;
            return true;
        }

        /// <summary>
        /// Finishes the drag on the row under y. No row, an unchanged price, or an index no longer
        /// valid in the current badge list ends the drag with null. Otherwise the drag state is
        /// cleared before OrderMoveRequested fires, and the same args are returned.
        /// </summary>
        public OrderMoveRequestedEventArgs? EndBadgeDrag(int x, int y)
        {
            if (_dragBadgeIndex < 0 || _dragBadgeIndex >= _orderBadges.Count)
            {
                CancelBadgeDrag();
                return null;
            }

            var badge = _orderBadges[_dragBadgeIndex];
            var targetRowIndex = GetRowIndexAtPosition(y);
            var (level, _) = GetLevelAtRowIndex(targetRowIndex);
            decimal newPrice;

            if (level.HasValue)
            {
                newPrice = level.Value.Price;
            }
            else
            {
                CancelBadgeDrag();
                return null;
            }

            if (newPrice == badge.Price)
            {
                CancelBadgeDrag();
                return null;
            }

            var moveArgs = new OrderMoveRequestedEventArgs(
                badge.OrderId, badge.ClientOrderId, _symbol,
                badge.Price, newPrice, badge.Quantity,
                badge.DisplayQuantity, badge.IsQuoteMode, badge.IsBuy, badge.Kind);

            CancelBadgeDrag();
            OrderMoveRequested?.Invoke(this, moveArgs);
            return moveArgs;
        }

        public void CancelBadgeDrag()
        {
            _dragBadgeIndex = -1;
            _forceRedraw = true;
        }

        public event EventHandler<StopTakeMoveRequestedEventArgs>? StopTakeMoveRequested;

        public bool IsStopTakeDragActive => _dragStopTakeType >= 0;
        public bool IsHoveringStopTakeBadge => _hoveredStopTakeType >= 0;

        /// <summary>
        /// Starts dragging the TP or SL badge whose label part is under the cursor; a non-positive
        /// price refuses the drag.
        /// </summary>
        public bool StartStopTakeBadgeDrag(int x, int y)
        {
            if (!_stopTakeLineInfo.HasValue) return false;
            var lineInfo = _stopTakeLineInfo.Value;

            int hitType = HitTestStopTakeBadgeBody(x, y);
            if (hitType < 0) return false;

            // The ! reads rely on HitTestStopTakeBadgeBody returning 0 or 1 only for a price that
            // has a value.
            decimal price = hitType == 0
                ? lineInfo.TakeProfitPrice!.Value
                : lineInfo.StopLossPrice!.Value;

            if (price <= 0) return false;

            _dragStopTakeType = hitType;
            _dragStopTakeFromPrice = price;
            _dragStopTakeTargetPrice = price;
            _dragStopTakeCurrentY = y;
            _forceRedraw = true;
            return true;
        }

        public bool UpdateStopTakeBadgeDrag(int x, int y)
        {
            if (_dragStopTakeType < 0) return false;
            _dragStopTakeCurrentY = y;

            var targetRowIndex = GetRowIndexAtPosition(y);
            var (level, _) = GetLevelAtRowIndex(targetRowIndex);
            if (level.HasValue)
                _dragStopTakeTargetPrice = level.Value.Price;
            _forceRedraw = true;
            return true;
        }

        /// <summary>
        /// Ends the TP/SL drag. The state is cleared first, then a move is reported only when a row
        /// was hit and its price differs from the starting price.
        /// </summary>
        public StopTakeMoveRequestedEventArgs? EndStopTakeBadgeDrag(int x, int y)
        {
            if (_dragStopTakeType < 0) return null;

            var targetRowIndex = GetRowIndexAtPosition(y);
            var (level, _) = GetLevelAtRowIndex(targetRowIndex);
            decimal? newPrice = level?.Price;
            int type = _dragStopTakeType;
            decimal fromPrice = _dragStopTakeFromPrice;

            CancelStopTakeBadgeDrag();

            if (!newPrice.HasValue || newPrice.Value == fromPrice)
                return null;

            var args = new StopTakeMoveRequestedEventArgs(
                type == 0 ? StopTakeLineType.TakeProfit : StopTakeLineType.StopLoss,
                fromPrice,
                newPrice.Value);

            StopTakeMoveRequested?.Invoke(this, args);
            return args;
        }

        public void CancelStopTakeBadgeDrag()
        {
            _dragStopTakeType = -1;
            _forceRedraw = true;
        }

        /// <summary>
        /// Returns 0 for take profit, 1 for stop loss and -1 for neither; TP is tested first when
        /// both overlap.
        /// </summary>
        private int HitTestStopTakeBadgeBody(int x, int y)
        {
            if (!_stopTakeLineInfo.HasValue) return -1;
            var lineInfo = _stopTakeLineInfo.Value;

            if (lineInfo.TakeProfitPrice.HasValue)
            {
                if (IsHitOnStopTakeBadgeBody(x, y, lineInfo.TakeProfitPrice.Value, StopTakeLineType.TakeProfit))
                    return 0;
            }
            if (lineInfo.StopLossPrice.HasValue)
            {
                if (IsHitOnStopTakeBadgeBody(x, y, lineInfo.StopLossPrice.Value, StopTakeLineType.StopLoss))
                    return 1;
            }
            return -1;
        }

        /// <summary>
        /// Matches only the label part of a standalone TP/SL badge, left of its cancel section.
        /// Rows with order badges show TP/SL inside the badge group instead, so they never match
        /// here.
        /// </summary>
        private bool IsHitOnStopTakeBadgeBody(int x, int y, decimal price, StopTakeLineType type)
        {
            var centerYNullable = GetBadgeCenterY(price);
            if (!centerYNullable.HasValue) return false;
            int centerY = centerYNullable.Value;

            if (HasOrderBadgesAtRow(centerY)) return false;

            string label = type == StopTakeLineType.TakeProfit ? "TP" : "SL";
            int labelWidth = _context.MeasureText(label, _settings.FontSize - 1).Width + BadgePadding * 2;
            int totalWidth = labelWidth + CancelSectionWidth;
            int badgeX = ComputeBadgeStartX(totalWidth);
            int badgeHeight = _settings.RowHeight + BadgeGap * 2;
            int badgeY = centerY - badgeHeight / 2;
            int labelEndX = badgeX + labelWidth;

            return x >= badgeX && x < labelEndX && y >= badgeY && y < badgeY + badgeHeight;
        }

        /// <summary>
        /// Finds the price range between entry and the price the position is compared against: the
        /// best bid for longs, the best ask for shorts. Example: a long entered at 100 with best
        /// bid 101 tints 100 to 101 as profit; a short at 100 with best ask 101 tints it as loss.
        /// There is no highlight without an entry price, without that best price, or when the two
        /// are equal.
        /// </summary>
        private void ComputePositionHighlight()
        {
            _hasPositionHighlight = false;
            if (!_positionHighlightInfo.HasValue)
                return;

            var hi = _positionHighlightInfo.Value;
            var entryPrice = hi.EntryPrice;
            if (entryPrice <= 0)
                return;

            decimal? currentBestPrice = hi.IsLong ? _aggregatedBestBidPrice : _aggregatedBestAskPrice;
            if (!currentBestPrice.HasValue || currentBestPrice.Value <= 0)
                return;

            if (currentBestPrice.Value == entryPrice)
                return;

            _posHighlightMinPrice = Math.Min(entryPrice, currentBestPrice.Value);
            _posHighlightMaxPrice = Math.Max(entryPrice, currentBestPrice.Value);
            _posHighlightIsProfit = hi.IsLong
                ? currentBestPrice.Value > entryPrice
                : currentBestPrice.Value < entryPrice;
            _hasPositionHighlight = true;
        }

        /// <summary>
        /// Replaces the badge list and recomputes per-price tints and width statistics; null counts
        /// as empty. Example: two badges at one price with text widths 30 and 40 give an expanded
        /// width of (30 + 12 + 2) + (40 + 12 + 2) − 2 = 96, and their single extra tail adds 3 px.
        /// </summary>
        public void UpdateOrderBadges(IReadOnlyList<OrderBadge> badges)
        {
            int prevCount = _orderBadges.Count;
            _orderBadges = badges ?? Array.Empty<OrderBadge>();
            _logger?.LogInformation("[BADGE MARGIN] UpdateOrderBadges: count {Previous} → {Current}", prevCount, _orderBadges.Count);

            _maxBadgeWidth = 0;
            _pricesWithActiveOrders.Clear();
            Dictionary<decimal, int>? priceGroupCounts = null;
            for (int i = 0; i < _orderBadges.Count; i++)
            {
                var badge = _orderBadges[i];
                _pricesWithActiveOrders[badge.Price] = badge.IsBuy;
                var badgeText = GetBadgeDisplayText(badge);
                int w = _context.MeasureText(badgeText, _settings.FontSize - 1).Width + BadgePadding * 2;
                if (w > _maxBadgeWidth) _maxBadgeWidth = w;

                // Counts badges per exact price.
                if (priceGroupCounts == null) priceGroupCounts = new Dictionary<decimal, int>(8);
                priceGroupCounts.TryGetValue(badge.Price, out int gc);
                priceGroupCounts[badge.Price] = gc + 1;
            }

            int maxExtraTails = 0;
            int maxExpandedWidth = 0;
            if (priceGroupCounts != null)
            {
                foreach (var kvp in priceGroupCounts)
                {
                    int extraTails = kvp.Value - 1;
                    if (extraTails > maxExtraTails) maxExtraTails = extraTails;

                    int expandedWidth = 0;
                    for (int i = 0; i < _orderBadges.Count; i++)
                    {
                        if (_orderBadges[i].Price == kvp.Key)
                        {
                            string bt = GetBadgeDisplayText(_orderBadges[i]);
                            int bw = _context.MeasureText(bt, _settings.FontSize - 1).Width + BadgePadding * 2;
                            expandedWidth += bw + CancelSectionWidth + BadgeExpandGap;
                        }
                    }
                    // Gaps sit only between badges, so one trailing gap is taken back.
                    if (expandedWidth > 0) expandedWidth -= BadgeExpandGap;
                    if (expandedWidth > maxExpandedWidth) maxExpandedWidth = expandedWidth;
                }
            }
            else if (_orderBadges.Count == 1)
            {
                maxExpandedWidth = _maxBadgeWidth + CancelSectionWidth;
            }

            _maxTailsExtraWidth = maxExtraTails * BadgeTailPeek;
            _maxExpandedGroupWidth = maxExpandedWidth;
            _forceRedraw = true;
            int effectiveRightPadding = RightPadding;
            _logger?.LogInformation(
                "[BADGE MARGIN] UpdateOrderBadges complete: badges={Count}, maxBadgeWidth={MaxBW}, tailsExtra={TailsExtra}, expandedGroup={ExpandedGroup}, rightPadding={RightPadding}, minWidth={MinWidth}, areaWidth={AreaWidth}",
                _orderBadges.Count, _maxBadgeWidth, _maxTailsExtraWidth, _maxExpandedGroupWidth, effectiveRightPadding,
                GetRequiredMinWidth(), _area.Width);
            NotifyMinWidthChangedIfNeeded();
        }

        public void SetSymbol(string symbol)
        {
            _symbol = symbol ?? string.Empty;
        }

        /// <summary>
        /// Groups badges whose row centers lie within half a row of the first ungrouped one, at
        /// most min(count, 16) per group; members beyond that fall into later groups. A lone badge
        /// with no TP/SL on its row is drawn on its own; anything else becomes a group, expanded
        /// while its row is hovered. Badges priced off the visible range are skipped here.
        /// </summary>
        private void DrawOrderBadges()
        {
            if (_orderBadges.Count == 0)
                return;

            int badgeCount = _orderBadges.Count;
            var badgeCenters = new int[badgeCount];
            var badgeValid = new bool[badgeCount];

            for (int i = 0; i < badgeCount; i++)
            {
                var centerY = GetBadgeCenterY(_orderBadges[i].Price);
                if (centerY.HasValue)
                {
                    badgeCenters[i] = centerY.Value;
                    badgeValid[i] = true;
                }
            }

            var processed = new bool[badgeCount];
            // The size of this buffer caps each group at 16 members.
            var groupScratch = new int[Math.Min(badgeCount, 16)];

            for (int b0 = 0; b0 < badgeCount; b0++)
            {
                if (processed[b0] || !badgeValid[b0]) continue;

                int refCenterY = badgeCenters[b0];
                int groupCount = 0;
                for (int bi = b0; bi < badgeCount && groupCount < groupScratch.Length; bi++)
                {
                    if (processed[bi] || !badgeValid[bi]) continue;
                    // Half a row in either direction counts as the same row, so prices between
                    // rows that snap to one row join that row's group.
                    if (Math.Abs(badgeCenters[bi] - refCenterY) <= _settings.RowHeight / 2)
                    {
                        groupScratch[groupCount++] = bi;
                        processed[bi] = true;
                    }
                }

                bool hasStopTakeAtRow = HasStopTakeAtRow(refCenterY);

                if (groupCount == 1 && !hasStopTakeAtRow)
                {
                    DrawSingleBadge(groupScratch[0], refCenterY);
                }
                else
                {
                    bool isHovered = IsRowHoveredAtY(refCenterY);
                    DrawBadgeGroup(groupScratch, groupCount, refCenterY, isHovered);
                }
            }
        }

        /// <summary>
        /// Fills the strips with order badges priced above the first row or below the last, then
        /// adds TP and SL unless a strip already has a chip at that price. Each strip is one row
        /// tall when it has items. Top items sort high to low and bottom items low to high, so the
        /// last item, drawn rightmost, is nearest the rows.
        /// </summary>
        private void ClassifyOffScreenItems(decimal topPrice, int totalRows, decimal effectiveTickSize)
        {
            _topStripItems.Clear();
            _bottomStripItems.Clear();
            _topStripHeight = 0;
            _bottomStripHeight = 0;

            if (effectiveTickSize <= 0 || totalRows <= 0)
                return;

            // Price of the last visible row; the first parameter here is the top row's price.
            decimal bottomPrice = topPrice - (totalRows - 1) * effectiveTickSize;

            int badgeCount = _orderBadges.Count;
            for (int i = 0; i < badgeCount; i++)
            {
                var badge = _orderBadges[i];
                bool aboveTop = badge.Price > topPrice;
                bool belowBottom = badge.Price < bottomPrice;
                if (!aboveTop && !belowBottom)
                    continue;

                var item = new StripItem(badge.Price, GetBadgeBackgroundColor(badge), GetBadgeDisplayText(badge));
                if (aboveTop)
                    _topStripItems.Add(item);
                else
                    _bottomStripItems.Add(item);
            }

            // TP and SL go into whichever strip their price falls in, at most one chip per price.
            if (_stopTakeLineInfo.HasValue)
            {
                var lineInfo = _stopTakeLineInfo.Value;

                if (lineInfo.TakeProfitPrice.HasValue)
                {
                    decimal tpPrice = lineInfo.TakeProfitPrice.Value;
                    if (tpPrice > topPrice && !ContainsPrice(_topStripItems, tpPrice))
                        _topStripItems.Add(new StripItem(tpPrice, _colorScheme.TakeProfitLine, "TP"));
                    else if (tpPrice < bottomPrice && !ContainsPrice(_bottomStripItems, tpPrice))
                        _bottomStripItems.Add(new StripItem(tpPrice, _colorScheme.TakeProfitLine, "TP"));
                }

                if (lineInfo.StopLossPrice.HasValue)
                {
                    decimal slPrice = lineInfo.StopLossPrice.Value;
                    if (slPrice > topPrice && !ContainsPrice(_topStripItems, slPrice))
                        _topStripItems.Add(new StripItem(slPrice, _colorScheme.StopLossLine, "SL"));
                    else if (slPrice < bottomPrice && !ContainsPrice(_bottomStripItems, slPrice))
                        _bottomStripItems.Add(new StripItem(slPrice, _colorScheme.StopLossLine, "SL"));
                }
            }

            _topStripItems.Sort((a, b) => b.Price.CompareTo(a.Price));
            _bottomStripItems.Sort((a, b) => a.Price.CompareTo(b.Price));

            if (_topStripItems.Count > 0)
                _topStripHeight = _settings.RowHeight;
            if (_bottomStripItems.Count > 0)
                _bottomStripHeight = _settings.RowHeight;
        }

        private static bool ContainsPrice(List<StripItem> list, decimal price)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Price == price)
                    return true;
            }
            return false;
        }

        private void DrawOffScreenStrips()
        {
            if (_topStripHeight > 0)
            {
                DrawSingleStrip(_topStripItems, 0, _topStripHeight, isTopStrip: true);
            }
            if (_bottomStripHeight > 0)
            {
                int y = _area.Height - _bottomStripHeight;
                DrawSingleStrip(_bottomStripItems, y, _bottomStripHeight, isTopStrip: false);
            }
        }

        /// <summary>
        /// Draws the background, a border on the side facing the rows, an up or down chevron on the
        /// left, then chips right to left from the right edge. When not all chips fit, a +N chip on
        /// the left counts the ones left out; it takes space from the chips, which can push out
        /// more and change the count.
        /// </summary>
        private void DrawSingleStrip(List<StripItem> items, int stripY, int stripHeight, bool isTopStrip)
        {
            const int stripPadding = 1;
            const int stripArrowWidth = 8;
            const int stripArrowMargin = StripArrowMargin;
            const int stripTextPadding = 2;
            const int stripLabelPadding = 4;

            _context.DrawRectangle(
                new RenderPosition(_area.X, stripY, _area.Width, stripHeight),
                _colorScheme.OffScreenStripBackground,
                filled: true);

            {
                int boundX = _area.X;
                int boundTop = isTopStrip ? (stripY + stripHeight - 1) : stripY;
                _context.DrawLine(boundX, boundTop, boundX + _area.Width, boundTop, _colorScheme.CellBorder, BorderThickness);
            }

            int chevronCenterX = _area.X + stripArrowMargin + (stripArrowWidth / 2);
            int chevronCenterY = stripY + (stripHeight / 2);
            int chevronHalfWidth = stripArrowWidth / 2;
            int chevronHalfHeight = 2;
            int leftX = chevronCenterX - chevronHalfWidth;
            int rightX = chevronCenterX + chevronHalfWidth;
            int outerY = chevronCenterY - chevronHalfHeight;
            int innerY = chevronCenterY + chevronHalfHeight;
            var chevronColor = _colorScheme.OffScreenStripArrow;

            // Screen y grows downward, so the top strip's lines rise to the center and point up,
            // and the bottom strip's fall to it and point down.
            if (isTopStrip)
            {
                _context.DrawLine(leftX, innerY, chevronCenterX, outerY, chevronColor, 2);
                _context.DrawLine(chevronCenterX, outerY, rightX, innerY, chevronColor, 2);
            }
            else
            {
                _context.DrawLine(leftX, outerY, chevronCenterX, innerY, chevronColor, 2);
                _context.DrawLine(chevronCenterX, innerY, rightX, outerY, chevronColor, 2);
            }

            int chipHeight = stripHeight - stripPadding * 2;
            int chipY = stripY + (stripHeight - chipHeight) / 2;

            int itemFontSize = _settings.FontSize - 1;
            int rightEdge = _area.X + _area.Width - 1;
            int leftLimit = _area.X + stripArrowMargin + stripArrowWidth + stripLabelPadding;

            int droppedCount = CountFittingChips(items, itemFontSize, leftLimit, rightEdge);
            int missing = items.Count - droppedCount;
            int chipsLeftLimit = leftLimit;
            int indicatorChipX = -1;
            int indicatorChipWidth = 0;
            string indicatorLabel = string.Empty;

            // When some chips do not fit, space for the indicator is reserved; if that pushes out
            // more chips, the label shows the new count, otherwise it keeps the first count.
            if (missing > 0)
            {
                indicatorLabel = "+" + missing.ToString();
                indicatorChipWidth = _context.MeasureText(indicatorLabel, itemFontSize).Width + stripLabelPadding;
                chipsLeftLimit = leftLimit + indicatorChipWidth + stripTextPadding;

                int repeatCount = CountFittingChips(items, itemFontSize, chipsLeftLimit, rightEdge);
                int repeatMissing = items.Count - repeatCount;
                if (repeatMissing > 0 && repeatMissing != missing)
                {
                    indicatorLabel = "+" + repeatMissing.ToString();
                    int indW = _context.MeasureText(indicatorLabel, itemFontSize).Width + stripLabelPadding;
                    indicatorChipWidth = Math.Max(indicatorChipWidth, indW);
                    chipsLeftLimit = leftLimit + indicatorChipWidth + stripTextPadding;
                    indicatorChipX = leftLimit;
                }
                else if (repeatMissing == 0)
                {
                    indicatorChipWidth = 0;
                    chipsLeftLimit = leftLimit;
                }
                else
                {
                    indicatorChipX = leftLimit;
                }
            }

            int cursor = rightEdge;

            if (indicatorChipX >= 0)
            {
                _context.DrawRoundedRectangle(indicatorChipX, chipY, indicatorChipWidth, chipHeight, _colorScheme.CellBorder, filled: true, radius: BadgeLeftRadius);
                int indTextX = indicatorChipX + BadgePadding;
                int indTextY = chipY + (chipHeight - itemFontSize) / 2;
                DrawBadgeText(indicatorLabel, indTextX, indTextY, _colorScheme.BadgeText, itemFontSize);
            }

            for (int i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                int labelW = _context.MeasureText(item.Label, itemFontSize).Width + stripLabelPadding;
                int chipX = cursor - labelW;

                if (chipX < chipsLeftLimit)
                    break;

                _context.DrawRoundedRectangle(chipX, chipY, labelW, chipHeight, item.Color, filled: true, radius: BadgeLeftRadius);
                int textX = chipX + BadgePadding;
                int textY = chipY + (chipHeight - itemFontSize) / 2;
                DrawBadgeText(item.Label, textX, textY, _colorScheme.BadgeText, itemFontSize);

                cursor = chipX - stripTextPadding;
            }
        }

        /// <summary>
        /// Counts how many chips, from the last item backward, fit right to left between
        /// rightAnchor and leftLimit with 2 px gaps.
        /// </summary>
        private int CountFittingChips(List<StripItem> items, int fontSize, int leftLimit, int rightAnchor)
        {
            const int stripTextPadding = 2;
            const int stripLabelPadding = 4;
            int cursor = rightAnchor;
            int kept = 0;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                int labelW = _context.MeasureText(items[i].Label, fontSize).Width + stripLabelPadding;
                int chipX = cursor - labelW;
                if (chipX < leftLimit)
                    break;
                kept++;
                cursor = chipX - stripTextPadding;
            }
            return kept;
        }

        private int CountStopTakeTailsAtRow(int centerY)
        {
            if (!_stopTakeLineInfo.HasValue) return 0;
            var lineInfo = _stopTakeLineInfo.Value;
            int halfRow = _settings.RowHeight / 2;
            int count = 0;

            if (lineInfo.TakeProfitPrice.HasValue)
            {
                var stpNullable = GetBadgeCenterY(lineInfo.TakeProfitPrice.Value);
                if (stpNullable.HasValue && Math.Abs(stpNullable.Value - centerY) <= halfRow)
                    count++;
            }

            if (lineInfo.StopLossPrice.HasValue)
            {
                var slyNullable = GetBadgeCenterY(lineInfo.StopLossPrice.Value);
                if (slyNullable.HasValue && Math.Abs(slyNullable.Value - centerY) <= halfRow)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// True when the TP or SL price sits within half a row of the given center; such rows are
        /// always drawn as a badge group.
        /// </summary>
        private bool HasStopTakeAtRow(int centerY)
        {
            if (!_stopTakeLineInfo.HasValue) return false;
            var lineInfo = _stopTakeLineInfo.Value;
            int halfRow = _settings.RowHeight / 2;

            if (lineInfo.TakeProfitPrice.HasValue)
            {
                var stpNullable = GetBadgeCenterY(lineInfo.TakeProfitPrice.Value);
                if (stpNullable.HasValue && Math.Abs(stpNullable.Value - centerY) <= halfRow)
                    return true;
            }

            if (lineInfo.StopLossPrice.HasValue)
            {
                var slyNullable = GetBadgeCenterY(lineInfo.StopLossPrice.Value);
                if (slyNullable.HasValue && Math.Abs(slyNullable.Value - centerY) <= halfRow)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when any order badge sits within half a row; standalone TP/SL badges give way on
        /// such rows.
        /// </summary>
        private bool HasOrderBadgesAtRow(int centerY)
        {
            if (_orderBadges.Count == 0) return false;
            int halfRow = _settings.RowHeight / 2;
            for (int i = 0; i < _orderBadges.Count; i++)
            {
                var badgeYN = GetBadgeCenterY(_orderBadges[i].Price);
                if (badgeYN.HasValue && Math.Abs(badgeYN.Value - centerY) <= halfRow)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Hover test of the raw mouse y against the row band; used to expand groups.
        /// </summary>
        private bool IsRowHoveredAtY(int centerY)
        {
            if (!_isMouseInside) return false;
            int halfRow = _settings.RowHeight / 2;
            return _mouseY >= centerY - halfRow && _mouseY < centerY + halfRow;
        }

        /// <summary>
        /// Collapsed: the first member is the full badge at the right edge, and the other members
        /// and TP/SL peek out to its left as tails, drawn far to near so the main badge covers
        /// them. Example: start 200 with three members puts tails at 197 and 194 and a TP tail at
        /// 191. Expanded: all members and TP/SL badges sit side by side with 2 px gaps, ending at
        /// the same right edge but starting no further left than the area.
        /// </summary>
        private void DrawBadgeGroup(int[] groupIndices, int groupCount, int centerY, bool isExpanded)
        {
            int badgeHeight = _settings.RowHeight + BadgeGap * 2;
            int stackedStartX = ComputeBadgeStartX(ComputeBadgeWidthInGroup(groupIndices[0]));

            int stackedStTotal = 0;
            RenderColor[] stackedStColors = new RenderColor[2];
            string[] stackedStLabels = new string[2];
            // At most one TP and one SL can join a row, hence arrays of two.
            if (_stopTakeLineInfo.HasValue)
            {
                var lineInfo = _stopTakeLineInfo.Value;
                int halfRow = _settings.RowHeight / 2;
                if (lineInfo.TakeProfitPrice.HasValue)
                {
                    var stpNullable = GetBadgeCenterY(lineInfo.TakeProfitPrice.Value);
                    if (stpNullable.HasValue && Math.Abs(stpNullable.Value - centerY) <= halfRow)
                    {
                        stackedStColors[stackedStTotal] = _colorScheme.TakeProfitLine;
                        stackedStLabels[stackedStTotal] = "TP";
                        stackedStTotal++;
                    }
                }
                if (lineInfo.StopLossPrice.HasValue)
                {
                    var slyNullable = GetBadgeCenterY(lineInfo.StopLossPrice.Value);
                    if (slyNullable.HasValue && Math.Abs(slyNullable.Value - centerY) <= halfRow && stackedStTotal < 2)
                    {
                        stackedStColors[stackedStTotal] = _colorScheme.StopLossLine;
                        stackedStLabels[stackedStTotal] = "SL";
                        stackedStTotal++;
                    }
                }
            }

            if (isExpanded)
            {
                int totalGroupWidth = 0;
                for (int i = 0; i < groupCount; i++)
                {
                    var b = _orderBadges[groupIndices[i]];
                    var bt = GetBadgeDisplayText(b);
                    int bw = _context.MeasureText(bt, _settings.FontSize - 1).Width + BadgePadding * 2;
                    totalGroupWidth += bw + CancelSectionWidth + BadgeExpandGap;
                }
                for (int s = 0; s < stackedStTotal; s++)
                {
                    var sl = stackedStLabels[s];
                    int sw = _context.MeasureText(sl, _settings.FontSize - 1).Width + BadgePadding * 2;
                    totalGroupWidth += sw + CancelSectionWidth + BadgeExpandGap;
                }
                if (totalGroupWidth > 0)
                    totalGroupWidth -= BadgeExpandGap;

                var firstBadge = _orderBadges[groupIndices[0]];
                string firstText = GetBadgeDisplayText(firstBadge);
                int firstWidth = _context.MeasureText(firstText, _settings.FontSize - 1).Width + BadgePadding * 2 + CancelSectionWidth;
                // nat0 equals the shared right edge, because the stacked start is that edge minus
                // the first badge's width.
                int nat0 = stackedStartX + firstWidth;
                int expandedEnd0 = Math.Max(_area.X, nat0 - totalGroupWidth);

                // Members are laid left to right starting with the last one, so the first member
                // ends up just before the TP/SL badges, or rightmost when there are none.
                for (int i = groupCount - 1; i >= 0; i--)
                {
                    var b = _orderBadges[groupIndices[i]];
                    DrawSingleBadgeAt(b, expandedEnd0, centerY);
                    string text = GetBadgeDisplayText(b);
                    int w = _context.MeasureText(text, _settings.FontSize - 1).Width + BadgePadding * 2;
                    expandedEnd0 += w + CancelSectionWidth + BadgeExpandGap;
                }

                for (int s = 0; s < stackedStTotal; s++)
                {
                    var label = stackedStLabels[s];
                    int labelWidth = _context.MeasureText(label, _settings.FontSize - 1).Width + BadgePadding * 2;
                    int badgeWidth = labelWidth + CancelSectionWidth;
                    int badgeY = centerY - badgeHeight / 2;
                    _context.DrawRoundedRectangle(expandedEnd0, badgeY, badgeWidth, badgeHeight, stackedStColors[s], filled: true, radius: BadgeLeftRadius);
                    int labelFontSize = _settings.FontSize - 1;
                    int labelX = expandedEnd0 + BadgePadding;
                    int labelY = badgeY + (badgeHeight - labelFontSize) / 2;
                    DrawBadgeText(label, labelX, labelY, _colorScheme.StopTakeText, labelFontSize);

                    int cancelSectionX = expandedEnd0 + labelWidth;
                    _context.DrawRoundedRectangle(cancelSectionX, badgeY, CancelSectionWidth, badgeHeight, _colorScheme.BadgeCancelBackground, filled: true, radius: 0);
                    int cancelXPadding = 3;
                    int cancelXSize = CancelSectionWidth - cancelXPadding * 2;
                    int cancelYPos = badgeY + (badgeHeight - cancelXSize) / 2;
                    int cancelYEnd = cancelYPos + cancelXSize;
                    int cancelXStart = cancelSectionX + cancelXPadding;
                    int cancelXEnd = cancelSectionX + CancelSectionWidth - cancelXPadding;
                    _context.DrawLine(cancelXStart, cancelYPos, cancelXEnd, cancelYEnd, _colorScheme.BadgeCancelButton, 2);
                    _context.DrawLine(cancelXEnd, cancelYPos, cancelXStart, cancelYEnd, _colorScheme.BadgeCancelButton, 2);

                    expandedEnd0 += badgeWidth + BadgeExpandGap;
                }
            }
            else
            {
                var firstBadge = _orderBadges[groupIndices[0]];
                string firstText = GetBadgeDisplayText(firstBadge);
                int firstWidth = _context.MeasureText(firstText, _settings.FontSize - 1).Width + BadgePadding * 2;
                int stackedBadgeWidth = firstWidth + CancelSectionWidth;

                for (int s = stackedStTotal - 1; s >= 0; s--)
                {
                    int tailIndex = (groupCount - 1) + s;
                    int tailX = stackedStartX - (tailIndex + 1) * BadgeTailPeek;
                    int badgeY = centerY - badgeHeight / 2;
                    _context.DrawRoundedRectangle(tailX, badgeY, BadgeTailWidth, badgeHeight, stackedStColors[s], filled: true, radius: 0);
                }

                for (int i = groupCount - 1; i >= 1; i--)
                {
                    int tailX = stackedStartX - i * BadgeTailPeek;
                    DrawBadgeTail(_orderBadges[groupIndices[i]], tailX, centerY);
                }

                var bgColor = GetBadgeBackgroundColor(firstBadge);
                var textColor = GetBadgeTextColor(firstBadge);

                int mainY = centerY - badgeHeight / 2;
                _context.DrawRoundedRectangle(stackedStartX, mainY, stackedBadgeWidth, badgeHeight, bgColor, filled: true, radius: BadgeLeftRadius);

                int cancelSectionX = stackedStartX + firstWidth;
                _context.DrawRoundedRectangle(cancelSectionX, mainY, CancelSectionWidth, badgeHeight, _colorScheme.BadgeCancelBackground, filled: true, radius: 0);

                int badgeFontSize = _settings.FontSize - 1;
                int textX = stackedStartX + BadgePadding;
                int textY = mainY + (badgeHeight - badgeFontSize) / 2;
                DrawBadgeText(firstText, textX, textY, textColor, badgeFontSize);

                int cancelXPadding = 3;
                int cancelXSize = CancelSectionWidth - cancelXPadding * 2;
                int cancelYPos = mainY + (badgeHeight - cancelXSize) / 2;
                int cancelYEnd = cancelYPos + cancelXSize;
                int cancelXStart = cancelSectionX + cancelXPadding;
                int cancelXEnd = cancelSectionX + CancelSectionWidth - cancelXPadding;
                _context.DrawLine(cancelXStart, cancelYPos, cancelXEnd, cancelYEnd, _colorScheme.BadgeCancelButton, 2);
                _context.DrawLine(cancelXEnd, cancelYPos, cancelXStart, cancelYEnd, _colorScheme.BadgeCancelButton, 2);
            }
        }

        /// <summary>
        /// TP/SL kinds use the line colors, other orders the buy or sell colors; pending orders are
        /// drawn at alpha 128.
        /// </summary>
        private RenderColor GetBadgeBackgroundColor(OrderBadge badge)
        {
            RenderColor baseColor;
            if (badge.Kind == ActiveOrderKind.StopLoss)
                baseColor = _colorScheme.StopLossLine;
            else if (badge.Kind == ActiveOrderKind.TakeProfit)
                baseColor = _colorScheme.TakeProfitLine;
            else
                baseColor = badge.IsBuy ? _colorScheme.BuyBadgeBackground : _colorScheme.SellBadgeBackground;

            if (badge.IsPending)
                baseColor = new RenderColor(baseColor.R, baseColor.G, baseColor.B, 128);

            return baseColor;
        }

        private static readonly RenderColor BadgeTextShadow = new(0, 0, 0, 100);

        /// <summary>
        /// A translucent dark copy one pixel lower gives the text a drop shadow.
        /// </summary>
        private void DrawBadgeText(string text, int x, int y, RenderColor textColor, int fontSize)
        {
            _context.DrawText(text, RenderPosition.FromPoint(x, y + 1), BadgeTextShadow, fontSize);
            _context.DrawText(text, RenderPosition.FromPoint(x, y), textColor, fontSize);
        }

        private RenderColor GetBadgeTextColor(OrderBadge badge)
        {
            if (badge.Kind == ActiveOrderKind.StopLoss || badge.Kind == ActiveOrderKind.TakeProfit)
                return _colorScheme.StopTakeText;
            return _colorScheme.BadgeText;
        }

        private void DrawBadgeTail(OrderBadge badge, int tailX, int centerY)
        {
            RenderColor bgColor = GetBadgeBackgroundColor(badge);
            int tailHeight = _settings.RowHeight + BadgeGap * 2;
            int tailY = centerY - tailHeight / 2;
            _context.DrawRoundedRectangle(tailX, tailY, BadgeTailWidth, tailHeight, bgColor, filled: true, radius: 0);
        }

        private void DrawSingleBadge(int badgeIndex, int centerY)
        {
            int badgeWidth = ComputeStandaloneBadgeWidth(badgeIndex);
            int badgeX = ComputeBadgeStartX(badgeWidth);
            DrawSingleBadgeAt(_orderBadges[badgeIndex], badgeX, centerY);
        }

        /// <summary>
        /// Pending badges keep the full width, cancel section included, but draw no cancel cross.
        /// </summary>
        private void DrawSingleBadgeAt(OrderBadge badge, int badgeX, int centerY)
        {
            string badgeText = GetBadgeDisplayText(badge);
            RenderColor bgColor = GetBadgeBackgroundColor(badge);
            RenderColor textColor = GetBadgeTextColor(badge);

            int textWidth = _context.MeasureText(badgeText, _settings.FontSize - 1).Width + BadgePadding * 2;
            bool showCancel = !badge.IsPending;
            int naturalWidth = textWidth + CancelSectionWidth;
            int badgeHeight = _settings.RowHeight + BadgeGap * 2;
            int badgeY = centerY - badgeHeight / 2;

            _context.DrawRoundedRectangle(badgeX, badgeY, naturalWidth, badgeHeight, bgColor, filled: true, radius: BadgeLeftRadius);

            if (showCancel)
            {
                int dividerX = badgeX + textWidth;
                _context.DrawRoundedRectangle(dividerX, badgeY, CancelSectionWidth, badgeHeight, _colorScheme.BadgeCancelBackground, filled: true, radius: 0);

                int cancelXPadding = 3;
                int cancelXSize = CancelSectionWidth - cancelXPadding * 2;
                int cancelYPos = badgeY + (badgeHeight - cancelXSize) / 2;
                int cancelYEnd = cancelYPos + cancelXSize;
                int cancelXStart = dividerX + cancelXPadding;
                int cancelXEnd = dividerX + CancelSectionWidth - cancelXPadding;

                _context.DrawLine(cancelXStart, cancelYPos, cancelXEnd, cancelYEnd, _colorScheme.BadgeCancelButton, 2);
                _context.DrawLine(cancelXEnd, cancelYPos, cancelXStart, cancelYEnd, _colorScheme.BadgeCancelButton, 2);
            }

            int badgeFontSize = _settings.FontSize - 1;
            int textX = badgeX + BadgePadding;
            int textY = badgeY + (badgeHeight - badgeFontSize) / 2;

            DrawBadgeText(badgeText, textX, textY, textColor, badgeFontSize);
        }

        /// <summary>
        /// Label by kind: SL, TP, S plus quantity for pending stops, and the quantity alone
        /// otherwise.
        /// </summary>
        private string GetBadgeDisplayText(OrderBadge badge)
        {
            string baseText;
            switch (badge.Kind)
            {
                case ActiveOrderKind.StopLoss:
                    baseText = "SL";
                    break;
                case ActiveOrderKind.TakeProfit:
                    baseText = "TP";
                    break;
                case ActiveOrderKind.PendingStop:
                    baseText = "S " + FormatBadgeQuantity(badge);
                    break;
                default:
                    baseText = FormatBadgeQuantity(badge);
                    break;
            }

            return baseText;
        }

        /// <summary>
        /// Quote amounts get a dollar sign and fewer decimals as they grow: 2500 becomes $2,500,
        /// 150.27 becomes $150.3 and 12.3 stays $12.3. Base amounts show up to eight decimals with
        /// no trailing zeros, so 0.50 becomes 0.5. Invariant culture keeps the separators fixed.
        /// </summary>
        private string FormatBadgeQuantity(OrderBadge badge)
        {
            decimal displayQty = badge.DisplayQuantity;
            if (badge.IsQuoteMode)
            {
                if (displayQty >= 1000)
                    return "$" + displayQty.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
                if (displayQty >= 100)
                    return "$" + displayQty.ToString("#,##0.#", System.Globalization.CultureInfo.InvariantCulture);
                return "$" + displayQty.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                return displayQty.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Hit test built on the same grouping as DrawOrderBadges, so it matches what was drawn:
        /// standalone badges by their box, expanded groups member by member in drawing order, and
        /// collapsed groups tails first, then the main badge. Returns the badge index or -1.
        /// </summary>
        private int GetBadgeIndexAtPosition(int x, int y)
        {
            if (_orderBadges.Count == 0)
                return -1;

            int badgeCount = _orderBadges.Count;
            var badgeCenters = new int[badgeCount];
            var badgeValid = new bool[badgeCount];
            for (int i = 0; i < badgeCount; i++)
            {
                var badge = _orderBadges[i];
                var centerY = GetBadgeCenterY(badge.Price);
                if (centerY.HasValue)
                {
                    badgeCenters[i] = centerY.Value;
                    badgeValid[i] = true;
                }
            }

            var processed = new bool[badgeCount];
            var groupScratch = new int[Math.Min(badgeCount, 16)];

            for (int i = 0; i < badgeCount; i++)
            {
                if (processed[i] || !badgeValid[i]) continue;
                int refCenterY = badgeCenters[i];
                int groupCount = 0;
                for (int j = i; j < badgeCount && groupCount < groupScratch.Length; j++)
                {
                    if (processed[j] || !badgeValid[j]) continue;
                    if (Math.Abs(badgeCenters[j] - refCenterY) <= _settings.RowHeight / 2)
                    {
                        groupScratch[groupCount++] = j;
                        processed[j] = true;
                    }
                }

                int badgeHeight = _settings.RowHeight + BadgeGap * 2;
                int badgeY = refCenterY - badgeHeight / 2;
                bool hasStopTakeAtRow = HasStopTakeAtRow(refCenterY);

                if (groupCount == 1 && !hasStopTakeAtRow)
                {
                    int standaloneStartX = ComputeBadgeStartX(ComputeStandaloneBadgeWidth(groupScratch[0]));
                    int hit = HitTestSingleBadge(groupScratch[0], standaloneStartX, badgeY, badgeHeight, x, y);
                    if (hit >= 0)
                        return hit;
                }
                else if (groupCount > 1 || hasStopTakeAtRow)
                {
                    int groupStackedStartX = ComputeBadgeStartX(ComputeBadgeWidthInGroup(groupScratch[0]));

                    if (IsRowHoveredAtY(refCenterY))
                    {
                        int expandedStartX = ComputeExpandedStartX(groupScratch, groupCount, refCenterY);
                        for (int gi = groupCount - 1; gi >= 0; gi--)
                        {
                            int hit = HitTestSingleBadge(groupScratch[gi], expandedStartX, badgeY, badgeHeight, x, y);
                            if (hit >= 0)
                                return hit;
                            var badge = _orderBadges[groupScratch[gi]];
                            string text = GetBadgeDisplayText(badge);
                            int w = _context.MeasureText(text, _settings.FontSize - 1).Width + BadgePadding * 2 + CancelSectionWidth;
                            expandedStartX += w + BadgeExpandGap;
                        }
                    }
                    else
                    {
                        var firstBadge = _orderBadges[groupScratch[0]];
                        string firstText = GetBadgeDisplayText(firstBadge);
                        int firstWidth = _context.MeasureText(firstText, _settings.FontSize - 1).Width + BadgePadding * 2 + CancelSectionWidth;
                        int mainBadgeEnd = groupStackedStartX + firstWidth;

                        for (int t = 1; t < groupCount; t++)
                        {
                            // Tail t spans [start − t × 3, start − (t − 1) × 3), the sliver it
                            // leaves visible to the left of the tail before it.
                            int tailRightEdge = groupStackedStartX - (t - 1) * BadgeTailPeek;
                            int tailLeftEdge = groupStackedStartX - t * BadgeTailPeek;
                            if (x >= tailLeftEdge && x < tailRightEdge && y >= badgeY && y < badgeY + badgeHeight)
                                return groupScratch[t];
                        }

                        if (x >= groupStackedStartX && x < mainBadgeEnd && y >= badgeY && y < badgeY + badgeHeight)
                            return groupScratch[0];
                    }
                }
            }

            return -1;
        }

        private int HitTestSingleBadge(int badgeIndex, int badgeX, int badgeY, int badgeHeight, int mouseX, int mouseY)
        {
            var badge = _orderBadges[badgeIndex];
            string text = GetBadgeDisplayText(badge);
            int w = _context.MeasureText(text, _settings.FontSize - 1).Width + BadgePadding * 2 + CancelSectionWidth;
            if (mouseX >= badgeX && mouseX < badgeX + w && mouseY >= badgeY && mouseY < badgeY + badgeHeight)
                return badgeIndex;
            return -1;
        }

        /// <summary>
        /// Recomputes where the badge is drawn (standalone, inside an expanded group, or as the
        /// main badge of a collapsed group) and tests its cancel section. In a collapsed group only
        /// the first member's cancel can be reached.
        /// </summary>
        private bool IsCancelButtonClick(int x, int y, int badgeIndex)
        {
            if (badgeIndex < 0 || badgeIndex >= _orderBadges.Count)
                return false;

            var badge = _orderBadges[badgeIndex];
            var centerYNullable = GetBadgeCenterY(badge.Price);
            if (!centerYNullable.HasValue)
                return false;
            int centerY = centerYNullable.Value;
            int badgeHeight = _settings.RowHeight + BadgeGap * 2;

            int groupCount = 0;
            var groupScratch = new int[Math.Min(_orderBadges.Count, 16)];
            for (int i = 0; i < _orderBadges.Count && groupCount < groupScratch.Length; i++)
            {
                bool isSlTp = _orderBadges[i].Kind == ActiveOrderKind.StopLoss || _orderBadges[i].Kind == ActiveOrderKind.TakeProfit;
                // SL/TP badges are looked up with pinToEdge, so those beyond the visible range
                // count at the nearest edge row.
                var badgeYN = GetBadgeCenterY(_orderBadges[i].Price, pinToEdge: isSlTp);
                if (badgeYN.HasValue && Math.Abs(badgeYN.Value - centerY) <= _settings.RowHeight / 2)
                    groupScratch[groupCount++] = i;
            }

            bool hasStopTakeAtRow = HasStopTakeAtRow(centerY);
            bool isLineOrGroup = ((groupCount > 1 || hasStopTakeAtRow) && IsRowHoveredAtY(centerY)) || (groupCount <= 1 && !hasStopTakeAtRow);
            int badgeX;
            if (isLineOrGroup)
            {
                badgeX = ComputeBadgeXInGroup(badgeIndex, centerY);
                if (badgeX < 0)
                    return false;
            }
            else
            {
                if (groupCount == 0 || badgeIndex != groupScratch[0])
                    return false;
                badgeX = ComputeBadgeStartX(ComputeBadgeWidthInGroup(groupScratch[0]));
            }

            string badgeText = GetBadgeDisplayText(badge);
            int textWidth = _context.MeasureText(badgeText, _settings.FontSize - 1).Width + BadgePadding * 2;

            int cancelXStart = badgeX + textWidth;
            int cancelXEnd = cancelXStart + CancelSectionWidth;
            int cancelYStart = centerY - badgeHeight / 2;
            int cancelYEnd = cancelYStart + badgeHeight;

            return x >= cancelXStart && x < cancelXEnd && y >= cancelYStart && y < cancelYEnd;
        }

        /// <summary>
        /// Left edge of an expanded group: the shared right edge minus all member and TP/SL widths
        /// and the gaps between them, clamped to the area's left side.
        /// </summary>
        private int ComputeExpandedStartX(int[] groupIndices, int groupCount, int centerY)
        {
            int totalGroupWidth = 0;
            for (int i = 0; i < groupCount; i++)
            {
                var b = _orderBadges[groupIndices[i]];
                var bt = GetBadgeDisplayText(b);
                int bw = _context.MeasureText(bt, _settings.FontSize - 1).Width + BadgePadding * 2;
                totalGroupWidth += bw + CancelSectionWidth + BadgeExpandGap;
            }
            if (_stopTakeLineInfo.HasValue)
            {
                var lineInfo = _stopTakeLineInfo.Value;
                int halfRow = _settings.RowHeight / 2;
                if (lineInfo.TakeProfitPrice.HasValue)
                {
                    var stpNullable = GetBadgeCenterY(lineInfo.TakeProfitPrice.Value);
                    if (stpNullable.HasValue && Math.Abs(stpNullable.Value - centerY) <= halfRow)
                    {
                        int labelW = _context.MeasureText("TP", _settings.FontSize - 1).Width + BadgePadding * 2;
                        totalGroupWidth += labelW + CancelSectionWidth + BadgeExpandGap;
                    }
                }
                if (lineInfo.StopLossPrice.HasValue)
                {
                    var slyNullable = GetBadgeCenterY(lineInfo.StopLossPrice.Value);
                    if (slyNullable.HasValue && Math.Abs(slyNullable.Value - centerY) <= halfRow)
                    {
                        int labelW = _context.MeasureText("SL", _settings.FontSize - 1).Width + BadgePadding * 2;
                        totalGroupWidth += labelW + CancelSectionWidth + BadgeExpandGap;
                    }
                }
            }
            totalGroupWidth -= BadgeExpandGap;
            return Math.Max(_area.X, BadgeRightEdgeAnchor - totalGroupWidth);
        }

        /// <summary>
        /// X of one member inside its group. Members are laid from last to first, so a member's X
        /// is the group start plus the widths of the members after it. Example: in group a, b, c
        /// with target b, X is start + width(c) + gap. Returns -1 for a non-first member of a
        /// collapsed group.
        /// </summary>
        private int ComputeBadgeXInGroup(int targetBadgeIndex, int centerY)
        {
            int groupIndex = -1;
            int groupCount = 0;
            var groupScratch = new int[Math.Min(_orderBadges.Count, 16)];
            for (int i = 0; i < _orderBadges.Count && groupCount < groupScratch.Length; i++)
            {
                var badgeYN = GetBadgeCenterY(_orderBadges[i].Price);
                if (badgeYN.HasValue && Math.Abs(badgeYN.Value - centerY) <= _settings.RowHeight / 2)
                {
                    if (i == targetBadgeIndex)
                        groupIndex = groupCount;
                    groupScratch[groupCount++] = i;
                }
            }

            // A target not found near this row is placed as if standalone.
            if (groupIndex < 0 || groupCount == 0)
                return ComputeBadgeStartX(ComputeStandaloneBadgeWidth(targetBadgeIndex));

            bool hasStopTakeAtRow = HasStopTakeAtRow(centerY);
            bool isLineOrGroup = (groupCount > 1 || hasStopTakeAtRow) && IsRowHoveredAtY(centerY);

            if (!isLineOrGroup && groupCount == 1)
                return ComputeBadgeStartX(ComputeStandaloneBadgeWidth(targetBadgeIndex));

            if (isLineOrGroup)
            {
                int expandedStartX = ComputeExpandedStartX(groupScratch, groupCount, centerY);
                int trailingCount = groupCount - 1 - groupIndex;
                for (int i = 0; i < trailingCount; i++)
                {
                    int idx = groupCount - 1 - i;
                    var b = _orderBadges[groupScratch[idx]];
                    string text = GetBadgeDisplayText(b);
                    int w = _context.MeasureText(text, _settings.FontSize - 1).Width + BadgePadding * 2 + CancelSectionWidth;
                    expandedStartX += w + BadgeExpandGap;
                }
                return expandedStartX;
            }
            else
            {
                if (groupIndex == 0)
                    return ComputeBadgeStartX(ComputeBadgeWidthInGroup(groupScratch[0]));
                return -1;
            }
        }

        public event EventHandler<ExecutionBadgeDismissedEventArgs>? ExecutionBadgeDismissed;

        public void UpdateExecutionBadges(IReadOnlyList<ExecutionBadge> badges)
        {
        }

        /// <summary>
        /// Draws the standalone TP and SL badges on their rows.
        /// </summary>
        private void DrawStopTakeLines()
        {
            if (!_stopTakeLineInfo.HasValue)
                return;

            var lineInfo = _stopTakeLineInfo.Value;

            if (lineInfo.TakeProfitPrice.HasValue)
            {
                DrawStopTakeLine(lineInfo.TakeProfitPrice.Value, "TP", _colorScheme.TakeProfitLine, isTakeProfit: true);
            }

            if (lineInfo.StopLossPrice.HasValue)
            {
                DrawStopTakeLine(lineInfo.StopLossPrice.Value, "SL", _colorScheme.StopLossLine, isTakeProfit: false);
            }
        }

        /// <summary>
        /// While dragged, the badge snaps to the row under the cursor and is drawn even over order
        /// badges. Otherwise it sits on its price row and is hidden where order badges share the
        /// row, since the group draws it there.
        /// </summary>
        private void DrawStopTakeLine(decimal price, string label, RenderColor lineColor, bool isTakeProfit)
        {
            bool isDragging = _dragStopTakeType == (isTakeProfit ? 0 : 1);

            int? centerY;
            if (isDragging)
            {
                var targetRowIndex = GetRowIndexAtPosition(_dragStopTakeCurrentY);
                centerY = targetRowIndex < 0 ? null : _topStripHeight + (targetRowIndex * _settings.RowHeight) + (_settings.RowHeight / 2);
                if (!centerY.HasValue) return;
            }
            else
            {
                centerY = GetBadgeCenterY(price);
                if (!centerY.HasValue)
                    return;
            }

            if (!isDragging && HasOrderBadgesAtRow(centerY.Value))
                return;

            int labelWidth = _context.MeasureText(label, _settings.FontSize - 1).Width + BadgePadding * 2;
            int totalWidth = labelWidth + CancelSectionWidth;
            int badgeX = ComputeBadgeStartX(totalWidth);
            int badgeHeight = _settings.RowHeight + BadgeGap * 2;
            int badgeY = centerY.Value - badgeHeight / 2;

            _context.DrawRoundedRectangle(badgeX, badgeY, totalWidth, badgeHeight, lineColor, filled: true, radius: BadgeLeftRadius);

            int labelTextFontSize = _settings.FontSize - 1;
            int labelX = badgeX + BadgePadding;
            int labelY = badgeY + (badgeHeight - labelTextFontSize) / 2;
            _context.DrawText(label, RenderPosition.FromPoint(labelX, labelY), _colorScheme.StopTakeText, labelTextFontSize);

            int cancelSectionX = badgeX + labelWidth;
            _context.DrawRoundedRectangle(cancelSectionX, badgeY, CancelSectionWidth, badgeHeight, _colorScheme.BadgeCancelBackground, filled: true, radius: 0);

            int cancelXPadding = 3;
            int cancelXSize = CancelSectionWidth - cancelXPadding * 2;
            int cancelYPos = badgeY + (badgeHeight - cancelXSize) / 2;
            int cancelYEnd = cancelYPos + cancelXSize;
            int cancelXStart = cancelSectionX + cancelXPadding;
            int cancelXEnd = cancelSectionX + CancelSectionWidth - cancelXPadding;

            _context.DrawLine(cancelXStart, cancelYPos, cancelXEnd, cancelYEnd, _colorScheme.BadgeCancelButton, 2);
            _context.DrawLine(cancelXEnd, cancelYPos, cancelXStart, cancelYEnd, _colorScheme.BadgeCancelButton, 2);
        }

        private void DrawStopTakePlacementIndicator()
        {
            if (!_isStopTakePlacementMode || _hoveredRowIndex < 0)
                return;

            if (!_stopTakeLineInfo.HasValue || _stopTakeLineInfo.Value.EntryPrice == null)
                return;

            var (hoveredLevel, _) = GetLevelAtRowIndex(_hoveredRowIndex);
            if (!hoveredLevel.HasValue)
                return;

            decimal hoveredPrice = hoveredLevel.Value.Price;
            decimal referencePrice = _stopTakeLineInfo.Value.CurrentPrice ?? _stopTakeLineInfo.Value.EntryPrice.Value;

            if (hoveredPrice == referencePrice)
                return;

            bool isTakeProfit = (_stopTakeLineInfo.Value.IsLong && hoveredPrice > referencePrice) ||
                                (!_stopTakeLineInfo.Value.IsLong && hoveredPrice < referencePrice);

            RenderColor indicatorColor = isTakeProfit
                ? _colorScheme.TakeProfitLine
                : _colorScheme.StopLossLine;

            int rowTop = _topStripHeight + _hoveredRowIndex * _settings.RowHeight;
            // Same color at alpha 50 for the row tint.
            var overlayColor = new RenderColor(indicatorColor.R, indicatorColor.G, indicatorColor.B, 50);
            _context.DrawRectangle(
                new RenderPosition(0, rowTop, _area.Width, _settings.RowHeight),
                overlayColor,
                filled: true);

            string label = isTakeProfit ? "TP" : "SL";
            DrawPlacementPreviewBadge(label, indicatorColor, rowTop);
        }

        private void DrawPendingOrderPlacementIndicator()
        {
            if (!_isPendingOrderPlacementMode || _hoveredRowIndex < 0)
                return;

            var (hoveredLevel, _) = GetLevelAtRowIndex(_hoveredRowIndex);
            if (!hoveredLevel.HasValue)
                return;

            var pendingColor = new RenderColor(255, 165, 0, 255);
            int rowTop = _topStripHeight + _hoveredRowIndex * _settings.RowHeight;
            var overlayColor = new RenderColor(pendingColor.R, pendingColor.G, pendingColor.B, 50);
            _context.DrawRectangle(
                new RenderPosition(0, rowTop, _area.Width, _settings.RowHeight),
                overlayColor,
                filled: true);

            DrawPlacementPreviewBadge("S", pendingColor, rowTop);
        }

        /// <summary>
        /// The badge width uses the wider of the label and SL, so TP, SL and S previews are the
        /// same size; they sit flush with the right edge.
        /// </summary>
        private void DrawPlacementPreviewBadge(string label, RenderColor backgroundColor, int rowY)
        {
            int placementFontSize = _settings.FontSize - 1;
            int badgeWidth = _context.MeasureText(label, placementFontSize).Width;
            int slWidth = _context.MeasureText("SL", placementFontSize).Width;
            int actionBadgeWidth = Math.Max(badgeWidth, slWidth) + BadgePadding * 2;

            int badgeX = _area.X + _area.Width - actionBadgeWidth;
            int badgeHeight = _settings.RowHeight + BadgeGap * 2;
            int badgeY = rowY + (_settings.RowHeight - badgeHeight) / 2;
            _context.DrawRoundedRectangle(badgeX, badgeY, actionBadgeWidth, badgeHeight, backgroundColor, filled: true, radius: BadgeLeftRadius);

            RenderColor textColor = new RenderColor(255, 255, 255, 255);
            int textX = badgeX + (actionBadgeWidth - badgeWidth) / 2;
            int textY = badgeY + (badgeHeight - placementFontSize) / 2;
            DrawBadgeText(label, textX, textY, textColor, placementFontSize);
        }

        /// <summary>
        /// Highlights, in order of preference, the drag target row, the row of a hovered draggable
        /// badge, or the hovered row.
        /// </summary>
        private void DrawOrderMoveIndicator()
        {
            if (_dragBadgeIndex >= 0 && _dragBadgeIndex < _orderBadges.Count)
            {
                int targetRowIndex = GetRowIndexAtPosition(_dragCurrentY);
                var (level, _) = GetLevelAtRowIndex(targetRowIndex);
                if (level.HasValue)
                {
                    int rowTop = _topStripHeight + targetRowIndex * _settings.RowHeight;
                    _context.DrawRectangle(
                        new RenderPosition(0, rowTop, _area.Width, _settings.RowHeight),
                        _colorScheme.OrderMoveRowHighlight,
                        filled: true);
                }
                return;
            }

            if (_hoveredBadgeIndex >= 0 && _hoveredBadgeIndex < _orderBadges.Count)
            {
                var badge = _orderBadges[_hoveredBadgeIndex];
                if (IsDraggableKind(badge.Kind))
                {
                    var centerY = GetBadgeCenterY(badge.Price);
                    if (!centerY.HasValue)
                        return;
                    int rowTop = centerY.Value - _settings.RowHeight / 2;
                    _context.DrawRectangle(
                        new RenderPosition(0, rowTop, _area.Width, _settings.RowHeight),
                        _colorScheme.OrderMoveRowHighlight,
                        filled: true);
                    return;
                }
            }

            if (_hoveredRowIndex >= 0)
            {
                int rowTop = _topStripHeight + _hoveredRowIndex * _settings.RowHeight;
                _context.DrawRectangle(
                    new RenderPosition(0, rowTop, _area.Width, _settings.RowHeight),
                    _colorScheme.OrderMoveRowHighlight,
                    filled: true);
                return;
            }
        }

        private int _hoverRulerDiagCounter;

        /// <summary>
        /// Without an anchor, dashed lines frame the hovered row. With one, the band from anchor to
        /// hovered row is filled and framed and the measurement text is centered in it; an end
        /// outside the visible rows extends the band to the area edge.
        /// </summary>
        private void DrawRulerMeasurement()
        {
            if (!_isRulerMeasurementMode || _hoveredRowIndex < 0)
                return;

            if (!_rulerAnchorPrice.HasValue)
            {
                int rowTop = _topStripHeight + _hoveredRowIndex * _settings.RowHeight;
                _context.DrawDashedLine(0, rowTop, _area.Width, rowTop, _colorScheme.RulerMeasurementLine, 1);
                _context.DrawDashedLine(0, rowTop + _settings.RowHeight, _area.Width, rowTop + _settings.RowHeight, _colorScheme.RulerMeasurementLine, 1);
                return;
            }

            var (level, _) = GetLevelAtRowIndex(_hoveredRowIndex);
            if (!level.HasValue)
                return;

            decimal hoveredPrice = level.Value.Price;
            decimal anchorPrice = _rulerAnchorPrice.Value;

            if (hoveredPrice == anchorPrice)
                return;

            decimal topPrice = hoveredPrice > anchorPrice ? hoveredPrice : anchorPrice;
            decimal bottomPrice = hoveredPrice > anchorPrice ? anchorPrice : hoveredPrice;

            int halfRow = _settings.RowHeight / 2;

            bool topFound = _priceToRowCenterY.TryGetValue(topPrice, out int topPriceY);
            bool botFound = _priceToRowCenterY.TryGetValue(bottomPrice, out int bottomPriceY);

            int topY = topFound ? topPriceY - halfRow : 0;
            int bottomY = botFound ? bottomPriceY + halfRow : _area.Height;
            int height = bottomY - topY;

            if (height <= 0) return;

            _context.DrawRectangle(
                new RenderPosition(0, topY, _area.Width, height),
                _colorScheme.RulerMeasurementHighlight,
                filled: true);

            _context.DrawDashedLine(0, topY, _area.Width, topY, _colorScheme.RulerMeasurementLine, 1);
            _context.DrawDashedLine(0, bottomY, _area.Width, bottomY, _colorScheme.RulerMeasurementLine, 1);

            // The text is rebuilt only when the anchor or hovered price changed or a setter
            // cleared the cache.
            if (_cachedRulerText == null || _cachedRulerAnchor != anchorPrice || _cachedRulerHovered != hoveredPrice)
            {
                _cachedRulerText = BuildRulerBadgeText(anchorPrice, hoveredPrice, topPrice, bottomPrice);
                _cachedRulerTextWidth = _cachedRulerText.Length > 0 ? _context.MeasureText(_cachedRulerText, _settings.FontSize).Width : 0;
                _cachedRulerAnchor = anchorPrice;
                _cachedRulerHovered = hoveredPrice;
            }

            if (_cachedRulerText.Length == 0) return;

            int badgeX = (_area.Width - _cachedRulerTextWidth) / 2;
            int badgeY = topY + (height - _settings.FontSize) / 2;

            int padding = 4;
            // A background box behind the text, 4 px wider on each side.
            _context.DrawRectangle(
                new RenderPosition(badgeX - padding, badgeY - padding / 2, _cachedRulerTextWidth + padding * 2, _settings.FontSize + padding),
                _colorScheme.Background,
                filled: true);

            _context.DrawText(_cachedRulerText, RenderPosition.FromPoint(badgeX, badgeY), _colorScheme.RulerMeasurementText, _settings.FontSize);
        }

        /// <summary>
        /// Joins the enabled parts with two spaces: ticks, percent from the anchor, PnL, and the
        /// volume sum between the two prices. Example: anchor 100, hover 101, step 0.5 gives 2
        /// ticks and 1.0%.
        /// </summary>
        private string BuildRulerBadgeText(decimal anchorPrice, decimal hoveredPrice, decimal topPrice, decimal bottomPrice)
        {
            decimal priceDiff = Math.Abs(hoveredPrice - anchorPrice);
            decimal effectiveTickSize = _cachedTickSize * _priceStepMultiplier;

            int? ruleTicks = null;
            decimal? rulerPercent = null;
            decimal volumeBase = 0m;
            decimal? pnl = null;
            int pnlRowsInRange = 0;
            decimal? volSum = null;

            const int maxLen = 64;
            var sb = new System.Text.StringBuilder(maxLen);

            if (_rulerShowTicks)
            {
                int ticks = effectiveTickSize > 0m ? (int)Math.Round(priceDiff / effectiveTickSize) : 0;
                ruleTicks = ticks;
                AppendBlock(sb, "  ", $"{ticks} т");
            }

            if (_rulerShowPercent)
            {
                decimal percent = anchorPrice > 0m ? (priceDiff / anchorPrice) * 100m : 0m;
                rulerPercent = percent;
                string pctStr = percent < 0.01m ? $"{percent:F3}%" : percent < 1m ? $"{percent:F2}%" : $"{percent:F1}%";
                AppendBlock(sb, "  ", pctStr);
            }

            if (_rulerShowPnl)
            {
                decimal volumeBase2 = ComputeEntryVolumeBase(anchorPrice);
                volumeBase = volumeBase2;
                if (volumeBase2 > 0m)
                {
                    decimal pnl0 = priceDiff * volumeBase2;
                    pnl = pnl0;
                    string pnlStr = FormatRulerMoney(pnl0);
                    AppendBlock(sb, "  ", "PnL " + pnlStr);
                }
                else
                {
                    AppendBlock(sb, "  ", "PnL —");
                }
            }

            if (_rulerShowVolumeSum)
            {
                decimal sum = SumVolumeInPriceRange(bottomPrice, topPrice, out var rowsInRange);
                volSum = sum;
                pnlRowsInRange = rowsInRange;
                AppendBlock(sb, "  ", FormatRulerMoney(sum));
            }

            string result = sb.ToString();

            _logger?.LogInformation(
                "[Ruler] anchor={Anchor} hover={Hover} diff={Diff} mode=({Ticks},{Pct},{Pnl},{Sum}) ticks={TicksVal} percent={PercentVal} entryVolSelector={EntrySel} entryVolIsQuote={EntryIsQuote} entryVolBase={EntryBase} pnl={PnlVal} sumRows={SumRows} sum={SumVal} quoteMode={QuoteMode} priceRange=[{Bot}..{Top}] badge=\"{Badge}\"",
                anchorPrice, hoveredPrice, priceDiff,
                _rulerShowTicks, _rulerShowPercent, _rulerShowPnl, _rulerShowVolumeSum,
                ruleTicks?.ToString() ?? "—",
                rulerPercent?.ToString("F4") ?? "—",
                _rulerEntryVolume, _rulerEntryVolumeIsQuote,
                volumeBase,
                pnl?.ToString("F4") ?? "—", pnlRowsInRange,
                volSum?.ToString("F4") ?? "—", _quoteVolumeMode,
                bottomPrice, topPrice, result);

            return result;
        }

        private static void AppendBlock(System.Text.StringBuilder sb, string separator, string text)
        {
            if (sb.Length > 0) sb.Append(separator);
            sb.Append(text);
        }

        private decimal FindQuantityAtPrice(decimal price)
        {
            for (int i = 0; i < _aggregatedAsksBuffer.Count; i++)
                if (_aggregatedAsksBuffer[i].Price == price)
                    return _aggregatedAsksBuffer[i].Quantity;

            for (int i = 0; i < _aggregatedBidsBuffer.Count; i++)
                if (_aggregatedBidsBuffer[i].Price == price)
                    return _aggregatedBidsBuffer[i].Quantity;

            return 0m;
        }

        /// <summary>
        /// Sums the aggregated volume of levels priced within [minPrice, maxPrice], both ends
        /// included, and counts those levels.
        /// </summary>
        private decimal SumVolumeInPriceRange(decimal minPrice, decimal maxPrice, out int rowsInRange)
        {
            decimal sum = 0m;
            int count = 0;

            // В котирной дельты объёма показываем в котируемом (price * qty) — то же, что колонка объёма.
            for (int i = 0; i < _aggregatedAsksBuffer.Count; i++)
            {
                var level = _aggregatedAsksBuffer[i];
                if (level.Price < minPrice || level.Price > maxPrice)
                    continue;
                sum += _quoteVolumeMode ? level.Price * level.Quantity : level.Quantity;
                count++;
            }

            for (int i = 0; i < _aggregatedBidsBuffer.Count; i++)
            {
                var level = _aggregatedBidsBuffer[i];
                if (level.Price < minPrice || level.Price > maxPrice)
                    continue;
                sum += _quoteVolumeMode ? level.Price * level.Quantity : level.Quantity;
                count++;
            }

            rowsInRange = count;
            return sum;
        }

        /// <summary>
        /// Scales to B, M or K with two decimals; otherwise shows two decimals from 1, four from
        /// 0.01 and six below that. Example: 1,234,567 becomes 1.23M and 0.5 becomes 0.5000. No
        /// culture is passed, so the decimal mark follows the current culture.
        /// </summary>
        private static string FormatRulerMoney(decimal value)
        {
            decimal abs = Math.Abs(value);
            if (abs >= 1_000_000_000m) return (value / 1_000_000_000m).ToString("F2") + "B";
            if (abs >= 1_000_000m) return (value / 1_000_000m).ToString("F2") + "M";
            if (abs >= 1_000m) return (value / 1_000m).ToString("F2") + "K";
            if (abs >= 1m) return value.ToString("F2");
            if (abs >= 0.01m) return value.ToString("F4");
            return value.ToString("F6");
        }

        /// <summary>
        /// Cancel click on a standalone TP or SL badge; TP is checked first.
        /// </summary>
        private StopTakeButtonClickEventArgs? GetStopTakeClickAtPosition(int x, int y)
        {
            if (!_stopTakeLineInfo.HasValue)
                return null;

            var lineInfo = _stopTakeLineInfo.Value;

            if (lineInfo.TakeProfitPrice.HasValue)
            {
                var result = CheckStopTakeCancelClick(x, y, lineInfo.TakeProfitPrice.Value, StopTakeLineType.TakeProfit);
                if (result != null) return result;
            }

            if (lineInfo.StopLossPrice.HasValue)
            {
                var result = CheckStopTakeCancelClick(x, y, lineInfo.StopLossPrice.Value, StopTakeLineType.StopLoss);
                if (result != null) return result;
            }

            return null;
        }

        /// <summary>
        /// Uses the same geometry as the drawn badge. Rows with order badges are skipped, because
        /// the TP/SL cancel there is handled by GetExpandedStopTakeCancelClick.
        /// </summary>
        private StopTakeButtonClickEventArgs? CheckStopTakeCancelClick(int x, int y, decimal price, StopTakeLineType type)
        {
            var centerYNullable = GetBadgeCenterY(price);
            if (!centerYNullable.HasValue) return null;
            int centerY = centerYNullable.Value;

            if (HasOrderBadgesAtRow(centerY)) return null;

            string label = type == StopTakeLineType.TakeProfit ? "TP" : "SL";
            int labelWidth = _context.MeasureText(label, _settings.FontSize - 1).Width + BadgePadding * 2;
            int totalWidth = labelWidth + CancelSectionWidth;
            int badgeX = ComputeBadgeStartX(totalWidth);

            int badgeHeight = _settings.RowHeight + BadgeGap * 2;
            int cancelButtonX = badgeX + labelWidth;
            int cancelButtonY = centerY - badgeHeight / 2;

            if (x >= cancelButtonX && x < cancelButtonX + CancelSectionWidth &&
                y >= cancelButtonY && y < cancelButtonY + badgeHeight)
            {
                return new StopTakeButtonClickEventArgs(type, StopTakeButtonAction.Cancel, price);
            }

            return null;
        }

        private StopTakeButtonClickEventArgs? CheckStopTakeEditClick(int x, int y, decimal price, StopTakeLineType type)
        {
            var centerYNullable = GetBadgeCenterY(price);
            if (!centerYNullable.HasValue) return null;
            int centerY = centerYNullable.Value;

            if (HasOrderBadgesAtRow(centerY)) return null;

            string label = type == StopTakeLineType.TakeProfit ? "TP" : "SL";
            int labelWidth = _context.MeasureText(label, _settings.FontSize - 1).Width + BadgePadding * 2;
            int totalWidth = labelWidth + CancelSectionWidth;
            int badgeX = ComputeBadgeStartX(totalWidth);

            int badgeHeight = _settings.RowHeight + BadgeGap * 2;
            int cancelButtonX = badgeX + labelWidth;
            int cancelButtonY = centerY - badgeHeight / 2;

            if (x >= cancelButtonX && x < cancelButtonX + CancelSectionWidth &&
                y >= cancelButtonY && y < cancelButtonY + badgeHeight)
            {
                return new StopTakeButtonClickEventArgs(type, StopTakeButtonAction.Edit, price);
            }

            return null;
        }

        /// <summary>
        /// For a hovered row where TP or SL shares space with order badges, rebuilds the expanded
        /// layout and steps past the order badges, then past the TP/SL badges in TP-then-SL order.
        /// It reports a cancel when the click lands in the cancel section of the badge being
        /// checked.
        /// </summary>
        private StopTakeButtonClickEventArgs? GetExpandedStopTakeCancelClick(int x, int y)
        {
            if (!_stopTakeLineInfo.HasValue || _orderBadges.Count == 0)
                return null;

            var lineInfo = _stopTakeLineInfo.Value;
            int halfRow = _settings.RowHeight / 2;

            // Parallel arrays with TP at index 0 and SL at index 1.
            var stLines = new decimal?[] { lineInfo.TakeProfitPrice, lineInfo.StopLossPrice };
            var stTypes = new[] { StopTakeLineType.TakeProfit, StopTakeLineType.StopLoss };
            var stLabels = new[] { "TP", "SL" };

            for (int s = 0; s < 2; s++)
            {
                if (!stLines[s].HasValue) continue;
                decimal stPrice = stLines[s]!.Value;

                var stYNullable = GetBadgeCenterY(stPrice);
                if (!stYNullable.HasValue) continue;
                int stY = stYNullable.Value;

                bool stHasBadges = HasOrderBadgesAtRow(stY);
                bool isStHovered = IsRowHoveredAtY(stY);

                _logger?.LogInformation("[EXP_ST] s={S}, label={Label}, centerY={CY}, hasBadges={HB}, isHovOrMove={HM}", s, stLabels[s], stY, stHasBadges, isStHovered);

                if (!stHasBadges || !isStHovered)
                    continue;

                int groupCount = 0;
                var groupScratch = new int[Math.Min(_orderBadges.Count, 16)];
                for (int i = 0; i < _orderBadges.Count && groupCount < groupScratch.Length; i++)
                {
                    bool isBadgeSlTp = _orderBadges[i].Kind == ActiveOrderKind.StopLoss
                        || _orderBadges[i].Kind == ActiveOrderKind.TakeProfit;
                    var badgeYN = GetBadgeCenterY(_orderBadges[i].Price, pinToEdge: isBadgeSlTp);
                    if (badgeYN.HasValue && Math.Abs(badgeYN.Value - stY) <= halfRow)
                        groupScratch[groupCount++] = i;
                }

                int expandedStartX = ComputeExpandedStartX(groupScratch, groupCount, stY);
                int currentX = expandedStartX;
                // Steps past all order badges, which come first in the expanded row.
                for (int b = 0; b < groupCount; b++)
                {
                    var badge = _orderBadges[groupScratch[b]];
                    string text = GetBadgeDisplayText(badge);
                    int w = _context.MeasureText(text, _settings.FontSize - 1).Width + BadgePadding * 2;
                    currentX += w + CancelSectionWidth + BadgeExpandGap;
                }

                int badgeHeight = _settings.RowHeight + BadgeGap * 2;
                for (int t = 0; t < 2; t++)
                {
                    if (!stLines[t].HasValue) continue;
                    var tYNullable = GetBadgeCenterY(stLines[t]!.Value);
                    if (!tYNullable.HasValue || Math.Abs(tYNullable.Value - stY) > halfRow) continue;

                    string bt = stLabels[t];
                    int lw = _context.MeasureText(bt, _settings.FontSize - 1).Width + BadgePadding * 2;
                    // The cancel section starts right after the label.
                    int btX = currentX + lw;
                    int btY = stY - badgeHeight / 2;

                    _logger?.LogInformation("[EXP_ST] t={T}, s={S}, currentX={CurX}, cancelX={CX}..{CXE}, x={X}, y={Y}, cancelY={CYs}..{CYe}", t, s, currentX, btX, btX + CancelSectionWidth, x, y, btY, btY + badgeHeight);

                    if (t == s && x >= btX && x < btX + CancelSectionWidth &&
                        y >= btY && y < btY + badgeHeight)
                    {
                        return new StopTakeButtonClickEventArgs(stTypes[s], StopTakeButtonAction.Cancel, stPrice);
                    }

                    currentX += lw + CancelSectionWidth + BadgeExpandGap;
                }
            }

            return null;
        }

        /// <summary>
        /// Repeated calls do nothing; the first also disposes the context passed to the
        /// constructor.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            _context.Dispose();

            _logger?.LogInformation("OrderBookRenderer disposed");
        }
    }
}
