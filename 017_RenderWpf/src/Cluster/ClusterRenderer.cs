/*
 * Draws a cluster chart: for each time interval, a column of cells, one per price level, filled
 * and labelled by traded volume, and below it a footer with total volume, delta and start time.
 * Columns are right-aligned, and only the newest intervals that fit are drawn. Initialize must run
 * first, because it sets the colours and measures the character widths; until SyncWithPrices
 * supplies the price-to-Y mapping, no clusters are drawn. When the effective price step is coarser
 * than the data's base tick, each interval's levels are merged to that step and cached per
 * (interval start, step). Update or UpdateWithoutRender drop the newest interval's cache entry,
 * and SyncWithPrices clears the whole cache when the step changes.
 */
#nullable enable

using Microsoft.Extensions.Logging;
using Render.Abstractions.Cluster;
using Render.Abstractions.Cluster.Models;
using Render.Abstractions.Common.Models;
using RenderPosition = Render.Abstractions.Common.Models.RenderPosition;
using Render.Abstractions.OrderBook.Models;
using Render.Wpf.Common;

namespace Render.Wpf.Cluster;

/// <summary>
/// Орхестратор рендеринга кластерного графика.
/// Управляет отрисовкой ячеек объёма по интервалам и уровням цены.
/// </summary>
public sealed class ClusterRenderer : IClusterRenderer, IDisposable
{
    #region Fields

    /// <summary>
    /// Drawing target: every rectangle, line and text, and all text measuring, goes through it.
    /// </summary>
    private readonly IClusterRenderContext _context;
    private readonly ILogger<ClusterRenderer>? _logger;

    /// <summary>
    /// Used to right-align the columns and to anchor the footer to the bottom edge; Resize replaces
    /// it without redrawing.
    /// </summary>
    private RenderArea _area;
    private ClusterRenderSettings _settings = new();
    private ClusterRenderData? _currentData;
    private VolumeHighlightSettings _volumeHighlight = VolumeHighlightSettings.Default;

    /// <summary>
    /// Keyed by the displayed value (base volume, or price × volume in quote mode). It is cleared
    /// whenever the quote mode or the settings change, because the formatted text depends on both.
    /// </summary>
    private readonly Dictionary<decimal, string> _volumeTextCache = new();

    // Кэш агрегированных данных: (IntervalStart, TargetTickSize) → агрегированные уровни
    // Очищается при изменении effectiveTickSize; при новых данных удаляется запись активного интервала.
    private readonly Dictionary<(DateTimeOffset IntervalStart, decimal TargetTick), IReadOnlyList<ClusterRenderLevel>> _aggregationCache = new();

    /// <summary>
    /// Once set, Render returns at once; the other methods still update state.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Returns the Y of a price's row centre, or null when the price is off screen. Until
    /// SyncWithPrices sets it, RenderClusters draws nothing.
    /// </summary>
    private Func<decimal, int?>? _priceToYProvider;
    private int _scrollOffset;
    /// <summary>
    /// Price step in use. Levels are aggregated only when it is greater than the data's
    /// BaseTickSize.
    /// </summary>
    private decimal _effectiveTickSize;
    /// <summary>
    /// Set when the price step changes, so the next render logs one aggregation summary per visible
    /// interval; RenderClusters resets it at the end.
    /// </summary>
    private bool _logAggregationOnNextRender;

    /// <summary>
    /// Zero until Initialize sets the default of 35. Zoom keeps it within 5..400, while
    /// SetVisibleIntervalCount enforces only the lower bound of 5.
    /// </summary>
    private int _intervalWidth;
    private const int MinIntervalWidth = 5;
    private const int DefaultIntervalWidth = 35;
    private const int MaxIntervalWidth = 400;

    private int _mouseX;
    private int _mouseY;

    private RenderColor _textColor;
    private RenderColor _buyColor;
    private RenderColor _sellColor;
    private RenderColor _separatorColor;
    private RenderColor _borderColor;
    private RenderColor _timeLabelColor;
    private RenderColor _backgroundColor;
    private RenderColor _bidBestColor;
    private RenderColor _askBestColor;
    private RenderColor _intervalBorderBullMidColor;
    private RenderColor _intervalBorderBearMidColor;
    private RenderColor _totalVolumeBackgroundColor;
    private RenderColor _deltaPositiveBackgroundColor;
    private RenderColor _deltaNegativeBackgroundColor;
    private RenderColor _maxVolumeBorderColor;

    private int _timeLabelFontSize;

    /// <summary>
    /// Set only by InitializeColors. Update skips rendering, and RenderInterval and RenderFooter
    /// skip drawing, until it is true.
    /// </summary>
    private bool _colorsInitialized;

