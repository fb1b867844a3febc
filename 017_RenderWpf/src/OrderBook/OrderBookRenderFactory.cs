/*
 * Assembles order book rendering parts: each CreateRenderer call builds a new Skia render context
 * on the shared font provider, a new layout calculator and a renderer wired to both. It returns
 * the renderer with that same context, so the caller can give the context a canvas. The font
 * provider is required; logging is optional.
 */
using System;
using Microsoft.Extensions.Logging;
using Render.Abstractions.OrderBook;
using Render.Wpf.Common;

namespace Render.Wpf.OrderBook
{
    /// <summary>
    /// Фабрика для создания компонентов рендеринга книги заявок
    /// </summary>
    public sealed class OrderBookRenderFactory : IOrderBookRenderFactory
    {
        private readonly ILoggerFactory? _loggerFactory;
        private readonly SharedFontProvider _fontProvider;

        public OrderBookRenderFactory(SharedFontProvider fontProvider, ILoggerFactory? loggerFactory = null)
        {
            _fontProvider = fontProvider ?? throw new ArgumentNullException(nameof(fontProvider));
            _loggerFactory = loggerFactory;
        }


        /// <summary>
        /// Создает пару рендерер + контекст для OrderBook
        /// </summary>
        public (IOrderBookRenderer Renderer, IOrderBookRenderContext Context) CreateRenderer()
        {
            var context = new OrderBookSkiaRenderContext(_fontProvider);
            var layoutCalculator = CreateLayoutCalculator();
            // Without a logger factory the renderer gets a null logger.
            var logger = _loggerFactory?.CreateLogger<OrderBookRenderer>();

            var renderer = new OrderBookRenderer(context, layoutCalculator, logger);

            return (renderer, context);
        }

        /// <summary>
        /// Создает калькулятор раскладки для OrderBook
        /// </summary>
        public IOrderBookLayoutCalculator CreateLayoutCalculator()
        {
            // Returns a new calculator on every call, so nothing is shared between renderers.
            return new OrderBookLayoutCalculator();
        }
    }
}
