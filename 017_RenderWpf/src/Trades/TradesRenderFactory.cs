using Microsoft.Extensions.Logging;
using Render.Abstractions.Trades;
using Render.Wpf.Common;

namespace Render.Wpf.Trades;

/// <summary>
/// Фабрика для создания TradesRenderer и связанных компонентов.
/// </summary>
public sealed class TradesRenderFactory : ITradesRenderFactory
{
    #region Fields

    private readonly ILoggerFactory? _loggerFactory;
    private readonly SharedFontProvider _fontProvider;

    #endregion

    #region Constructor

    /// <summary>
    /// Создает новый экземпляр TradesRenderFactory.
    /// </summary>
    /// <param name="fontProvider">Провайдер шрифтов</param>
    /// <param name="loggerFactory">Фабрика логгеров (опционально)</param>
    public TradesRenderFactory(
        SharedFontProvider fontProvider,
        ILoggerFactory? loggerFactory = null)
    {
        _fontProvider = fontProvider ?? throw new ArgumentNullException(nameof(fontProvider));
        _loggerFactory = loggerFactory;
    }

    #endregion

    #region ITradesRenderFactory Implementation

    /// <inheritdoc />
    public (ITradesRenderer Renderer, ITradesRenderContext Context) CreateRenderer()
    {
        // Создаем контекст специфичный для Trades
        var context = new TradesSkiaRenderContext(_fontProvider);

        // Создаем калькулятор layout
        var layoutCalculator = CreateLayoutCalculator();

        // Создаем логгер если доступен
        var logger = _loggerFactory?.CreateLogger<TradesRenderer>();

        // Создаем рендерер
        var renderer = new TradesRenderer(context, layoutCalculator, logger);

        // The context is returned with the renderer so the caller can reach its drawing surface;
        // the renderer owns it and disposes it.
        return (renderer, context);
    }

    /// <inheritdoc />
    public ITradesLayoutCalculator CreateLayoutCalculator()
    {
        // The calculator has no state, so a new instance per call is enough.
        return new TradesLayoutCalculator();
    }

    #endregion
}
