using Microsoft.Extensions.Logging;
using Render.Abstractions.Common;
using Render.Abstractions.Common.Models;
using Render.Abstractions.Trades;
using Render.Abstractions.Trades.Models;
using Render.Wpf.Common;

namespace Render.Wpf.Trades;

/// <summary>
/// Основной рендерер слоя сделок (кружки).
/// Координирует рендеринг, хранит только ценовые уровни для горизонтальных линий.
/// </summary>
/// <remarks>
/// Этот класс не знает о:
/// - Конкретных типах данных (данные уровней задаются через IRenderContext)
/// - Workflow'ах
/// - Конкретных реализациях контекстов
/// 
/// Это интерфейсно-ориентированный подход, который позволяет:
/// - Использовать разные бэкенды
/// - Тестировать с моками
/// - Не привязываться к конкретной реализации
/// </remarks>
public sealed class TradesRenderer : ITradesRenderer, IDisposable
{
    #region Fields

    private readonly ITradesRenderContext _context;
    private readonly ITradesLayoutCalculator _layoutCalculator;
    private readonly ILogger<TradesRenderer>? _logger;

    private TradesRenderSettings _settings = new();
    private TradesColorScheme _colorScheme = TradesColorScheme.Dark;
    private RenderArea _area;
    private bool _disposed;

    // Кеш для строк количества (чтобы не создавать каждый раз)
    private readonly Dictionary<decimal, string> _quantityStringCache = new(64);
    
    // Предвыделенный список для информации об отрисовке (чтобы избежать аллокаций)
    private readonly List<TickRenderInfo> _tickRenderInfos = new(64);
    
    // Кольцевой буфер для хранения тиков (вместо List с RemoveAt(0))
    private RingBuffer<StoredTick> _ticksBuffer;
    
    // Максимальный размер кэша строк (чтобы не расходовать память)
    private const int MaxCacheSize = 128;
    
    // Ценовые уровни (только данные, без бизнес-логики)
    private IReadOnlyList<PriceRenderLevel> _priceLevels = Array.Empty<PriceRenderLevel>();
    private IReadOnlyList<SignalRenderLevel> _signalLevels = Array.Empty<SignalRenderLevel>();
    private RenderColor _signalLevelColor = new(255, 255, 255, 210);
    private RenderColor _signalLevelHoverColor = new(200, 200, 200, 255);
    private decimal? _hoveredLevelPrice;
    private decimal? _hoveredSignalLevelPrice;

    // Предпросмотр добавляемой линии
    private decimal? _levelPreviewPrice;
    private RenderColor _levelPreviewColor = new(255, 255, 255, 255);
    private int _levelPreviewWidth = 1;
    private bool _levelPreviewDashed;
    
    // Данные синхронизации (приходят от OrderBook)
    private RenderSyncState? _syncState;

    // Данные линейки
    private RulerDisplayData? _rulerDisplayData;
    
    // Квот-режим: отображать quote volume (цена × объём) вместо base volume в кружках сделок.
    private bool _quoteVolumeMode;
    
    // Шаг отладочной сетки круглых уровней (0 = отключена)
    private int _roundLevelGridStep;
    
    // Счётчик кадров рендеринга
    private int _renderFrameCount;
    
    // Handle draggers
    private const int DragHandleRadius = 5;
    private const int DragHandleStrokeThickness = 2;
    private const int DragHandleOffsetFromEdge = 8;

    #endregion
    
    #region Constructor

    /// <summary>
    /// Создает новый экземпляр TradesRenderer.
    /// </summary>
    /// <param name="context">Контекст рендеринга (абстракция над графикой)</param>
    /// <param name="layoutCalculator">Калькулятор layout'а</param>
    /// <param name="logger">Оптионный логгер</param>
    /// <exception cref="ArgumentNullException">Если context или layoutCalculator равны null</exception>
    public TradesRenderer(
        ITradesRenderContext context,
        ITradesLayoutCalculator layoutCalculator,
        ILogger<TradesRenderer>? logger = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _layoutCalculator = layoutCalculator ?? throw new ArgumentNullException(nameof(layoutCalculator));
        _logger = logger;
        // The buffer capacity starts at MaxCacheSize and is replaced only when Initialize receives
        // a positive MaxTicksInBuffer.
        _ticksBuffer = new RingBuffer<StoredTick>(MaxCacheSize); // Начальный размер кольцевого буфера
    }
    
