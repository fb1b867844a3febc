/*
 * Draws rectangles, lines and text onto a SkiaSharp canvas that SetCanvas supplies for each frame
 * and EndFrame drops; any drawing call made with no canvas set, or after Dispose, does nothing.
 * Paints are cached by colour plus stroke thickness or font size, so repeated frames reuse the
 * same SKPaint objects. Text is measured from a per-size average digit width and line height
 * rather than from the actual string. When the shared font provider raises FontChanged, the new
 * typeface is adopted and every cached text paint and measurement built from the old one is
 * discarded, while fill and stroke paints are kept. Dispose frees all cached paints and
 * unsubscribes from the provider.
 */
using Render.Abstractions.Cluster;
using Render.Abstractions.Common;
using Render.Abstractions.Common.Models;
using Render.Wpf.Common;
using SkiaSharp;

namespace Render.Wpf.Cluster;

/// <summary>
/// Cluster 专用 SkiaSharp 渲染上下文
///
/// 实现 IClusterRenderContext 接口。
/// 无 UI 依赖，可在任意线程使用。
/// 由 ClusterRenderer 持有并负责释放。
///
/// 线程安全：通过 _disposed 标志防止 Dispose 后继续渲染
/// </summary>
public sealed class ClusterSkiaRenderContext : IClusterRenderContext
{
    /// <summary>
    /// Only valid between SetCanvas and EndFrame; every draw method checks it for null.
    /// </summary>
    private volatile SKCanvas? _canvas;
    private volatile bool _disposed;
    private readonly SharedFontProvider _fontProvider;
    /// <summary>
    /// Not readonly because OnFontChanged replaces it, and later text paints and measurements take
    /// the new value.
    /// </summary>
    private SKTypeface _typeface;

    // SKPaint 缓存 - 避免每次渲染都创建新对象
    private readonly Dictionary<uint, SKPaint> _fillPaintCache = new();
    /// <summary>
    /// Keyed by packed ARGB colour and thickness, so the same colour at widths 1 and 2 uses two
    /// distinct paints.
    /// </summary>
    private readonly Dictionary<(uint color, int thickness), SKPaint> _strokePaintCache = new();
    private readonly Dictionary<(uint color, int fontSize), SKPaint> _textPaintCache = new();

    // 文字测量缓存
    private readonly Dictionary<int, float> _charWidthCache = new();
    /// <summary>
    /// Both measurement caches are keyed only by font size, since they depend on the typeface
    /// alone.
    /// </summary>
    private readonly Dictionary<int, float> _charHeightCache = new();

    public ClusterSkiaRenderContext(SharedFontProvider fontProvider)
    {
        _fontProvider = fontProvider ?? throw new ArgumentNullException(nameof(fontProvider));
        _typeface = fontProvider.Typeface;

        _fontProvider.FontChanged += OnFontChanged;
    }