    /// <summary>
    /// Widths of "0" in the cell and time-label fonts. Text width is estimated as character count ×
    /// this width, which treats every character as digit-wide.
    /// </summary>
    private int _cachedCharWidth;
    private int _cachedTimeLabelCharWidth;

    // Реиспользуемые буферы для AggregateClusterLevels.
    private readonly Dictionary<decimal, (decimal buyVol, decimal sellVol)> _aggregationBuffer = new();
    private readonly List<decimal> _sortedKeysBuffer = new();

    // Footer settings
    private bool _quoteVolumeMode = false;
    /// <summary>
    /// When set, replaces the interval's largest level volume as the denominator for fill width.
    /// For example, with density 100, a level of 50 fills half the cell whatever the other levels
    /// hold.
    /// </summary>
    private decimal? _customDensity = null;

    // Volume fill colors (semi-transparent bid/ask)
    private RenderColor _buyFillColor;
    private RenderColor _sellFillColor;

    // Footer dimensions
    private const int RightPadding = 4;
    private const int FooterTimeHeight = 20;
    /// <summary>
    /// The footer is two rows of RowHeight plus a 20px time row; for example, RowHeight 16 gives a
    /// footer 52px tall.
    /// </summary>
    private int FooterTotalVolumeHeight => _settings.RowHeight;
    private int FooterDeltaHeight => _settings.RowHeight;
    private int FooterHeight => FooterTotalVolumeHeight + FooterDeltaHeight + FooterTimeHeight;

    #endregion

    #region Constructor

    public ClusterRenderer(IClusterRenderContext context, SharedFontProvider fontProvider, ILogger<ClusterRenderer>? logger = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        if (fontProvider is null)
            throw new ArgumentNullException(nameof(fontProvider));
        _logger = logger;
    }

    #endregion

    #region IClusterRenderer Implementation

    public void Initialize(RenderArea area, ClusterRenderSettings settings)
    {
        _area = area;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // Only the first Initialize sets the default, so a width changed by Zoom survives later
        // re-initialisation.
        if (_intervalWidth == 0)
            _intervalWidth = DefaultIntervalWidth;

        // Must run after _settings is assigned, since it reads the colour scheme and font size and
        // measures text through the context.
        InitializeColors();

        _logger?.LogInformation(
            "ClusterRenderer initialized with area: {Width}x{Height}, intervalWidth={IntervalWidth}",
            area.Width, area.Height, _intervalWidth);
    }

    public void Update(ClusterRenderData data)
    {
        _currentData = data;
        // Инвалидировать кэш для активного (последнего) интервала — его уровни изменились
        InvalidateActiveIntervalCache(data);

        // Before colours and char widths exist the data is only stored; a later Render draws it.
        if (_colorsInitialized)
            Render();
    }

    /// <summary>
    /// Stores the data and drops the stale cache entry without drawing, so the caller can batch
    /// several changes before calling Render.
    /// </summary>
    public void UpdateWithoutRender(ClusterRenderData data)
    {
        _currentData = data;
        InvalidateActiveIntervalCache(data);
    }

    public void Resize(RenderArea newArea)
    {
        // No redraw here; the new size takes effect on the next Render.
        _area = newArea;
    }

    public void UpdateSettings(ClusterRenderSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Cached strings depend on the decimal places in the settings, and InitializeColors
        // re-measures char widths in case the font size changed.
        _volumeTextCache.Clear();
        InitializeColors();
    }

    public void Render()
    {
        if (_disposed || _currentData == null)
            return;

        try
        {
            // Each frame starts from a blank background; clusters are drawn first so the footer,
            // drawn last, covers anything that reaches into it.
            _context.Clear(_settings.ColorScheme.Background);

            // 1. Кластеры
            RenderClusters();

            // 2. Футер
            RenderFooter();
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so a frame that fails midway stays partly drawn
            // until the next successful Render.
            _logger?.LogError(ex, "Error rendering clusters");
        }
    }

    public void Clear()
    {
        // After Clear, Render draws nothing until Update supplies new data.
        _currentData = null;
        _aggregationCache.Clear();
        _context.Clear(_settings.ColorScheme.Background);
    }

    public void OnMouseEnter()
    {
    }

    public void OnMouseLeave()
    {
    }

    public bool OnMouseMove(int x, int y)
    {
        // The position is only stored; the method returns false in every case.
        _mouseX = x;
        _mouseY = y;
        return false;
    }

