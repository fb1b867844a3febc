using Render.Abstractions.Common.Models;
using Render.Abstractions.Trades;
using Render.Wpf.Common;
using SkiaSharp;

namespace Render.Wpf.Trades;

/// <summary>
/// Контекст рендеринга для ленты сделок на основе SkiaSharp: кружки сделок, текст по центру,
/// пунктирные линии уровней. Canvas передаётся на каждый кадр через SetCanvas; до него и после
/// EndFrame все вызовы отрисовки ничего не делают.
/// </summary>
public sealed class TradesSkiaRenderContext : ITradesRenderContext
{
    private volatile SKCanvas? _canvas;
    private volatile bool _disposed;

    private readonly SharedFontProvider _fontProvider;
    private SKTypeface _typeface;

    private readonly Dictionary<uint, SKPaint> _fillPaintCache = new();
    private readonly Dictionary<(uint Color, int Thickness), SKPaint> _strokePaintCache = new();
    private readonly Dictionary<(uint Color, int FontSize), SKPaint> _textPaintCache = new();
    private readonly Dictionary<(uint Color, int Thickness), SKPaint> _dashedPaintCache = new();
    private readonly Dictionary<int, float> _charWidthCache = new();
    private readonly Dictionary<int, float> _charHeightCache = new();

    public TradesSkiaRenderContext(SharedFontProvider fontProvider)
    {
        _fontProvider = fontProvider ?? throw new ArgumentNullException(nameof(fontProvider));
        _typeface = fontProvider.Typeface;
        _fontProvider.FontChanged += OnFontChanged;
    }

    private void OnFontChanged(object? sender, EventArgs e)
    {
        // Text paints and measurements hold the old typeface; fill, stroke and dashed paints do not.
        _typeface = _fontProvider.Typeface;

        foreach (var paint in _textPaintCache.Values)
        {
            paint.Dispose();
        }
        _textPaintCache.Clear();

        _charWidthCache.Clear();
        _charHeightCache.Clear();
    }

    /// <summary>
    /// Устанавливает canvas для рендеринга
    /// </summary>
    public void SetCanvas(SKCanvas canvas)
    {
        _canvas = canvas;
    }

    /// <summary>
    /// Начать новый кадр рендеринга
    /// </summary>
    public void BeginFrame()
    {
    }

    /// <summary>
    /// Завершить кадр рендеринга
    /// </summary>
    public void EndFrame()
    {
        // Dropping the canvas makes every draw call a no-op until SetCanvas is called for the
        // next frame.
        _canvas = null;
    }

    /// <summary>
    /// Очищает область рендеринга указанным цветом
    /// </summary>
    public void Clear(RenderColor backgroundColor)
    {
        if (_disposed) return;
        _canvas?.Clear(ToSkColor(backgroundColor));
    }

    /// <summary>
    /// Рисует прямоугольник
    /// </summary>
    public void DrawRectangle(RenderPosition position, RenderColor color, bool filled)
    {
        if (_disposed || _canvas == null) return;

        var rect = new SKRect(position.X, position.Y,
                            position.X + position.Width,
                            position.Y + position.Height);

        var paint = filled ? GetFillPaint(color) : GetStrokePaint(color, 1);
        _canvas.DrawRect(rect, paint);
    }

    /// <summary>
    /// Рисует закругленный прямоугольник
    /// </summary>
    public void DrawRoundedRectangle(int x, int y, int width, int height, RenderColor color, bool filled, int cornerRadius)
    {
        if (_disposed || _canvas == null) return;

        var rect = new SKRect(x, y, x + width, y + height);
        var paint = filled ? GetFillPaint(color) : GetStrokePaint(color, 1);

        if (cornerRadius > 0)
            _canvas.DrawRoundRect(rect, cornerRadius, cornerRadius, paint);
        else
            _canvas.DrawRect(rect, paint);
    }

    /// <summary>
    /// Рисует линию
    /// </summary>
    public void DrawLine(int x1, int y1, int x2, int y2, RenderColor color, int thickness)
    {
        if (_disposed || _canvas == null) return;

        var paint = GetStrokePaint(color, thickness);
        _canvas.DrawLine(x1, y1, x2, y2, paint);
    }

    /// <summary>
    /// Рисует текст (позиция — левый верхний угол)
    /// </summary>
    public void DrawText(string text, RenderPosition position, RenderColor color, int fontSize)
    {
        if (_disposed || _canvas == null || string.IsNullOrEmpty(text))
            return;

        var paint = GetTextPaint(color, fontSize);
        // Same baseline rule as the order book context: 0.8 of the font size below position.Y.
        var fontDescent = fontSize * 0.8f;
        _canvas.DrawText(text, position.X, position.Y + fontDescent, paint);
    }

    /// <summary>
    /// Измеряет текст
    /// </summary>
    public TextMeasurement MeasureText(string text, int fontSize)
    {
        if (string.IsNullOrEmpty(text))
            return new TextMeasurement(0, fontSize);

        var charWidth = GetCachedCharWidth(fontSize);
        var lineHeight = GetCachedCharHeight(fontSize);

        // As in the order book context, every character counts as wide as an average digit.
        var width = (int)Math.Ceiling(text.Length * charWidth);
        var height = (int)Math.Ceiling(lineHeight);

        return new TextMeasurement(width, height);
    }

    /// <summary>
    /// Рисует закрашенный круг
    /// </summary>
    public void DrawFilledCircle(int centerX, int centerY, int radius, RenderColor fillColor)
    {
        if (_disposed || _canvas == null) return;

        _canvas.DrawCircle(centerX, centerY, radius, GetFillPaint(fillColor));
    }