    /// <summary>
    /// Text paints embed the old typeface, so they are disposed and rebuilt lazily on next use;
    /// fill and stroke paints carry no font and survive.
    /// </summary>
    private void OnFontChanged(object? sender, EventArgs e)
    {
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
    /// 设置 Canvas（由 ClusterRenderer 在渲染前调用）
    /// </summary>
    public void SetCanvas(SKCanvas canvas)
    {
        _canvas = canvas;
    }

    public void BeginFrame()
    {
    }

    public void EndFrame()
    {
        // Clearing the reference stops draws after the frame from touching a canvas the caller may
        // have released.
        _canvas = null;
    }

    public void Clear(RenderColor backgroundColor)
    {
        if (_disposed) return;
        _canvas?.Clear(ToSkColor(backgroundColor));
    }

    public void DrawRectangle(RenderPosition position, RenderColor color, bool filled)
    {
        if (_disposed || _canvas == null) return;

        var rect = new SKRect(
            (float)position.X,
            (float)position.Y,
            (float)(position.X + position.Width),
            (float)(position.Y + position.Height));

        // Outlined rectangles always use a 1-pixel stroke.
        var paint = filled ? GetFillPaint(color) : GetStrokePaint(color, 1);
        _canvas.DrawRect(rect, paint);
    }

    public void DrawRoundedRectangle(int x, int y, int width, int height, RenderColor color, bool filled, int cornerRadius)
    {
        if (_disposed || _canvas == null) return;

        var rect = new SKRect(x, y, x + width, y + height);
        var paint = filled ? GetFillPaint(color) : GetStrokePaint(color, 1);

        // A zero or negative radius falls back to a plain square-cornered rectangle.
        if (cornerRadius > 0)
        {
            _canvas.DrawRoundRect(rect, cornerRadius, cornerRadius, paint);
        }
        else
        {
            _canvas.DrawRect(rect, paint);
        }
    }

    public void DrawLine(int x1, int y1, int x2, int y2, RenderColor color, int thickness)
    {
        if (_disposed || _canvas == null) return;

        var paint = GetStrokePaint(color, thickness);
        _canvas.DrawLine(x1, y1, x2, y2, paint);
    }

    public void DrawText(string text, RenderPosition position, RenderColor color, int fontSize)
    {
        if (_disposed || _canvas == null || string.IsNullOrEmpty(text)) return;

        var paint = GetTextPaint(color, fontSize);
        // 垂直居中补偿：fontSize * 0.8 约等于 Ascent 绝对值
        var baseline = position.Y + fontSize * 0.8f;
        _canvas.DrawText(text, (float)position.X, baseline, paint);
    }

    public TextMeasurement MeasureText(string text, int fontSize)
    {
        if (string.IsNullOrEmpty(text))
            return new TextMeasurement(0, fontSize);

        // Width is text length times the average digit width, e.g. 3 characters at 7.3 gives 21.9,
        // rounded up to 22.
        var charWidth = GetCachedCharWidth(fontSize);
        var charHeight = GetCachedCharHeight(fontSize);

        return new TextMeasurement(
            (int)Math.Ceiling(text.Length * charWidth),
            (int)Math.Ceiling(charHeight));
    }

    public void Dispose()
    {
        // A second Dispose returns here, so paints are never disposed twice.
        if (_disposed) return;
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

        _fontProvider.FontChanged -= OnFontChanged;
    }

    private SKColor ToSkColor(RenderColor color) => new(color.R, color.G, color.B, color.A);

    /// <summary>
    /// Packs the colour into one ARGB integer, e.g. A 255, R 16, G 32, B 48 becomes 0xFF102030.
    /// </summary>
    private uint ToColorKey(RenderColor color) =>
        ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;

    private SKPaint GetFillPaint(RenderColor color)
    {
        var key = ToColorKey(color);
        if (!_fillPaintCache.TryGetValue(key, out var paint))
        {
            paint = new SKPaint
            {
                Color = ToSkColor(color),
                IsAntialias = false,
                Style = SKPaintStyle.Fill
            };
            _fillPaintCache[key] = paint;
        }
        return paint;
    }

    private SKPaint GetStrokePaint(RenderColor color, int thickness)
    {
        var key = ToColorKey(color);
        var fullKey = (key, thickness);
        if (!_strokePaintCache.TryGetValue(fullKey, out var paint))
        {
            paint = new SKPaint
            {
                Color = ToSkColor(color),
                IsAntialias = false,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = thickness
            };
            _strokePaintCache[fullKey] = paint;
        }
        return paint;
    }

    private SKPaint GetTextPaint(RenderColor color, int fontSize)
    {
        var key = ToColorKey(color);
        var fullKey = (key, fontSize);
        if (!_textPaintCache.TryGetValue(fullKey, out var paint))
        {
            // A channel sum below 384, roughly half the 765 maximum, counts as dark; (100,100,100)
            // sums to 300 and gets faux bold, while (200,200,0) sums to 400 and does not.
            var isDark = color.R + color.G + color.B < 384;
            paint = new SKPaint
            {
                Color = ToSkColor(color),
                TextSize = fontSize,
                Typeface = _typeface,
                IsAntialias = true,
                FakeBoldText = isDark
            };
            _textPaintCache[fullKey] = paint;
        }
        return paint;
    }

    private float GetCachedCharWidth(int fontSize)
    {
        if (!_charWidthCache.TryGetValue(fontSize, out var width))
        {
            using var tempPaint = new SKPaint { TextSize = fontSize, Typeface = _typeface };
            // Averaging ten digits gives one width per character that is reused for any text at
            // that size.
            width = tempPaint.MeasureText("0123456789") / 10f;
            _charWidthCache[fontSize] = width;
        }
        return width;
    }

    private float GetCachedCharHeight(int fontSize)
    {
        if (!_charHeightCache.TryGetValue(fontSize, out var height))
        {
            using var tempPaint = new SKPaint { TextSize = fontSize, Typeface = _typeface };
            var metrics = tempPaint.FontMetrics;
            // Ascent is negative above the baseline, so subtracting it yields the full line
            // height.
            height = metrics.Descent - metrics.Ascent;
            _charHeightCache[fontSize] = height;
        }
        return height;
    }
}