    public void SyncWithPrices(Func<decimal, int?> priceToYProvider, int scrollOffset, decimal effectiveTickSize)
    {
        // The old step is kept to detect a change after the field is overwritten.
        var oldTickSize = _effectiveTickSize;
        _priceToYProvider = priceToYProvider;
        _scrollOffset = scrollOffset;
        _effectiveTickSize = effectiveTickSize;

        // При смене effectiveTickSize — кэш агрегированных интервалов устарел.
        if (oldTickSize != effectiveTickSize)
        {
            // Entries under the old step cannot be hit again once the step has changed, so the
            // whole cache is dropped.
            _aggregationCache.Clear();
        }

        // The oldTickSize > 0 check skips logging on the first sync, when the step moves from 0 to
        // its first value.
        if (oldTickSize != effectiveTickSize && oldTickSize > 0)
        {
            var baseTick = _currentData?.BaseTickSize ?? 0;
            var willAggregate = baseTick > 0 && effectiveTickSize > baseTick;
            var intervals = _currentData?.Intervals.Count ?? 0;
            var totalSourceLevels = _currentData?.Intervals.Sum(i => i.Levels.Count) ?? 0;
            // For example, base tick 0.01 and effective step 0.1 give x10; the result is 0 when
            // the base tick is unknown.
            var multiplier = baseTick > 0 ? effectiveTickSize / baseTick : 0;

            _logger?.LogInformation(
                "[Cluster] Price step changed: effectiveTickSize {OldTick} -> {NewTick} (x{Multiplier:F0}), baseTickSize={BaseTick}, aggregate={WillAggregate}, intervals={Intervals}, totalSourceLevels={TotalLevels}",
                oldTickSize, effectiveTickSize, multiplier,
                baseTick, willAggregate,
                intervals, totalSourceLevels);
            _logAggregationOnNextRender = true;
        }
    }

    public int? GetYForPrice(decimal price)
    {
        return _priceToYProvider?.Invoke(price);
    }

    public void SetVisibleIntervalCount(int count)
    {
        // The count is clamped to 1..3×MaxVisibleIntervals, padding and the right margin are
        // subtracted, and the rest is split evenly. For example, width 1000, count 10 and padding
        // 2 leave 1000 − 4 − 18 = 978, giving 97px per column. The visible range still caps at
        // MaxVisibleIntervals.
        var clampedCount = Math.Clamp(count, 1, _settings.MaxVisibleIntervals * 3);
        var availableWidth = _area.Width - RightPadding - (clampedCount - 1) * _settings.ColumnPadding;
        var intervalWidth = availableWidth / clampedCount;
        _intervalWidth = Math.Max(MinIntervalWidth, intervalWidth);
    }

    public void Zoom(int delta)
    {
        // For example, width 398 with delta +5 clamps to 400.
        _intervalWidth = Math.Clamp(_intervalWidth + delta, MinIntervalWidth, MaxIntervalWidth);
    }

    public void SetQuoteVolumeMode(bool enabled)
    {
        if (_quoteVolumeMode != enabled)
        {
            _quoteVolumeMode = enabled;
            _volumeTextCache.Clear();
        }
    }

    public void SetCustomDensity(decimal? value)
    {
        _customDensity = value;
    }

    public void SetVolumeHighlightSettings(VolumeHighlightSettings settings)
    {
        _volumeHighlight = settings;
    }

    private (int StartIndex, int EndIndex) GetVisibleRange(int totalIntervals)
    {
        // Always takes the newest intervals, and the end index is exclusive. For example, 50
        // intervals with MaxVisibleIntervals 20 give [30, 50).
        var maxVisible = _settings.MaxVisibleIntervals;
        var endIndex = totalIntervals;
        var startIndex = Math.Max(0, endIndex - maxVisible);

        return (startIndex, endIndex);
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        // Repeated calls are no-ops.
        if (_disposed) return;
        _disposed = true;
    }

    #endregion

    #region Private Methods — Property Setters

    /// <summary>
    /// Инвалидация кэша агрегации для последнего (активного) интервала.
    /// Вызывается при обновлении данных.
    /// </summary>
    private void InvalidateActiveIntervalCache(ClusterRenderData data)
    {
        // Nothing needs to be dropped when the cache is empty or the data has no intervals.
        if (_aggregationCache.Count == 0 || data.Intervals.Count == 0)
            return;

        // Последний интервал — активный, его кэш устарел
        var lastInterval = data.Intervals[^1];
        // Only the newest interval's entry under the current step is removed, because only that
        // interval's levels change between updates. Entries under other steps were already cleared
        // by SyncWithPrices.
        _aggregationCache.Remove((lastInterval.IntervalStart, _effectiveTickSize));
    }

