using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook.Models;

namespace Render.Abstractions.Pnl.Models;

/// <summary>
/// Цветовая схема для панели P&amp;L.
/// </summary>
public readonly struct PnlColorScheme
{
    /// <summary>
    /// Цвет фона панели.
    /// </summary>
    public RenderColor Background { get; init; }

    /// <summary>
    /// Цвет текста при прибыли.
    /// </summary>
    public RenderColor ProfitText { get; init; }

    /// <summary>
    /// Цвет текста при убытке.
    /// </summary>
    public RenderColor LossText { get; init; }

    /// <summary>
    /// Цвет основного текста.
    /// </summary>
    public RenderColor Text { get; init; }

    /// <summary>
    /// Цвет вторичного текста.
    /// </summary>
    public RenderColor SecondaryText { get; init; }

    /// <summary>
    /// Цвет фона индикатора лонга.
    /// </summary>
    public RenderColor LongBackground { get; init; }

    /// <summary>
    /// Цвет фона индикатора шорта.
    /// </summary>
    public RenderColor ShortBackground { get; init; }

    /// <summary>
    /// Цвет разделителей.
    /// </summary>
    public RenderColor Separator { get; init; }

    /// <summary>
    /// Цвет границы блоков.
    /// </summary>
    public RenderColor Border { get; init; }

    /// <summary>
    /// Создает схему P&amp;L на основе выбранной темы OrderBook.
    /// </summary>
    /// <param name="orderBookScheme">Цветовая схема OrderBook.</param>
    /// <returns>Выбранная цветовая схема панели.</returns>
    public static PnlColorScheme FromOrderBookScheme(OrderBookColorScheme orderBookScheme)
    {
        // Контекстная панель наследует выбранный профиль цветов OrderBook.
        return orderBookScheme.Background.R < 100 ? Dark : Light;
    } // FromOrderBookScheme

    /// <summary>
    /// Предустановленная схема для светлой темы.
    /// </summary>
    public static PnlColorScheme Light { get; } = new()
    {
        Background = RenderColor.FromHex("#F3F4F6"),
        ProfitText = RenderColor.FromHex("#047857"),
        LossText = RenderColor.FromHex("#B91C1C"),
        Text = RenderColor.FromHex("#030712"),
        SecondaryText = RenderColor.FromHex("#111827"),
        LongBackground = RenderColor.FromHex("#D1FAE5"),
        ShortBackground = RenderColor.FromHex("#FEE2E2"),
        Separator = RenderColor.FromHex("#6B7280"),
        Border = RenderColor.FromHex("#4B5563")
    };

    /// <summary>
    /// Предустановленная схема для темной темы.
    /// </summary>
    public static PnlColorScheme Dark { get; } = new()
    {
        Background = RenderColor.FromHex("#1A1D21"),
        ProfitText = RenderColor.FromHex("#4ADE80"),
        LossText = RenderColor.FromHex("#F87171"),
        Text = RenderColor.FromHex("#FFFFFF"),
        SecondaryText = RenderColor.FromHex("#F3F4F6"),
        LongBackground = RenderColor.FromHex("#14532D"),
        ShortBackground = RenderColor.FromHex("#7F1D1D"),
        Separator = RenderColor.FromHex("#4B5563"),
        Border = RenderColor.FromHex("#6B7280")
    };
} // PnlColorScheme