    #endregion
    
    #region ITradesRenderer Implementation
    
    /// <inheritdoc />
    public void Initialize(RenderArea area, TradesRenderSettings settings)
    {
        _area = area;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // Пересоздаём буфер, если размер изменился
        if (_ticksBuffer.Capacity != settings.MaxTicksInBuffer && settings.MaxTicksInBuffer > 0)
        {
            // Recreating the buffer drops every tick stored so far; a zero or negative
            // MaxTicksInBuffer keeps the current buffer.
            _ticksBuffer = new RingBuffer<StoredTick>(settings.MaxTicksInBuffer);
        }

        _logger?.LogInformation(
            "TradesRenderer инициализирован: {Width}x{Height}, мин диаметр: {MinDiam}, макс диаметр: {MaxDiam}",
            area.Width, area.Height, _settings.MinTickDiameter, _settings.MaxTickDiameter);
    }
    
    /// <summary>
    /// Устанавливает состояние синхронизации (координаты строк от OrderBook).
    /// </summary>
    public void SetSyncState(RenderSyncState syncState)
    {
        _syncState = syncState ?? throw new ArgumentNullException(nameof(syncState));

        _logger?.LogDebug(
            "SyncState обновлён, версия: {Version}, видимых цен: {Count}",
            syncState.Version, syncState.VisiblePricesCount);
    }

    /// <summary>
    /// Добавляет новый тик для рендеринга (с перерисовкой).
    /// </summary>
    public void AddTick(TradeRenderTick tick)
    {
        AddTickInternal(tick);
        // Each call draws a full frame; batch feeds should call AddTickInternal and then Render
        // once.
        Render();
    }

    /// <summary>
    /// Добавляет тик в буфер БЕЗ перерисовки.
    /// Используется для пушовой подписки, чтобы не рендерить на каждый тик отдельно —
    /// батч сохраняется, а Render() вызывается один раз за пакет событий.
    /// </summary>
    /// <param name="tick">Тик для добавления</param>
    public void AddTickInternal(TradeRenderTick tick)
    {
        var storedTick = new StoredTick
        {
            Tick = tick,
            ExecutionPrice = tick.Price // Для рендеринга кружка цена не агрегируется
        };
        
        _ticksBuffer.Add(storedTick);
        
        _logger?.LogDebug(
            "Тик добавлен: {Side} price={Price} объем={Qty}, всего тиков: {Count}",
            tick.Side, tick.Price, tick.Quantity, _ticksBuffer.Count);
    }
    
    /// <inheritdoc />
    public void Resize(RenderArea newArea)
    {
        _area = newArea;
        
        _logger?.LogDebug("TradesRenderer изменен размер: {Width}x{Height}", newArea.Width, newArea.Height);
    }

    /// <inheritdoc />
    public void UpdateSettings(TradesRenderSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Сбрасываем кэш строк — форматирование могло измениться (decimalPlaces)
        _quantityStringCache.Clear();
        Render();
    }

    /// <inheritdoc />
    public void SetRulerDisplayData(RulerDisplayData? data)
    {
        _rulerDisplayData = data;
    }
    
    /// <inheritdoc />
    public void SetQuoteVolumeMode(bool enabled)
    {
        if (_quoteVolumeMode != enabled)
        {
            _quoteVolumeMode = enabled;
            // The cached strings depend on the mode, because quote mode formats price × quantity
            // with a different formatter, so a mode change empties the cache.
            _quantityStringCache.Clear();
        }
    }
    
    /// <inheritdoc />
    public void SetRoundLevelGridStep(int step)
    {
        if (_roundLevelGridStep == step) return;
        _roundLevelGridStep = step;
        Render();
    }