    private void InitializeColors()
    {
        var cs = _settings.ColorScheme;

        _textColor = cs.Text;
        _buyColor = cs.BuyVolume;
        _sellColor = cs.SellVolume;
        _separatorColor = cs.Separator;
        _borderColor = cs.CellBorder;
        _timeLabelColor = cs.TimeLabel;
        _backgroundColor = cs.Background;
        _bidBestColor = cs.BidBest;
        _askBestColor = cs.AskBest;
        _intervalBorderBullMidColor = cs.IntervalBorderBullMid;
        _intervalBorderBearMidColor = cs.IntervalBorderBearMid;
        _totalVolumeBackgroundColor = cs.TotalVolumeBackground;
        _deltaPositiveBackgroundColor = cs.DeltaPositiveBackground;
        _deltaNegativeBackgroundColor = cs.DeltaNegativeBackground;
        _maxVolumeBorderColor = cs.MaxVolumeBorder;

        // Полупрозрачные bid/ask цвета для заливки ячеек объёма
        _buyFillColor = new RenderColor(cs.BuyVolume.R, cs.BuyVolume.G, cs.BuyVolume.B, 50);
        _sellFillColor = new RenderColor(cs.SellVolume.R, cs.SellVolume.G, cs.SellVolume.B, 50);

        // Time labels use a font one size smaller than the cell text.
        _timeLabelFontSize = _settings.FontSize - 1;

        // Кэш ширины символов — вычисляется один раз при инициализации
        _cachedCharWidth = _context.MeasureText("0", _settings.FontSize).Width;
        _cachedTimeLabelCharWidth = _context.MeasureText("0", _timeLabelFontSize).Width;

        _colorsInitialized = true;
    }

    #endregion

    #region Private Methods — Footer Rendering

    /// <summary>
    /// Рисовать футер под кластерами: Total Volume + Delta + Time.
    /// </summary>
    private void RenderFooter()
    {
        if (_currentData == null || !_colorsInitialized)
            return;

        // Rows stack downwards from the footer top: total volume, then delta, then time.
        var footerTop = _area.Height - FooterHeight;
        var totalVolumeRowY = footerTop;
        var deltaRowY = footerTop + FooterTotalVolumeHeight;
        var timeRowY = deltaRowY + FooterDeltaHeight;

        // Background
        var footerBaseRect = new RenderPosition(0, footerTop, _area.Width, FooterHeight);
        // The footer background spans the full width and is drawn after the clusters, so cells
        // that extend into the footer are covered.
        _context.DrawRectangle(footerBaseRect, _backgroundColor, true);

        var (startIndex, endIndex) = GetVisibleRange(_currentData.Intervals.Count);
        var visibleCount = endIndex - startIndex;
        var columnStep = _intervalWidth + _settings.ColumnPadding;
        // Same layout as RenderClusters, so footer cells line up with their columns. For example,
        // 3 columns of 35 with padding 2 give a step of 37, a total of 109, and startX = Width −
        // 109 − 4.
        var totalWidth = visibleCount > 0 ? visibleCount * columnStep - _settings.ColumnPadding : 0;
        var startX = _area.Width - totalWidth - RightPadding;

        for (int i = startIndex; i < endIndex; i++)
        {
            var interval = _currentData.Intervals[i];

            RenderTotalVolumeCell(interval, startX, totalVolumeRowY);
            RenderDeltaCell(interval, startX, deltaRowY);
            RenderTimeCell(interval, startX, timeRowY);

            startX += columnStep;
        }
    }

    private void RenderTotalVolumeCell(ClusterRenderInterval interval, int columnX, int rowY)
    {
        var totalVolume = _quoteVolumeMode
            ? interval.TotalBuyQuoteVolume + interval.TotalSellQuoteVolume
            : interval.TotalBuyVolume + interval.TotalSellVolume;

        // Intervals with no volume get no total or delta cell, only the plain footer background.
        if (totalVolume <= 0)
            return;

        var rect = new RenderPosition(columnX, rowY, _intervalWidth, FooterTotalVolumeHeight);
        _context.DrawRectangle(rect, _totalVolumeBackgroundColor, true);

        DrawFooterValueText(totalVolume, columnX, rowY, FooterTotalVolumeHeight);
    }

    private void RenderDeltaCell(ClusterRenderInterval interval, int columnX, int rowY)
    {
        var delta = _quoteVolumeMode
            ? interval.TotalBuyQuoteVolume - interval.TotalSellQuoteVolume
            : interval.TotalBuyVolume - interval.TotalSellVolume;

        var totalVolume = _quoteVolumeMode
            ? interval.TotalBuyQuoteVolume + interval.TotalSellQuoteVolume
            : interval.TotalBuyVolume + interval.TotalSellVolume;

        // Delta cells are skipped on the same empty-volume rule as the total cell. A zero delta
        // counts as positive for the background colour.
        if (totalVolume <= 0)
            return;

        var bgColor = delta >= 0 ? _deltaPositiveBackgroundColor : _deltaNegativeBackgroundColor;
        var rect = new RenderPosition(columnX, rowY, _intervalWidth, FooterDeltaHeight);
        _context.DrawRectangle(rect, bgColor, true);

        DrawFooterValueText(delta, columnX, rowY, FooterDeltaHeight);
    }

