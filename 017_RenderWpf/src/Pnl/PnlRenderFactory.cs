using Microsoft.Extensions.Logging;
using Render.Abstractions.Pnl;
using Render.Abstractions.Pnl.Models;
using Render.Wpf.Common;

namespace Render.Wpf.Pnl;

/// <summary>
/// Фабрика для создания PnlRenderer и его контекста.
/// </summary>
public sealed class PnlRenderFactory : IPnlRenderFactory
{
    private readonly SharedFontProvider _fontProvider;
    private readonly ILoggerFactory? _loggerFactory;

    /// <summary>
    /// Создает новый экземпляр PnlRenderFactory.
    /// </summary>
    /// <param name="fontProvider">Провайдер шрифтов</param>
    /// <param name="loggerFactory">Фабрика логгеров (опционально)</param>
    public PnlRenderFactory(SharedFontProvider fontProvider, ILoggerFactory? loggerFactory = null)
    {
        _fontProvider = fontProvider ?? throw new ArgumentNullException(nameof(fontProvider));
        _loggerFactory = loggerFactory;
    }

    /// <inheritdoc />
    public (IPnlRenderer Renderer, IPnlRenderContext Context) CreateRenderer()
    {
        return CreateRenderer(PnlColorScheme.Dark);
    }

    /// <inheritdoc />
    public (IPnlRenderer Renderer, IPnlRenderContext Context) CreateRenderer(PnlColorScheme colorScheme)
    {
        // Each call builds a fresh pair; the caller sets the canvas on the returned context.
        var context = new PnlSkiaRenderContext(_fontProvider);
        var logger = _loggerFactory?.CreateLogger<PnlRenderer>();
        var renderer = new PnlRenderer(context, colorScheme, logger);
        return (renderer, context);
    }
}