    /// <inheritdoc />
    public void Render()
    {
        _renderFrameCount++;
        
        // 1. Начинаем кадр
        _context.BeginFrame();
        
        // 2. Очищаем
        _context.Clear(_colorScheme.Background);
        
        // The grid, level lines and preview are drawn before the early returns, so they appear
        // even when there are no ticks.
        DrawRoundLevelGrid(); // опциональная отладочная сетка круглых уровней
        
        // 2b. Рисуем ценовые уровни (горизонтальные линии)
        DrawPriceLevels();

        // 2c. Рисуем сигнальные уровни (пунктирные линии)
        DrawSignalLevelLines();

        // 2d. Рисуем предпросмотр добавляемой линии (поверх существующих, под кружками)
        DrawLevelPreview();
        
        if (_ticksBuffer.Count == 0)
        {
            DrawRuler();
            _context.EndFrame();
            return;
        }
        
        // 3. Вычисляем информацию об отрисовке (цвет, размер, позицию) — без сложных вычислений
        CalculateTicksRenderInfo();

        // All ticks can be filtered out, for example when no sync state is set yet or no price
        // maps to a row; the frame must still be closed.
        if (_tickRenderInfos.Count == 0)
        {
            DrawRuler();
            _context.EndFrame();
            return;
        }

        // 4. Рисуем связующую линию (под кружками, чтобы линия не рисовалась поверх кружков)
        DrawConnectingLine();
        
        // 5. Рисуем все кружки по порядку (от новых к старым, но т.к. предрассчитано — просто рисуем)
        DrawAllTicks();
        
        DrawRuler();

        // 6. Заканчиваем кадр
        _context.EndFrame();
    }
    
    /// <summary>
    /// Предварительный расчет информации об отрисовке тиков (позиция, цвет, размер, текст).
    /// </summary>
    private void CalculateTicksRenderInfo()
    {
        _tickRenderInfos.Clear();

        // Without row coordinates from the order book no tick can be placed, so the list stays
        // empty and Render draws only the levels.
        if (_syncState is null) return;

        var areaX = _area.X;
        var areaY = _area.Y;
        // rightEdge is a running cursor: each placed or skipped tick moves it to its own left edge
        // plus TickOverlap, so the next, older circle overlaps it by that amount.
        var rightEdge = _area.X + _area.Width - _settings.RightPadding;
        var bottomEdge = _area.Y + _area.Height;

        // Проходим по всем тикам от НОВЫХ к СТАРЫМ
        for (int i = _ticksBuffer.Count - 1; i >= 0; i--)
        {
            StoredTick storedTick = _ticksBuffer[i];
            TradeRenderTick tick = storedTick.Tick;

            // quoteVolumeMode: show price × quantity instead of base volume
            decimal displayValueRaw = _quoteVolumeMode ? tick.Price * tick.Quantity : tick.Quantity;

            // Формируем текст и вычисляем диаметр
            string text = FormatQuantity(displayValueRaw);
            int diameter = CalculateTickDiameter(text);
            // Example: diameter 25 gives radius 12, so the circle spans 24 pixels while the cursor
            // also moves by 24.
            int radius = diameter / 2;

            // Вычисляем позицию X этого тика
            int tickCenterX = rightEdge - radius;
            int tickLeftEdge = tickCenterX - radius;

            // Если тик выходит за левый край — все последующие тики тоже вне видимости
            if (tickLeftEdge < areaX)
            {
                // The cursor only moves left, so once one circle crosses the left edge every older
                // one would too and the loop can stop.
                break;
            }

            // Вычисляем позицию Y из сохранённой цены исполнения.
            int? tickCenterY = _syncState.GetYForPrice(storedTick.ExecutionPrice);

            // Fallback: в режиме агрегации цена тика может не совпадать
            // с клиентскими уровнями агрегации. Пробуем через округление до шага.
            if (!tickCenterY.HasValue && _syncState.PriceStepMultiplier > 1)
            {
                // Example: price 101.37 with effective tick 0.5 rounds down to 101.0, which is the
                // key the aggregated rows use.
                decimal aggregatedPrice = GetAggregatedPrice(storedTick.ExecutionPrice, _syncState.EffectiveTickSize);
                tickCenterY = _syncState.GetYForPrice(aggregatedPrice);
            }

            if (!tickCenterY.HasValue)
            {
                // Цена не найдена — пропускаем тик
                rightEdge = tickLeftEdge + _settings.TickOverlap;
                continue;
            }

            // Если центр кружка за верхним/нижним краем — пропускаем тик,
            // но продолжаем обход (более старые тики могут быть в видимой области)
            int centerYValue = tickCenterY.Value;
            // The check uses the centre only, so a circle near the top or bottom edge may be half
            // drawn.
            if (centerYValue > bottomEdge || centerYValue < areaY)
            {
                rightEdge = tickLeftEdge + _settings.TickOverlap;
                continue;
            }

            // Цвет кружка: Buy (маркет-покупка) — BuyFill, Sell (маркет-продажа) — SellFill
            RenderColor fillColor = tick.Side == TradeSide.Buy
                ? _colorScheme.BuyFill
                : _colorScheme.SellFill;

            // Entries are added newest first; DrawAllTicks keeps that order, so older circles are
            // painted over newer ones where they overlap.
            _tickRenderInfos.Add(new TickRenderInfo
            {
                CenterX = tickCenterX,
                CenterY = centerYValue,
                Radius = radius,
                Text = text,
                FillColor = fillColor
            });

            rightEdge = tickLeftEdge + _settings.TickOverlap;
        }
    }
    