    private void RenderTimeCell(ClusterRenderInterval interval, int columnX, int rowY)
    {
        var localStart = interval.IntervalStart;
        var localEnd = interval.IntervalEnd;

        // Intervals shorter than 60 s show seconds. For example, 10:15:00–10:15:30 shows
        // "10:15:00", while a one-minute interval shows "10:15".
        var isClosedMinuteBorder = (localEnd - localStart).TotalSeconds < 60;
        var timeText = isClosedMinuteBorder ? localStart.ToString("HH:mm:ss") : localStart.ToString("HH:mm");

        var textW = timeText.Length * _cachedTimeLabelCharWidth;
        // The label is centred using the estimated width; a label wider than the column starts
        // left of the column.
        var textX = columnX + (_intervalWidth - textW) / 2;
        var textY = rowY + 2;

        var textPos = new RenderPosition(textX, textY, 0, 0);

        _context.DrawText(timeText, textPos, _timeLabelColor, _timeLabelFontSize);
    }

    private void DrawFooterValueText(decimal value, int columnX, int rowY, int rowHeight)
    {
        // Columns narrower than 15px show no footer numbers.
        if (_intervalWidth < 15)
            return;

        var text = NumberFormatter.FormatQuantity(value, _settings.ClusterVolumeDecimalPlaces);
        // Leaves a 4px margin on each side.
        var maxTextWidth = _intervalWidth - 8;

        var textW = text.Length * _cachedCharWidth;
        if (textW > maxTextWidth && _cachedCharWidth > 0)
        {
            // Text that is too wide is cut to as many characters as fit, and a trailing separator
            // is trimmed. For example, width 35 gives a maximum of 27px; at 7px per character that
            // is 3 characters, so "1,234" becomes "1,2". When no character fits, nothing is drawn.
            var maxChars = maxTextWidth / _cachedCharWidth;
            if (maxChars <= 0) return;
            text = text[..maxChars].TrimEnd('.', ',');
            textW = text.Length * _cachedCharWidth;
        }

        var textX = columnX + (_intervalWidth - textW) / 2;
        // Centred vertically using the font size as the text height.
        var textY = rowY + (rowHeight - _settings.FontSize) / 2;
        var textPos = new RenderPosition(textX, textY, 0, 0);
        _context.DrawText(text, textPos, _textColor, _settings.FontSize);
    }

    #endregion

    #region Private Methods — Rendering

    private void RenderClusters()
    {
        if (_currentData == null)
        {
            _logger?.LogDebug("[ClusterRenderer] RenderClusters: _currentData is null");
            return;
        }

        if (_currentData.Intervals.Count == 0)
        {
            _logger?.LogDebug("[ClusterRenderer] RenderClusters: no intervals to render");
            return;
        }

        // Without the mapping no level has a Y position, so nothing can be placed.
        if (_priceToYProvider == null)
        {
            _logger?.LogDebug("[ClusterRenderer] RenderClusters: _priceToYProvider is null, cannot render");
            return;
        }

        var (startIndex, endIndex) = GetVisibleRange(_currentData.Intervals.Count);
        var visibleCount = endIndex - startIndex;
        var columnStep = _intervalWidth + _settings.ColumnPadding;

        _logger?.LogDebug("[ClusterRenderer] RenderClusters: total={TotalIntervals}, visible=[{Start}..{End}), intervalWidth={Width}",
            _currentData.Intervals.Count, startIndex, endIndex, _intervalWidth);

        var totalWidth = visibleCount > 0 ? visibleCount * columnStep - _settings.ColumnPadding : 0;
        // Right-aligns the block of columns, with the newest column ending 4px from the right
        // edge.
        var startX = _area.Width - totalWidth - RightPadding;

        // Собираем bounds максимальных ячеек для прорисовки рамок после всех ячеек
        var maxVolumeBoxes = new List<(int x, int y, int width, int height)>();

        var currentX = startX;
        for (int i = startIndex; i < endIndex; i++)
        {
            var interval = _currentData.Intervals[i];
            RenderInterval(interval, currentX, _intervalWidth, maxVolumeBoxes);
            currentX += columnStep;
        }

        // Рисуем прямоугольники вокруг максимальных ячеек в самом конце
        if (maxVolumeBoxes.Count > 0)
        {
            foreach (var (x, y, width, height) in maxVolumeBoxes)
            {
                var x0 = x;
                var y0 = y;
                var x1 = x + width;
                var y1 = y + height;

                // Four 2px lines give a thicker frame than the 1px rectangle outline used
                // elsewhere.
                _context.DrawLine(x0, y0, x1, y0, _maxVolumeBorderColor, 2);
                _context.DrawLine(x0, y1, x1, y1, _maxVolumeBorderColor, 2);
                _context.DrawLine(x0, y0, x0, y1, _maxVolumeBorderColor, 2);
                _context.DrawLine(x1, y0, x1, y1, _maxVolumeBorderColor, 2);
            }
        }

        // Reset only after every visible interval has logged its summary, so the log appears for
        // one frame per step change.
        _logAggregationOnNextRender = false;
    }

