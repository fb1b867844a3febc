/*
 * Draws order book graphics onto a SkiaSharp canvas that the caller supplies per frame: SetCanvas
 * stores it, the draw calls paint onto it, and EndFrame drops it, so any draw made without a
 * canvas is skipped. Paints are created lazily, cached by a packed color key plus thickness or
 * font size, and reused until Dispose. Text paints and per-size measurements depend on the
 * provider's current typeface and are rebuilt when it raises FontChanged. Rectangles can also be
 * queued per color between BeginRectangleBatch and FlushRectangleBatch and drawn as one path per
 * color.
 */
using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook;
using Render.Wpf.Common;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace Render.Wpf.OrderBook
{
    /// <summary>
    /// Контекст рендеринга для OrderBook на основе SkiaSharp
    /// </summary>
    public sealed class OrderBookSkiaRenderContext : IOrderBookRenderContext
    {
        /// <summary>
        /// Set by SetCanvas and cleared by EndFrame; every drawing method returns early while it is
        /// null.
        /// </summary>
        private volatile SKCanvas? _canvas;
        /// <summary>
        /// Once Dispose sets this, the drawing methods return early; MeasureText does not check it.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// True only between BeginRectangleBatch and a FlushRectangleBatch that reaches the canvas;
        /// AddRectangleToBatch ignores rectangles while it is false.
        /// </summary>
        private bool _batchMode = false;

        private readonly SharedFontProvider _fontProvider;
        /// <summary>
        /// Copied from the provider at construction and replaced in OnFontChanged; text paints and
        /// measurement caches built from it must be rebuilt when it changes.
        /// </summary>
        private SKTypeface _typeface;

        /// <summary>
        /// Fill paints keyed by the ARGB value from ColorToKey; this context owns them and disposes
        /// them in Dispose.
        /// </summary>
        private readonly Dictionary<uint, SKPaint> _fillPaintCache = new Dictionary<uint, SKPaint>();
        private readonly Dictionary<(uint Color, int Thickness), SKPaint> _strokePaintCache = new();
        /// <summary>
        /// Text paints capture the typeface, so OnFontChanged disposes and empties this cache.
        /// </summary>
        private readonly Dictionary<(uint Color, int FontSize), SKPaint> _textPaintCache = new Dictionary<(uint, int), SKPaint>();
        /// <summary>
        /// Average digit width and line height per font size, used by MeasureText; both depend on
        /// the typeface.
        /// </summary>
        private readonly Dictionary<int, float> _charWidthCache = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _charHeightCache = new Dictionary<int, float>();

        /// <summary>
        /// A single path reused by DrawCellBorders, reset before each cell instead of being
        /// allocated per call.
        /// </summary>
        private readonly SKPath _cellBordersPath = new();
        private readonly Dictionary<(uint Color, int Thickness), SKPaint> _dashedPaintCache = new();
        /// <summary>
        /// One path per packed color that collects batched rectangles; paths are reset rather than
        /// removed between batches, so a color seen once keeps its path object.
        /// </summary>
        private readonly Dictionary<uint, SKPath> _batchedRectangles = new();

        public OrderBookSkiaRenderContext(SharedFontProvider fontProvider)
        {
            _fontProvider = fontProvider ?? throw new ArgumentNullException(nameof(fontProvider));
            _typeface = fontProvider.Typeface;
            // This subscription keeps the context attached to the provider until Dispose removes
            // it.
            _fontProvider.FontChanged += OnFontChanged;
        }

        /// <summary>
        /// Runs when the shared provider switches fonts. It takes the new typeface and drops
        /// everything built from the old one. Fill, stroke and dashed paints carry no typeface and
        /// are kept.
        /// </summary>
        private void OnFontChanged(object? sender, EventArgs e)
        {
            _typeface = _fontProvider.Typeface;

            // Clear text paint cache because typeface changed
            foreach (var paint in _textPaintCache.Values)
            {
                // Each old text paint is disposed before the cache is emptied; the next
                // GetTextPaint call then creates a fresh paint with the new typeface.
                paint.Dispose();
            }
            _textPaintCache.Clear();

            // Clear measurement caches
            _charWidthCache.Clear();
            _charHeightCache.Clear();
        }

        /// <summary>
        /// Устанавливает canvas для рендеринга
        /// </summary>
        public void SetCanvas(SKCanvas canvas)
        {
            // Must be called before drawing each frame, because EndFrame clears it.
            _canvas = canvas;
        }

        /// <summary>
        /// Начать новый кадр рендеринга
        /// </summary>
        public void BeginFrame()
        {
            // Минимальная реализация
        }

        /// <summary>
        /// Завершить кадр рендеринга
        /// </summary>
        public void EndFrame()
        {
            // Dropping the canvas reference makes later draws no-ops until SetCanvas is called
            // again.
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

            // Converts origin plus size into Skia's left, top, right, bottom form; for X=10 and
            // Width=40 the right edge is 50.
            var rect = new SKRect(position.X, position.Y,
                                position.X + position.Width,
                                position.Y + position.Height);

            // Outlines always use a 1-pixel stroke, whatever the caller draws.
            var paint = filled ? GetFillPaint(color) : GetStrokePaint(color, 1);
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
        /// Рисует закругленный прямоугольник
        /// </summary>
        public void DrawRoundedRectangle(int x, int y, int width, int height, RenderColor color, bool filled, int cornerRadius)
        {
            if (_disposed || _canvas == null) return;

            var rect = new SKRect(x, y, x + width, y + height);
            var paint = filled ? GetFillPaint(color) : GetStrokePaint(color, 1);

            // A zero or negative radius falls back to a plain rectangle.
            if (cornerRadius > 0)
                _canvas.DrawRoundRect(rect, cornerRadius, cornerRadius, paint);
            else
                _canvas.DrawRect(rect, paint);
        }


        /// <summary>
        /// Рисует текст
        /// </summary>
        public void DrawText(string text, RenderPosition position, RenderColor color, int fontSize)
        {
            if (_disposed || _canvas == null || string.IsNullOrEmpty(text))
                return;

            var paint = GetTextPaint(color, fontSize);
            // Skia positions text by its baseline, so the given Y is treated as the top of the
            // text and shifted down by 0.8 of the font size; at size 15 that is 12 pixels.
            var fontDescent = fontSize * 0.8f;
            _canvas.DrawText(text, position.X, position.Y + fontDescent, paint);
        }

        /// <summary>
        /// Измеряет текст
        /// </summary>
        public TextMeasurement MeasureText(string text, int fontSize)
        {
            // Empty text reports zero width and the font size itself as height, not the metric
            // height used below.
            if (string.IsNullOrEmpty(text))
                return new TextMeasurement(0, fontSize);

            // Every character is given the average digit width: if the ten digits measure 70 at
            // this size, charWidth is 7 and a 6-character string measures ceil(42) = 42.
            var charWidth = GetCachedCharWidth(fontSize);
            var lineHeight = GetCachedCharHeight(fontSize);

            var multilineWidth = (int)Math.Ceiling(text.Length * charWidth);
            // Height is one line of descent minus ascent, rounded up, whatever the text contains.
            var multilineHeight = (int)Math.Ceiling(lineHeight);

            return new TextMeasurement(multilineWidth, multilineHeight);
        }

        /// <summary>
        /// Получает или создает кисть для заливки с кэшированием по цвету
        /// </summary>
        private SKPaint GetFillPaint(RenderColor color)
        {
            var colorKey = ColorToKey(color);

            // On the first request for a color a paint is allocated; later requests return the
            // same instance.
            if (!_fillPaintCache.TryGetValue(colorKey, out var paint))
            {
                paint = new SKPaint
                {
                    Color = ToSkColor(color),
                    Style = SKPaintStyle.Fill,
                    IsAntialias = false
                };
                _fillPaintCache[colorKey] = paint;
            }

            return paint;
        }

        /// <summary>
        /// Получает или создает кисть для обводки с кэшированием по цвету и толщине
        /// </summary>
        private SKPaint GetStrokePaint(RenderColor color, int thickness)
        {
            var colorKey = ColorToKey(color);
            var cacheKey = (colorKey, thickness);

            // Thickness is part of the key, so one color at widths 1 and 2 yields two separate
            // paints.
            if (!_strokePaintCache.TryGetValue(cacheKey, out var paint))
            {
                paint = new SKPaint
                {
                    Color = ToSkColor(color),
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = thickness,
                    IsAntialias = false
                };
                _strokePaintCache[cacheKey] = paint;
            }

            return paint;
        }

        /// <summary>
        /// Получает или создает кисть для текста с кэшированием по цвету и размеру шрифта
        /// </summary>
        private SKPaint GetTextPaint(RenderColor color, int fontSize)
        {
            var colorKey = ColorToKey(color);
            var cacheKey = (colorKey, fontSize);

            if (!_textPaintCache.TryGetValue(cacheKey, out var paint))
            {
                // Auto-detect dark colors for bold text
                var isDark = color.R + color.G + color.B < 384; // Dark threshold

                paint = new SKPaint
                {
                    Color = ToSkColor(color),
                    TextSize = fontSize,
                    Typeface = _typeface,
                    IsAntialias = true,
                    FakeBoldText = isDark // Auto-bold dark colors
                };
                // The bold decision is made once per color and size key and is then reused with
                // the cached paint.
                _textPaintCache[cacheKey] = paint;
            }

            return paint;
        }

        /// <summary>
        /// Получает кэшированную ширину символа для указанного размера шрифта
        /// </summary>
        private float GetCachedCharWidth(int fontSize)
        {
            // Measured once per font size with a throwaway paint and kept until the font changes.
            if (!_charWidthCache.TryGetValue(fontSize, out var cachedWidth))
            {
                // Измеряем стандартный моноширинный символ
                using var tempPaint = new SKPaint
                {
                    TextSize = fontSize,
                    Typeface = _typeface
                };

                // Averages the width of the ten digits instead of measuring the actual text.
                cachedWidth = tempPaint.MeasureText("0123456789") / 10f; // Среднее для цифр
                _charWidthCache[fontSize] = cachedWidth;
            }
            return cachedWidth;
        }

        /// <summary>
        /// Получает кэшированную высоту для указанного размера шрифта
        /// </summary>
        private float GetCachedCharHeight(int fontSize)
        {
            if (!_charHeightCache.TryGetValue(fontSize, out var cachedHeight))
            {
                // Измеряем высоту шрифта используя метрики
                using var tempPaint = new SKPaint
                {
                    TextSize = fontSize,
                    Typeface = _typeface
                };

                var metrics = tempPaint.FontMetrics;
                // Skia reports ascent as negative, so descent minus ascent gives the full line
                // height as a positive value.
                cachedHeight = metrics.Descent - metrics.Ascent;
                _charHeightCache[fontSize] = cachedHeight;
            }
            return cachedHeight;
        }

        /// <summary>
        /// Преобразует RenderColor в uint ключ для кэширования
        /// </summary>
        private static uint ColorToKey(RenderColor color)
        {
            // Packs alpha, red, green and blue into one 32-bit ARGB value; A=255, R=16, G=32, B=48
            // gives 0xFF102030. FlushRectangleBatch reverses these shifts to rebuild the color.
            return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
        }

        /// <summary>
        /// Преобразует RenderColor в SKColor
        /// </summary>
        private static SKColor ToSkColor(RenderColor color)
        {
            // SKColor takes alpha as its last argument, unlike the order in the packed key.
            return new SKColor(color.R, color.G, color.B, color.A);
        }

        #region Batch Rendering Methods

        /// <summary>
        /// Рисует только вертикальные и горизонтальные линии ячейки (top и left границы) одной операцией
        /// </summary>
        public void DrawCellBorders(int x, int y, int width, int height, RenderColor color, int thickness)
        {
            if (_disposed || _canvas == null) return;

            var paint = GetStrokePaint(color, thickness);

            // Reset removes the previous cell's lines, so only this cell's two segments are drawn.
            _cellBordersPath.Reset();
            // Только две линии: верх и слева (чтобы избежать дублирования с соседними ячейками)
            _cellBordersPath.MoveTo(x, y);                    // Top border
            _cellBordersPath.LineTo(x + width, y);

            _cellBordersPath.MoveTo(x, y);                    // Left border  
            _cellBordersPath.LineTo(x, y + height);

            // Both segments go out in one draw call with the stroke paint for this color and
            // thickness.
            _canvas.DrawPath(_cellBordersPath, paint);
        }

        /// <summary>
        /// Начинает batch-рендеринг прямоугольников
        /// </summary>
        public void BeginRectangleBatch()
        {
            // Rectangles passed to AddRectangleToBatch before this point are dropped, because
            // batch mode is off until here.
            _batchMode = true;

            // Очищаем все пути для нового batch
            foreach (var batchedPath in _batchedRectangles.Values)
                batchedPath.Reset();
        }

        /// <summary>
        /// Добавляет прямоугольник в batch по цвету
        /// </summary>
        public void AddRectangleToBatch(int x, int y, int width, int height, RenderColor color)
        {
            if (!_batchMode) return;

            var colorKey = ColorToKey(color);

            if (!_batchedRectangles.TryGetValue(colorKey, out var path))
            {
                path = new SKPath();
                _batchedRectangles[colorKey] = path;
            }

            // Rectangles of one color build up in a single path, so many cells of that color cost
            // one draw at flush.
            path.AddRect(new SKRect(x, y, x + width, y + height));
        }

        /// <summary>
        /// Рисует все прямоугольники batch операцией по цвету
        /// </summary>
        public void FlushRectangleBatch()
        {
            // With no canvas or after disposal this returns before leaving batch mode; the queued
            // paths stay until the next BeginRectangleBatch resets them.
            if (_disposed || !_batchMode || _canvas == null) return;

            // Batch mode ends before drawing, so further AddRectangleToBatch calls are ignored
            // until a new batch begins.
            _batchMode = false;

            // Рисуем каждый цвет отдельной операцией
            foreach (var kvp in _batchedRectangles)
            {
                var path = kvp.Value;
                // Colors with no rectangles in this batch still hold an empty reset path and are
                // skipped.
                if (path.IsEmpty) continue;
                var colorKey = kvp.Key;

                // Конвертируем ключ обратно в цвет
                var a = (byte)(colorKey >> 24);
                var r = (byte)(colorKey >> 16);
                var g = (byte)(colorKey >> 8);
                var b = (byte)colorKey;
                var color = new RenderColor(r, g, b, a);

                // The rebuilt color packs back to the same key, so the fill paint cache returns
                // the existing paint.
                var paint = GetFillPaint(color);
                _canvas.DrawPath(path, paint);
            }
        }

        /// <summary>
        /// Рисует пунктирную линию
        /// </summary>
        public void DrawDashedLine(int x1, int y1, int x2, int y2, RenderColor color, int thickness)
        {
            if (_disposed || _canvas == null) return;

            var colorKey = ColorToKey(color);
            var cacheKey = (colorKey, thickness);

            // Dashed paints have their own cache because they differ from plain stroke paints of
            // the same key only by the dash effect.
            if (!_dashedPaintCache.TryGetValue(cacheKey, out var paint))
            {
                // The dash pattern draws 4 units and then skips 3, starting at phase 0.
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

        #endregion

        /// <summary>
        /// Освобождает ресурсы
        /// </summary>
        public void Dispose()
        {
            // A second call returns at once, so resources are released only once.
            if (_disposed)
                return;

            // Set before anything is released, so drawing calls made after this point return
            // early.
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


            _cellBordersPath?.Dispose();

            // Освобождаем batch-операции
            foreach (var dashedPaint in _dashedPaintCache.Values)
            {
                // The dash effect is disposed along with each dashed paint.
                dashedPaint.PathEffect?.Dispose();
                dashedPaint.Dispose();
            }
            _dashedPaintCache.Clear();

            foreach (var batchedPath in _batchedRectangles.Values)
                batchedPath.Dispose();
            _batchedRectangles.Clear();

            // Unsubscribing stops the provider from calling OnFontChanged on this disposed
            // context.
            _fontProvider.FontChanged -= OnFontChanged;
        }
    }
}