    /// <summary>
    /// Рисует связующую линию между центрами тиков.
    /// </summary>
    private void DrawConnectingLine()
    {
        if (_tickRenderInfos.Count < 2) return;
        
        // Consecutive entries are joined, so skipped ticks leave no gap in the line: their
        // neighbours are connected directly.
        for (int i = 0; i < _tickRenderInfos.Count - 1; i++)
        {
            TickRenderInfo info1 = _tickRenderInfos[i];
            TickRenderInfo info2 = _tickRenderInfos[i + 1];
            
            _context.DrawLine(
                info1.CenterX,
                info1.CenterY,
                info2.CenterX,
                info2.CenterY,
                _colorScheme.ConnectingLine,
                _settings.ConnectingLineThickness);
        }
    }
    
    /// <summary>
    /// Рисует все кружки сделок.
    /// </summary>
    private void DrawAllTicks()
    {
        foreach (TickRenderInfo info in _tickRenderInfos)
        {
            // Рисуем кружок
            _context.DrawCircle(
                info.CenterX,
                info.CenterY,
                info.Radius,
                info.FillColor,
                _colorScheme.TickStroke,
                _settings.StrokeThickness);
            
            // Рисуем текст
            _context.DrawTextCentered(
                info.Text,
                info.CenterX,
                info.CenterY,
                _colorScheme.Text,
                _settings.FontSize);
        }
    }
    
    /// <summary>
    /// Форматирует объем с кэшированием строки.
    /// </summary>
    private string FormatQuantity(decimal quantity)
    {
        if (_quantityStringCache.TryGetValue(quantity, out var cached))
        {
            return cached;
        }
        
        // Форматируем в зависимости от режима
        int decimals = _settings.TradesVolumeDecimalPlaces;
        var formatted = _quoteVolumeMode
            ? NumberFormatter.FormatQuantity(quantity, decimals)
            : NumberFormatter.FormatTickQuantity(quantity, decimals);
        
        // Ограничиваем размер кэша
        if (_quantityStringCache.Count >= MaxCacheSize)
        {
            // At the limit the whole cache is dropped rather than evicting single entries, keeping
            // it at most MaxCacheSize strings.
            _quantityStringCache.Clear();
        }
        
        _quantityStringCache[quantity] = formatted;
        return formatted;
    }
    
    /// <summary>
    /// Вычисляет диаметр кружка на основе текста.
    /// </summary>
    private int CalculateTickDiameter(string text)
    {
        TextMeasurement measurement = _context.MeasureText(text, _settings.FontSize);
        // The diameter follows the measured text width plus padding on both sides, then is clamped
        // to the configured minimum and maximum.
        var diameter = measurement.Width + _settings.TextPadding * 2;
        
        // Ограничиваем диаметр
        if (diameter < _settings.MinTickDiameter)
        {
            diameter = _settings.MinTickDiameter;
        }
        else if (diameter > _settings.MaxTickDiameter)
        {
            diameter = _settings.MaxTickDiameter;
        }
        
        return diameter;
    }