    private void RenderInterval(ClusterRenderInterval interval, int columnX, int intervalWidth,
        List<(int x, int y, int width, int height)> maxVolumeBoxes)
    {
        if (!_colorsInitialized || _priceToYProvider == null)
            return;

        if (interval.Levels.Count == 0)
            return;

        // Агрегация уровней интервала под текущий шаг цены (с кэшированием)
        IReadOnlyList<ClusterRenderLevel> renderLevels = interval.Levels;
        var wasAggregated = false;

        // Aggregate only when the base tick is known and the current step is coarser; an equal or
        // finer step renders the source levels as they are.
        if (_currentData != null
            && _currentData.BaseTickSize > 0
            && _effectiveTickSize > _currentData.BaseTickSize)
        {
            // Keyed by interval start, so the cache assumes that each interval's start time is
            // unique.
            var cacheKey = (interval.IntervalStart, _effectiveTickSize);
            if (!_aggregationCache.TryGetValue(cacheKey, out var cached))
            {
                cached = AggregateClusterLevels(interval.Levels, _effectiveTickSize);
                _aggregationCache[cacheKey] = cached;
            }
            renderLevels = cached;
            wasAggregated = true;
        }

        if (_logAggregationOnNextRender && _logger?.IsEnabled(LogLevel.Information) == true)
        {
            var npcVol = interval.TotalBuyVolume + interval.TotalSellVolume;
            // Logged as price range endpoints; they are minimum and maximum only when the levels
            // are sorted ascending, which aggregated levels always are.
            var minP = renderLevels.Count > 0 ? renderLevels[0].Price : 0m;
            var maxP = renderLevels.Count > 0 ? renderLevels[^1].Price : 0m;
            _logger.LogInformation(
                "[Cluster] Interval {Start:HH:mm:ss}-{End:HH:mm:ss}: source={SourceLevels} levels -> render={RenderLevels} levels, aggregated={Aggregated}, vol={Vol:F4}, priceRange={MinPrice:F2}-{MaxPrice:F2}",
                interval.IntervalStart, interval.IntervalEnd,
                interval.Levels.Count, renderLevels.Count, wasAggregated, npcVol,
                minP, maxP);
        }

        if (renderLevels.Count == 0)
        {
            _logger?.LogDebug("[ClusterRenderer] RenderInterval: no levels to render, skipping interval");
            return;
        }

        var totalVolume = interval.TotalBuyVolume + interval.TotalSellVolume;
        // The ratio comes from the interval totals, not the rendered levels. An empty interval
        // gets 0.5, which maps to the neutral separator colour in RenderIntervalBorder.
        var buyRatio = totalVolume > 0 ? interval.TotalBuyVolume / totalVolume : 0.5m;

        var visibleLevels = 0;
        var cellWidth = intervalWidth;
        var rowHeight = _settings.RowHeight;

        int? minY = null;
        int? maxY = null;

        // Предварительно вычисляем макс. объём в интервале один раз (вместо O(N²) внутри цикла)
        decimal intervalMaxVolume = 0;
        decimal intervalMaxDelta = 0;
        foreach (var l in renderLevels)
        {
            if (l.TotalVolume > intervalMaxVolume)
                intervalMaxVolume = l.TotalVolume;

            var levelVolume = _quoteVolumeMode ? l.Price * l.TotalVolume : l.TotalVolume;
            if (levelVolume > intervalMaxDelta)
                intervalMaxDelta = levelVolume;
        }

        foreach (var level in renderLevels)
        {
            var levelVolume = _quoteVolumeMode ? level.Price * level.TotalVolume : level.TotalVolume;
            // Exact equality means every level tied at the maximum is framed, so one interval can
            // have several boxes.
            var isMaxVolumeLevel = intervalMaxDelta > 0 && levelVolume == intervalMaxDelta;

            RenderCell(columnX, level.Price, level.BuyVolume, level.SellVolume,
                      level.TotalVolume, intervalMaxVolume, cellWidth, rowHeight,
                      isMaxVolumeLevel, maxVolumeBoxes, ref visibleLevels, ref minY, ref maxY);
        }

        if (minY.HasValue && maxY.HasValue && _settings.ShowIntervalBorder)
        {
            RenderIntervalBorder(columnX, minY.Value, cellWidth, (maxY.Value - minY.Value) + rowHeight, buyRatio);
        }

        _logger?.LogDebug("[ClusterRenderer] RenderInterval: {VisibleLevels} visible levels rendered (out of {TotalLevels} total), BuyRatio={BuyRatio:P1}",
            visibleLevels, renderLevels.Count, buyRatio);
    }

