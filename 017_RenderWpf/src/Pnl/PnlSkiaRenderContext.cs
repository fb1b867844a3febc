/*
 * Draws PnL visuals onto a SkiaSharp canvas handed in for each frame, reusing paints and text
 * metrics cached by color, stroke thickness and font size. A caller sets the canvas before
 * drawing, and EndFrame drops it, after which every draw call returns without drawing until the
 * next SetCanvas. When the shared font provider raises FontChanged, the typeface is swapped and
 * text paints and metrics are discarded so they are rebuilt with the new font. Dispose releases
 * every cached paint and unsubscribes from the provider.
 */
using System;
using System.Collections.Generic;
using Render.Abstractions.Common;
using Render.Abstractions.Common.Models;
using Render.Abstractions.Pnl;
using Render.Wpf.Common;
using SkiaSharp;

namespace Render.Wpf.Pnl;

public sealed class PnlSkiaRenderContext : IPnlRenderContext
{
    /// <summary>
    /// Held only between SetCanvas and EndFrame; null means draw calls do nothing.
    /// </summary>
    private SKCanvas? _canvas;
    private bool _disposed;
    private readonly SharedFontProvider _fontProvider;
    private SKTypeface _typeface;

    /// <summary>
    /// Keyed by packed ARGB, with the top bit flipped for antialiased paints.
    /// </summary>
    private readonly Dictionary<uint, SKPaint> _fillPaintCache = new();
    private readonly Dictionary<(uint Color, int Thickness), SKPaint> _strokePaintCache = new();
    private readonly Dictionary<(uint Color, int FontSize), SKPaint> _textPaintCache = new();
    /// <summary>
    /// Average digit width per font size, used to estimate text width without measuring each
    /// string.
    /// </summary>
    private readonly Dictionary<int, float> _charWidthCache = new();
    private readonly Dictionary<int, float> _charHeightCache = new();

    public PnlSkiaRenderContext(SharedFontProvider fontProvider)
    {
        _fontProvider = fontProvider ?? throw new ArgumentNullException(nameof(fontProvider));
        _typeface = fontProvider.Typeface;
        // This subscription is removed in Dispose.
        _fontProvider.FontChanged += OnFontChanged;
    }

    private void OnFontChanged(object? sender, EventArgs e)
    {
        _typeface = _fontProvider.Typeface;
        // Text paints carry the old typeface, so they are disposed and rebuilt lazily; fill and
        // stroke paints do not use the font and are kept.
        foreach (var paint in _textPaintCache.Values)
        {
            paint.Dispose();
        }
        _textPaintCache.Clear();
        _charWidthCache.Clear();
        _charHeightCache.Clear();
    }

    public void SetCanvas(SKCanvas canvas)
    {
        _canvas = canvas;
    }

    public void BeginFrame()
    {
    }

    public void EndFrame()
    {
        // Clearing the canvas reference stops drawing onto a canvas that belongs to the finished
        // frame.
        _canvas = null;
    }

    public void Clear(RenderColor backgroundColor)
    {
        _canvas?.Clear(ToSkColor(backgroundColor));
    }

    public void DrawRectangle(RenderPosition position, RenderColor color, bool filled)
    {
        if (_canvas == null) return;

        var rect = new SKRect(position.X, position.Y, position.X + position.Width, position.Y + position.Height);

        // Plain rectangles are drawn without antialiasing, unlike rounded ones.
        var paint = filled 
            ? GetFillPaint(color, antiAlias: false) 
            : GetStrokePaint(color, thickness: 1, antiAlias: false);
        _canvas.DrawRect(rect, paint);
    }

    public void DrawRoundedRectangle(int x, int y, int width, int height, RenderColor color, bool filled, int cornerRadius)
    {
        if (_canvas == null) return;

        var rect = new SKRect(x, y, x + width, y + height);

        var paint = filled 
            ? GetFillPaint(color, antiAlias: true) 
            : GetStrokePaint(color, thickness: 1, antiAlias: true);

        // A corner radius of zero or less falls back to a square-cornered rectangle.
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
        if (_canvas == null) return;

        var paint = GetStrokePaint(color, thickness, antiAlias: false);
        _canvas.DrawLine(x1, y1, x2, y2, paint);
    }

    public void DrawText(string text, RenderPosition position, RenderColor color, int fontSize)
    {
        if (_canvas == null || string.IsNullOrEmpty(text)) return;

        var paint = GetTextPaint(color, fontSize);
        // Callers give the top of the text but Skia draws from the baseline, so the baseline is
        // placed 0.8 of the font size down; size 12 puts it 9.6 pixels below Y.
        var baseline = fontSize * 0.8f;
        _canvas.DrawText(text, position.X, position.Y + baseline, paint);
    }