    /// <summary>
    /// Получает агрегированную цену для поиска.
    /// При клиентской агрегации (multiplier > 1) цены округляются до шага агрегации.
    /// </summary>
    /// <param name="price">Исходная цена</param>
    /// <param name="effectiveTickSize">Эффективный шаг цен (tickSize × multiplier)</param>
    /// <returns>Цена для поиска в PriceToY</returns>
    private decimal GetAggregatedPrice(decimal price, decimal effectiveTickSize)
    {
        // A zero or negative step cannot be divided by, so the raw price is used for the lookup
        // instead.
        if (effectiveTickSize <= 0) return price;

        // Округляем вниз до шага агрегации: price / step * step
        return Math.Floor(price / effectiveTickSize) * effectiveTickSize;
    }
    
    /// <inheritdoc />
    public void Clear()
    {
        _ticksBuffer.Clear();
        _quantityStringCache.Clear();
        _tickRenderInfos.Clear();
        Render();
    }
    
    /// <inheritdoc />
    public void UpdateColorScheme(TradesColorScheme colorScheme)
    {
        _colorScheme = colorScheme;
        Render();
    }

    /// <inheritdoc />
    public void UpdateLevels(IReadOnlyList<PriceRenderLevel> priceLevels)
    {
        _priceLevels = priceLevels ?? Array.Empty<PriceRenderLevel>();
    }

    /// <inheritdoc />
    public void SetHoveredLevel(decimal? price)
    {
        _hoveredLevelPrice = price;
    }

    /// <inheritdoc />
    public void SetLevelPreview(decimal? price, RenderColor color, int width, bool dashed)
    {
        _levelPreviewPrice = price;
        _levelPreviewColor = color;
        // The preview width is at least 1 pixel even if 0 or a negative value is passed.
        _levelPreviewWidth = Math.Max(1, width);
        _levelPreviewDashed = dashed;
    }

    /// <inheritdoc />
    public decimal? ConvertYToPrice(int y)
    {
        return _syncState?.GetPriceForY(y);
    }

    /// <inheritdoc />
    public void UpdateSignalLevels(IReadOnlyList<SignalRenderLevel> signalLevels)
    {
        _signalLevels = signalLevels ?? Array.Empty<SignalRenderLevel>();
    }

    /// <inheritdoc />
    public decimal? GetSignalLevelAtY(int y, int tolerance = 4)
    {
        if (_signalLevels.Count == 0 || _syncState is null)
            return null;

        foreach (SignalRenderLevel level in _signalLevels)
        {
            int? levelY = GetYForLevelPrice(level.Price);
            if (levelY.HasValue && Math.Abs(levelY.Value - y) <= tolerance)
                return level.Price;
        }
        return null;
    }

    /// <inheritdoc />
    public void SetHoveredSignalLevel(decimal? price)
    {
        _hoveredSignalLevelPrice = price;
    }

    /// <inheritdoc />
    public void TriggerSignalLevel(decimal price)
    {
        // Анимация срабатывания уровней не используется — no-op.
    }

    /// <inheritdoc />
    public bool HasActiveSignalAnimation => false;

    /// <inheritdoc />
    public void SetSignalLevelColor(RenderColor color)
    {
        // The caller's alpha is replaced with a fixed 210; only the red channel decides which
        // hover grey is used.
        _signalLevelColor = new RenderColor(color.R, color.G, color.B, 210);
        // Hover — в зависимости от яркости цвета
        bool isLight = color.R > 128;
        _signalLevelHoverColor = isLight
            ? new RenderColor(150, 150, 150, 255)
            : new RenderColor(120, 120, 120, 255);
    }

    /// <inheritdoc />
    public IReadOnlyList<(decimal Price, int Y, RenderColor? Color)> GetSignalLevelPositions()
    {
        if (_signalLevels.Count == 0 || _syncState is null)
            return Array.Empty<(decimal, int, RenderColor?)>();

        var result = new List<(decimal, int, RenderColor?)>(_signalLevels.Count);
        foreach (SignalRenderLevel level in _signalLevels)
        {
            int? levelY = GetYForLevelPrice(level.Price);
            if (levelY.HasValue)
                result.Add((level.Price, levelY.Value, level.CustomColor));
        }
        return result;
    }