    private void RenderCell(int columnX, decimal price, decimal buyVolume, decimal sellVolume, decimal volume, decimal intervalMaxVolume,
        int cellWidth, int rowHeight, bool isMaxVolumeLevel,
        List<(int x, int y, int width, int height)> maxVolumeBoxes,
        ref int visibleLevels, ref int? minY, ref int? maxY)
    {
        if (_priceToYProvider == null)
            return;

        // A null Y means the price is off screen: the cell is skipped and is not counted or
        // included in the border bounds.
        var rowY = _priceToYProvider(price);
        if (!rowY.HasValue)
            return;

        // Centres the row on the price's Y; cellY is the cell's top edge.
        var cellY = rowY.Value - rowHeight / 2;

        visibleLevels++;

        // minY and maxY track the top edges of the outermost cells, so the border height later
        // adds one rowHeight.
        if (!minY.HasValue || cellY < minY.Value)
            minY = cellY;
        if (!maxY.HasValue || cellY > maxY.Value)
            maxY = cellY;

        // Highlight: подсветка ячейки по порогу объёма (приоритет над volume fill)
        RenderColor? highlightColor = null;
        if (_volumeHighlight.Enabled && volume > 0)
        {
            var volumeForHighlight = _quoteVolumeMode ? price * volume : volume;
            // The higher tier is checked first so it wins, and a threshold of 0 disables its tier.
            // For example, thresholds 100/500 and volume 300 give Color1; volume 600 gives Color2.
            if (_volumeHighlight.Threshold2 > 0 && volumeForHighlight >= _volumeHighlight.Threshold2)
                highlightColor = _volumeHighlight.Color2;
            else if (_volumeHighlight.Threshold1 > 0 && volumeForHighlight >= _volumeHighlight.Threshold1)
                highlightColor = _volumeHighlight.Color1;
        }

        // Ячейка объема: заливка bid/ask (только если нет highlight)
        if (highlightColor == null && volume > 0 && intervalMaxVolume > 0)
        {
            var maxVolumeForNormalization = _customDensity ?? intervalMaxVolume;
            if (maxVolumeForNormalization > 0)
            {
                // For example, a maximum of 200, a volume of 50 and a width of 40 give 0.25, so
                // the fill is 10px. The clamp stops the fill from exceeding the cell when a custom
                // density is below the level's volume.
                var normalizedVolume = Math.Clamp((float)(volume / maxVolumeForNormalization), 0f, 1f);
                var levelwidth = (int)(cellWidth * normalizedVolume);
                if (levelwidth > 0)
                {
                    // Выбор цвета: bid преобладает → buy fill, ask преобладает → sell fill
                    var fillColor = buyVolume >= sellVolume ? _buyFillColor : _sellFillColor;

                    var rect = new RenderPosition(columnX, cellY, levelwidth, rowHeight);
                    _context.DrawRectangle(rect, fillColor, true);
                }
            }
        }

        if (highlightColor.HasValue)
        {
            // A highlight covers the full cell width, unlike the proportional fill.
            var rect = new RenderPosition(columnX, cellY, cellWidth, rowHeight);
            _context.DrawRectangle(rect, highlightColor.Value, true);
        }

        // Текст объёма (форматированное число справа)
        // Кэш строки объёма — обновляется только при изменении значения
        if (volume > 0 && cellWidth >= 15)
        {
            var volumeForText = _quoteVolumeMode ? price * volume : volume;
            // The formatted string is reused across frames for any level showing the same value.
            if (!_volumeTextCache.TryGetValue(volumeForText, out var text))
            {
                // Quote Vol (cluster mode): 0 decimals, Base Vol: transition thresholds
                text = _quoteVolumeMode
                    ? NumberFormatter.FormatQuantity(volumeForText)
                    : NumberFormatter.FormatQuantity(volumeForText, _settings.ClusterVolumeDecimalPlaces);
                _volumeTextCache[volumeForText] = text;
            }
            // Текст не должен выходить за пределы ячейки
            var maxTextWidth = cellWidth - 4 - 2;
            var textW = text.Length * _cachedCharWidth;
            if (textW > maxTextWidth && _cachedCharWidth > 0)
            {
                // When not even one character fits, the cell gets no text.
                var maxChars = maxTextWidth / _cachedCharWidth;
                if (maxChars > 0)
                {
                    text = text[..maxChars].TrimEnd('.', ',');
                    textW = text.Length * _cachedCharWidth;
                    // Right-aligned, 4px from the cell's right edge.
                    var textX = columnX + cellWidth - textW - 4;
                    var textY = cellY + (rowHeight - _settings.FontSize) / 2;
                    var textPos = new RenderPosition(textX, textY, 0, 0);
                    _context.DrawText(text, textPos, _textColor, _settings.FontSize);
                }
            }
            else
            {
                var textX = columnX + cellWidth - textW - 4;
                var textY = cellY + (rowHeight - _settings.FontSize) / 2;
                var textPos = new RenderPosition(textX, textY, 0, 0);
                _context.DrawText(text, textPos, _textColor, _settings.FontSize);
            }
        }

        if (_settings.ShowIntervalBorder)
        {
            // Each cell is outlined only when interval borders are enabled.
            var cellRect = new RenderPosition(columnX, cellY, cellWidth, rowHeight);
            _context.DrawRectangle(cellRect, _borderColor, false);
        }

        // Сохранить bounds максимальной ячейки для отрисовки рамки в конце
        if (isMaxVolumeLevel && volume > 0)
        {
            // Only levels with volume are framed, so a level of zero volume never gets a box.
            maxVolumeBoxes.Add((columnX, cellY, cellWidth, rowHeight));
        }
    }