    /// <summary>
    /// Рисует обводку круга
    /// </summary>
    public void DrawCircleStroke(int centerX, int centerY, int radius, RenderColor strokeColor, int strokeThickness)
    {
        if (_disposed || _canvas == null || strokeThickness <= 0) return;

        _canvas.DrawCircle(centerX, centerY, radius, GetStrokePaint(strokeColor, strokeThickness));
    }

    /// <summary>
    /// Рисует круг с заливкой и обводкой
    /// </summary>
    public void DrawCircle(int centerX, int centerY, int radius, RenderColor fillColor, RenderColor strokeColor, int strokeThickness)
    {
        DrawFilledCircle(centerX, centerY, radius, fillColor);
        DrawCircleStroke(centerX, centerY, radius, strokeColor, strokeThickness);
    }

    /// <summary>
    /// Рисует текст по центру указанной точки
    /// </summary>
    public void DrawTextCentered(string text, int centerX, int centerY, RenderColor color, int fontSize)
    {
        if (_disposed || _canvas == null || string.IsNullOrEmpty(text))
            return;

        var paint = GetTextPaint(color, fontSize);
        var textWidth = paint.MeasureText(text);
        var metrics = paint.FontMetrics;
        // Ascent is negative, so this puts the middle of the ascent-to-descent box on centerY.
        var baseline = centerY - (metrics.Ascent + metrics.Descent) / 2f;
        _canvas.DrawText(text, centerX - textWidth / 2f, baseline, paint);
    }

    /// <summary>
    /// Рисует пунктирную линию
    /// </summary>
    public void DrawDashedLine(int x1, int y1, int x2, int y2, RenderColor color, int thickness)
    {
        if (_disposed || _canvas == null) return;

        var colorKey = ColorToKey(color);
        var cacheKey = (colorKey, thickness);

        if (!_dashedPaintCache.TryGetValue(cacheKey, out var paint))
        {
            paint = new SKPaint
            {
                Color = ToSkColor(color),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = thickness,
                IsAntialias = false,
                PathEffect = SKPathEffect.CreateDash(new float[] { 4, 3 }, 0)
            };
            _dashedPaintCache[cacheKey] = paint;
        }

        _canvas.DrawLine(x1, y1, x2, y2, paint);
    }

    /// <summary>
    /// Кисть заливки с кэшированием по цвету (со сглаживанием, чтобы круги были ровными)
    /// </summary>
    private SKPaint GetFillPaint(RenderColor color)
    {
        var colorKey = ColorToKey(color);

        if (!_fillPaintCache.TryGetValue(colorKey, out var paint))
        {
            paint = new SKPaint
            {
                Color = ToSkColor(color),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            _fillPaintCache[colorKey] = paint;
        }

        return paint;
    }

    /// <summary>
    /// Кисть обводки с кэшированием по цвету и толщине
    /// </summary>
    private SKPaint GetStrokePaint(RenderColor color, int thickness)
    {
        var colorKey = ColorToKey(color);
        var cacheKey = (colorKey, thickness);

        if (!_strokePaintCache.TryGetValue(cacheKey, out var paint))
        {
            paint = new SKPaint
            {
                Color = ToSkColor(color),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = thickness,
                IsAntialias = true
            };
            _strokePaintCache[cacheKey] = paint;
        }

        return paint;
    }

    /// <summary>
    /// Кисть текста с кэшированием по цвету и размеру шрифта
    /// </summary>
    private SKPaint GetTextPaint(RenderColor color, int fontSize)
    {
        var colorKey = ColorToKey(color);
        var cacheKey = (colorKey, fontSize);

        if (!_textPaintCache.TryGetValue(cacheKey, out var paint))
        {
            // Dark text is drawn bold, as in the order book context.
            var isDark = color.R + color.G + color.B < 384;

            paint = new SKPaint
            {
                Color = ToSkColor(color),
                TextSize = fontSize,
                Typeface = _typeface,
                IsAntialias = true,
                FakeBoldText = isDark
            };
            _textPaintCache[cacheKey] = paint;
        }

        return paint;
    }

    private float GetCachedCharWidth(int fontSize)
    {
        if (!_charWidthCache.TryGetValue(fontSize, out var cachedWidth))
        {
            using var tempPaint = new SKPaint
            {
                TextSize = fontSize,
                Typeface = _typeface
            };

            cachedWidth = tempPaint.MeasureText("0123456789") / 10f;
            _charWidthCache[fontSize] = cachedWidth;
        }
        return cachedWidth;
    }

    private float GetCachedCharHeight(int fontSize)
    {
        if (!_charHeightCache.TryGetValue(fontSize, out var cachedHeight))
        {
            using var tempPaint = new SKPaint
            {
                TextSize = fontSize,
                Typeface = _typeface
            };

            var metrics = tempPaint.FontMetrics;
            cachedHeight = metrics.Descent - metrics.Ascent;
            _charHeightCache[fontSize] = cachedHeight;
        }
        return cachedHeight;
    }

    private static uint ColorToKey(RenderColor color)
    {
        return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
    }

    private static SKColor ToSkColor(RenderColor color)
    {
        return new SKColor(color.R, color.G, color.B, color.A);
    }

    /// <summary>
    /// Освобождает ресурсы
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        foreach (var paint in _fillPaintCache.Values)
            paint.Dispose();
        _fillPaintCache.Clear();

        foreach (var paint in _strokePaintCache.Values)
            paint.Dispose();
        _strokePaintCache.Clear();

        foreach (var paint in _textPaintCache.Values)
            paint.Dispose();
        _textPaintCache.Clear();

        foreach (var dashedPaint in _dashedPaintCache.Values)
        {
            dashedPaint.PathEffect?.Dispose();
            dashedPaint.Dispose();
        }
        _dashedPaintCache.Clear();

        _fontProvider.FontChanged -= OnFontChanged;
    }
}