    /// <inheritdoc />
    public decimal? GetLevelAtY(int y, int tolerance = 4)
    {
        if (_priceLevels.Count == 0 || _syncState is null)
            return null;

        foreach (PriceRenderLevel level in _priceLevels)
        {
            int? levelY = GetYForLevelPrice(level.Price);
            if (levelY.HasValue && Math.Abs(levelY.Value - y) <= tolerance)
                return level.Price;
        }

        return null;
    }
    
    /// <summary>
    /// Находит Y-координату для цены уровня.
    /// При клиентской агрегации применяет округление до шага агрегации.
    /// </summary>
    public int? GetYForLevelPrice(decimal price)
    {
        // The null-forgiving operator relies on callers checking _syncState first; every caller
        // shown does so, but as a public method it throws on a null state.
        int? y = _syncState!.GetYForPrice(price);

        // Fallback: в режиме агрегации цены уровней могут быть сырыми,
        // а ключи PriceToY — агрегированными. Пробуем через округление до шага.
        if (!y.HasValue && _syncState.PriceStepMultiplier > 1)
        {
            decimal aggregatedPrice = GetAggregatedPrice(price, _syncState.EffectiveTickSize);
            y = _syncState.GetYForPrice(aggregatedPrice);
        }

        return y;
    }
    #endregion
    
    #region Price Levels Rendering

    /// <summary>
    /// Цвет ценовых уровней для светлой темы (чёрный с прозрачностью 80%).
    /// </summary>
    private static readonly RenderColor LevelColorLight = new(0, 0, 0, 210);

    /// <summary>
    /// Цвет ценовых уровней для тёмной темы (белый с прозрачностью 80%).
    /// </summary>
    private static readonly RenderColor LevelColorDark = new(255, 255, 255, 210);

    /// <summary>
    /// Цвет подсвеченных уровней для светлой темы (тёмно-серый).
    /// </summary>
    private static readonly RenderColor LevelColorLightHover = new(120, 120, 120, 255);

    /// <summary>
    /// Цвет подсвеченных уровней для тёмной темы (светло-серый).
    /// </summary>
    private static readonly RenderColor LevelColorDarkHover = new(150, 150, 150, 255);
    
