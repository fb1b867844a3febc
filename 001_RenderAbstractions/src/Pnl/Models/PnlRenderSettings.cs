namespace Render.Abstractions.Pnl.Models;

/// <summary>
/// Настройки отрисовки панели P&amp;L.
/// </summary>
public sealed class PnlRenderSettings
{
    /// <summary>
    /// Высота панели в пикселях.
    /// </summary>
    public int PanelHeight { get; }

    /// <summary>
    /// Размер шрифта основного текста (проценты).
    /// </summary>
    public float PrimaryFontSize { get; }

    /// <summary>
    /// Размер шрифта объёма позиции.
    /// </summary>
    public float VolumeFontSize { get; }

    /// <summary>
    /// Размер шрифта вторичного текста (пункты и P&amp;L).
    /// </summary>
    public float SecondaryFontSize { get; }

    /// <summary>
    /// Семейство шрифта.
    /// </summary>
    public string FontFamily { get; }

    /// <summary>
    /// Отступ от краёв панели.
    /// </summary>
    public int Padding { get; }

    /// <summary>
    /// Промежуток между элементами контента.
    /// </summary>
    public int ItemSpacing { get; }

    /// <summary>
    /// Толщина границы блоков.
    /// </summary>
    public int BorderThickness { get; }

    /// <summary>
    /// Every argument has a default, so callers can override single values by name. The primary and
    /// volume fonts both default to 18, and the secondary font to 15.
    /// </summary>
    public PnlRenderSettings(int panelHeight = 44, float primaryFontSize = 18f,
        float volumeFontSize = 18f, float secondaryFontSize = 15f, string fontFamily = "Segoe UI",
        int padding = 12, int itemSpacing = 12, int borderThickness = 1)
    {
        // Values are taken as given without range checks, so zero or negative sizes reach the
        // renderer unchanged.
        PanelHeight = panelHeight;
        PrimaryFontSize = primaryFontSize;
        VolumeFontSize = volumeFontSize;
        SecondaryFontSize = secondaryFontSize;
        FontFamily = fontFamily;
        Padding = padding;
        ItemSpacing = itemSpacing;
        BorderThickness = borderThickness;
    } // PnlRenderSettings

    /// <summary>
    /// Конфигурация по умолчанию (высота панели 44 px).
    /// </summary>
    public static PnlRenderSettings Default { get; } = new PnlRenderSettings(panelHeight: 44);
}