    private void RenderIntervalBorder(int x, int y, int width, int height, decimal buyRatio)
    {
        RenderColor borderColor;

        // Bands of the buy share. For example, 0.6 gives the bull-mid colour, 0.5 the separator,
        // 0.3 the bear-mid colour and 0.2 the best-ask colour. A value of exactly 0.52 falls to
        // the separator, and exactly 0.25 to the best-ask colour.
        if (buyRatio >= 0.75m)
            borderColor = _bidBestColor;
        else if (buyRatio > 0.52m)
            borderColor = _intervalBorderBullMidColor;
        else if (buyRatio >= 0.48m)
            borderColor = _separatorColor;
        else if (buyRatio > 0.25m)
            borderColor = _intervalBorderBearMidColor;
        else
            borderColor = _askBestColor;

        var rect = new RenderPosition(x, y, width, height);
        _context.DrawRectangle(rect, borderColor, false);
        // The top edge is redrawn at 2px so it stands out from the thin outline.
        _context.DrawLine(x, y, x + width, y, borderColor, 2);
    }

    /// <summary>
    /// Агрегация уровней интервала под произвольный шаг цены.
    /// Округляет цену до ближайшей кратной effectiveTickSize и суммирует buy/sell объёмы.
    /// Результат отсортирован по цене по возрастанию.
    /// </summary>
    private List<ClusterRenderLevel> AggregateClusterLevels(IReadOnlyList<ClusterRenderLevel> sourceLevels, decimal effectiveTickSize)
    {
        if (effectiveTickSize <= 0 || sourceLevels.Count == 0)
            return sourceLevels.ToList();

        _aggregationBuffer.Clear();

        foreach (var level in sourceLevels)
        {
            // Rounds to the nearest multiple of the step, with halves going away from zero. For
            // example, step 0.5 and price 100.25 give 200.5, then 201, then 100.5; price 100.2
            // gives 200.4, then 200, then 100.0.
            var roundedPrice = Math.Round(level.Price / effectiveTickSize, MidpointRounding.AwayFromZero) * effectiveTickSize;

            if (!_aggregationBuffer.TryGetValue(roundedPrice, out var existing))
                existing = (0m, 0m);

            // Levels that round to the same price have their buy and sell volumes summed.
            existing.buyVol += level.BuyVolume;
            existing.sellVol += level.SellVolume;
            _aggregationBuffer[roundedPrice] = existing;
        }

        _sortedKeysBuffer.Clear();
        _sortedKeysBuffer.AddRange(_aggregationBuffer.Keys);
        // Sorting the keys puts the result in ascending price order, which the interval log relies
        // on for its price range.
        _sortedKeysBuffer.Sort();

        var result = new List<ClusterRenderLevel>(_aggregationBuffer.Count);
        foreach (var key in _sortedKeysBuffer)
        {
            var vol = _aggregationBuffer[key];
            result.Add(new ClusterRenderLevel(key, vol.buyVol, vol.sellVol));
        }

        return result;
    }

    #endregion
}