    /// <summary>
    /// Рисует блок с показаниями линейки (многострочный текст на полупрозрачной подложке).
    /// </summary>
    private void DrawRuler()
    {
        if (_rulerDisplayData is null) return;

        var data = _rulerDisplayData.Value;

        // Формируем тексты для каждой строки
        var texts = new[]
        {
            data.PointsText,
            data.PercentText,
            data.PnlText,
            data.VolumeSumText
        };

        const int fontSize = 11;
        const int padding = 5;
        const int lineSpacing = 2;        
        int textHeight = fontSize;
        
        // Измеряем ширину каждого видимого текста
        int maxWidth = 0;
        int visibleCount = 0;
        var widths = new TextMeasurement[texts.Length];
        
        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] is not null)
            {
                widths[i] = _context.MeasureText(texts[i]!, fontSize);
                maxWidth = Math.Max(maxWidth, widths[i].Width);
                visibleCount++;
            }
        }

        if (visibleCount == 0) return;

        int lineGap = visibleCount > 1 ? 2 : 0;

        // Общая высота многострочного блока
        int blockHeight = textHeight * visibleCount + (visibleCount > 1 ? lineGap * (visibleCount - 1) : 0) + lineSpacing * 2;
        int blockWidth = maxWidth + padding * 2;

        // Позиция блока: справа, по центру строки линейки
        int blockX = _area.Width - blockWidth;
        int blockY = data.RowCenterY - blockHeight / 2;

        // Зажимаем по границам области
        if (blockY < 0) blockY = 0;
        // If the block is taller than the area, this pushes blockY negative after the top clamp,
        // so the bottom edge wins.
        if (blockY + blockHeight > _area.Height) blockY = _area.Height - blockHeight;

        // === Рисуем полупрозрачный контейнер под текстом ===
        RenderColor containerColor = new(
            _colorScheme.Background.R,
            _colorScheme.Background.G,
            _colorScheme.Background.B,
            230);
        
        _context.DrawRoundedRectangle(blockX, blockY, blockWidth, blockHeight, containerColor, true, 3);
        
        // Лёгкая рамка
        bool isLightBg = _colorScheme.Background.R < 100;
        RenderColor borderColor = isLightBg
            ? new(255, 255, 255, 60)  // белое для тёмного фона
            : new(0, 0, 0, 60);       // чёрное для светлого фона
        _context.DrawRoundedRectangle(blockX, blockY, blockWidth, blockHeight, borderColor, false, 3);

        // === Рисуем многострочный текст ===
        RenderColor textColor = isLightBg
            ? new(255, 255, 255, 220)  // белый текст на тёмном фоне
            : new(0, 0, 0, 220);       // чёрный текст на светлом фоне

        int currentY = blockY + lineSpacing;
        
        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] is null) continue;
            
            var measurement = widths[i];
            int textX = blockX + (blockWidth - measurement.Width) / 2;

            _context.DrawText(texts[i]!, RenderPosition.FromPoint(textX, currentY), textColor, fontSize);
            
            currentY += textHeight + lineGap;
        }
    }
   
    #endregion
    
    #region Resource Management
    private void DrawRoundLevelGrid()
    {
        // A zero tick size would make the division below throw, and without a step or sync state
        // there is no grid to draw.
        if (_roundLevelGridStep <= 0 || _syncState is null || _syncState.EffectiveTickSize <= decimal.Zero)
            return;

        int step = _roundLevelGridStep;
        decimal tickSize = _syncState.EffectiveTickSize;

        int areaX = _area.X;
        // This reduces to _area.Width, so each grid row spans the full layer width.
        int areaW = _area.X + _area.Width - areaX;
        foreach (var kvp in _syncState.PriceToY)
        {
            // A price row is a grid line when its index in ticks is a multiple of the step;
            // rounding absorbs decimal error in the division.
            if ((long)Math.Round(kvp.Key / tickSize) % step == 0)
            {
                _context.DrawRectangle(
                    new RenderPosition(areaX, kvp.Value, areaW, 1),
                    _colorScheme.RoundLevelGridColor,
                    true);
            }
        }
    }
    /// <summary>
    /// Рисует все ценовые уровни (горизонтальные линии на всю ширину слоя).
    /// </summary>
    private void DrawPriceLevels()
    {
        if (_priceLevels.Count == 0 || _syncState is null)
            return;

        // Цвет уровня в зависимости от темы
        bool isLightBg = _colorScheme.Background.R < 100;
        RenderColor defaultLevelColor = isLightBg ? LevelColorDark : LevelColorLight;
        RenderColor defaultHoverColor = isLightBg ? LevelColorDarkHover : LevelColorLightHover;

        int areaX = _area.X;
        int areaRight = _area.X + _area.Width;
        
        // Рисуем линии уровней и ручки
        foreach (PriceRenderLevel level in _priceLevels)
        {
            int? y = GetYForLevelPrice(level.Price);

            if (!y.HasValue)
                continue;

            // Проверяем, является ли уровень подсвеченным
            var isHovered = _hoveredLevelPrice.HasValue && _hoveredLevelPrice.Value == level.Price;

            RenderColor color = level.CustomColor ?? defaultLevelColor;

            // Настраиваем параметры линии в зависимости от состояния
            int lineWidth = level.CustomWidth ?? 1;
            // A hovered line is at least 2 pixels and always one wider than its normal width.
            int thickness = isHovered ? Math.Max(lineWidth + 1, 2) : lineWidth;

            // Рисуем горизонтальную линию на всю ширину области слоя
            _context.DrawLine(areaX, y.Value, areaRight, y.Value, isHovered ? defaultHoverColor : color, thickness);

            // Рисуем ручку для перетаскивания
            if (isHovered)
            {
                DrawDragHandle(areaRight - DragHandleOffsetFromEdge, y.Value, color);
            }
        }
    }

    /// <summary>
    /// Рисует сигнальные уровни (пунктирные линии).
    /// </summary>
    private void DrawSignalLevelLines()
    {
        if (_signalLevels.Count == 0 || _syncState is null)
            return;

        int areaX = _area.X;
        // Signal lines stop short of the right edge, leaving room for the handle placed just
        // inside their end.
        int areaEnd = _area.X + _area.Width - DragHandleOffsetFromEdge * 2;

        foreach (SignalRenderLevel level in _signalLevels)
        {
            int? y = GetYForLevelPrice(level.Price);

            if (!y.HasValue)
                continue;

            bool isHovered = _hoveredSignalLevelPrice.HasValue && _hoveredSignalLevelPrice.Value == level.Price;

            RenderColor color = level.CustomColor ?? _signalLevelColor;
            RenderColor lineColor = isHovered ? _signalLevelHoverColor : color;
            int signalWidth = level.CustomWidth ?? 1;
            int thickness = isHovered ? Math.Max(signalWidth + 1, 2) : signalWidth;

            // Пунктирная линия
            _context.DrawDashedLine(areaX, y.Value, areaEnd, y.Value, lineColor, thickness);

            // Handle при hovered — у правого края линии
            if (isHovered)
            {
                DrawDragHandle(areaEnd - DragHandleOffsetFromEdge, y.Value, color);
            }
        }
    }

    /// <summary>
    /// Отрисовывает предпросмотр добавляемой линии поверх существующих.
    /// </summary>
    private void DrawLevelPreview()
    {
        if (_levelPreviewPrice is null || _syncState is null)
            return;

        int? y = GetYForLevelPrice(_levelPreviewPrice.Value);
        if (!y.HasValue) return;

        int x1 = _area.X;
        int x2 = _area.X + _area.Width;

        if (_levelPreviewDashed)
        {
            _context.DrawDashedLine(x1, y.Value, x2, y.Value, _levelPreviewColor, _levelPreviewWidth);
            return;
        }

        _context.DrawLine(x1, y.Value, x2, y.Value, _levelPreviewColor, _levelPreviewWidth);
    }

    /// <summary>
    /// Отрисовывает ручку для перетаскивания ценовой линии.
    /// Ручка — это кружок с контуром цвета уровня, расположенный на правом краю области уровней.
    /// </summary>
    /// <param name="centerX">X-координата центра ручки (на правом краю области)</param>
    /// <param name="centerY">Y-координата центра ручки</param>
    /// <param name="lineColor">Цвет контура ручки (цвет уровня)</param>
    private void DrawDragHandle(int centerX, int centerY, RenderColor lineColor)
    {
        // Рисуем кружок с заливкой фона и контуром цвета уровня
        _context.DrawCircle(
            centerX,
            centerY,
            DragHandleRadius,
            _colorScheme.Background,
            lineColor,
            DragHandleStrokeThickness);
    }
    
    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // The renderer disposes the context it was given, so the context returned beside it by the
        // factory must not be used after this.
        _context.Dispose();
        _ticksBuffer.Clear();
        _quantityStringCache.Clear();
        _tickRenderInfos.Clear();

        _logger?.LogInformation("TradesRenderer освобожден");
    }
    
    #endregion

    #region Private Types

    /// <summary>
    /// Сохраненный тик для рендеринга.
    /// </summary>
    private readonly struct StoredTick
    {
        public TradeRenderTick Tick { get; init; }

        /// <summary>
        /// Цена исполнения, по которой определяется Y-координата кружка.
        /// </summary>
        public decimal ExecutionPrice { get; init; }
    }
    
    /// <summary>
    /// Информация об отрисовке тика (предрассчитанная).
    /// </summary>
    private readonly struct TickRenderInfo
    {
        /// <summary>
        /// X-координата центра кружка.
        /// </summary>
        public int CenterX { get; init; }

        /// <summary>
        /// Y-координата центра кружка.
        /// </summary>
        public int CenterY { get; init; }
        
        /// <summary>
        /// Радиус кружка.
        /// </summary>
        public int Radius { get; init; }
        
        /// <summary>
        /// Текст внутри кружка (объем).
        /// </summary>
        public string Text { get; init; }
        
        /// <summary>
        /// Цвет заливки кружка.
        /// </summary>
        public RenderColor FillColor { get; init; }
    }
    
    #endregion
}