    public TextMeasurement MeasureText(string text, int fontSize)
    {
        // Empty or null text measures zero wide but still reports the font size as its height.
        if (string.IsNullOrEmpty(text))
            return new TextMeasurement(0, fontSize);

        var charWidth = GetCachedCharWidth(fontSize);
        var charHeight = GetCachedCharHeight(fontSize);
        // Every character is assumed to be as wide as an average digit: 5 characters at 7.3 give
        // 36.5, rounded up to 37.
        var width = (int)Math.Ceiling(text.Length * charWidth);
        var height = (int)Math.Ceiling(charHeight);

        return new TextMeasurement(width, height);
    }

    private SKPaint GetFillPaint(RenderColor color, bool antiAlias)
    {
        var key = ColorToKey(color);
        // Flipping the high bit gives antialiased and plain paints of the same color separate
        // cache entries.
        if (antiAlias) key ^= 0x80000000u;

        if (!_fillPaintCache.TryGetValue(key, out var paint))
        {
            paint = new SKPaint
            {
                Color = ToSkColor(color),
                Style = SKPaintStyle.Fill,
                IsAntialias = antiAlias
            };
            _fillPaintCache[key] = paint;
        }
        return paint;
    }

    private SKPaint GetStrokePaint(RenderColor color, int thickness, bool antiAlias)
    {
        var key = ColorToKey(color);
        if (antiAlias) key ^= 0x80000000u;
        // Thickness is part of the key, so each width gets its own stroke paint.
        var cacheKey = (key, thickness);

        if (!_strokePaintCache.TryGetValue(cacheKey, out var paint))
        {
            paint = new SKPaint
            {
                Color = ToSkColor(color),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = thickness,
                IsAntialias = antiAlias
            };
            _strokePaintCache[cacheKey] = paint;
        }
        return paint;
    }

    private SKPaint GetTextPaint(RenderColor color, int fontSize)
    {
        var key = ColorToKey(color);
        var cacheKey = (key, fontSize);

        if (!_textPaintCache.TryGetValue(cacheKey, out var paint))
        {
            paint = new SKPaint
            {
                Color = ToSkColor(color),
                TextSize = fontSize,
                Typeface = _typeface,
                IsAntialias = true,
                FakeBoldText = true
            };
            _textPaintCache[cacheKey] = paint;
        }
        return paint;
    }

    private float GetCachedCharWidth(int fontSize)
    {
        if (!_charWidthCache.TryGetValue(fontSize, out var charWidth))
        {
            using var tempPaint = new SKPaint { TextSize = fontSize, Typeface = _typeface };
            var testString = "0123456789";
            var totalWidth = tempPaint.MeasureText(testString);
            // The digit string's total width divided by its 10 characters gives the per-character
            // average.
            charWidth = totalWidth / testString.Length;
            _charWidthCache[fontSize] = charWidth;
        }
        return charWidth;
    }

    private float GetCachedCharHeight(int fontSize)
    {
        if (!_charHeightCache.TryGetValue(fontSize, out var charHeight))
        {
            using var tempPaint = new SKPaint { TextSize = fontSize, Typeface = _typeface };
            var metrics = tempPaint.FontMetrics;
            // Ascent is negative in Skia metrics, so descent minus ascent is the full line height.
            charHeight = metrics.Descent - metrics.Ascent;
            _charHeightCache[fontSize] = charHeight;
        }
        return charHeight;
    }

    private static uint ColorToKey(RenderColor color) =>
        ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;

    private static SKColor ToSkColor(RenderColor color) =>
        new(color.R, color.G, color.B, color.A);

    public void Dispose()
    {
        // The flag makes a second Dispose call return without releasing anything again.
        if (_disposed) return;
        _disposed = true;

        foreach (var paint in _fillPaintCache.Values)
        {
            paint.Dispose();
        }
        _fillPaintCache.Clear();

        foreach (var paint in _strokePaintCache.Values)
        {
            paint.Dispose();
        }
        _strokePaintCache.Clear();

        foreach (var paint in _textPaintCache.Values)
        {
            paint.Dispose();
        }
        _textPaintCache.Clear();

        // Unsubscribing means a later font change no longer calls into this disposed context.
        _fontProvider.FontChanged -= OnFontChanged;
    }
}
