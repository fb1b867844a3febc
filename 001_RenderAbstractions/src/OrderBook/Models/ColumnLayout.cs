namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Позиции и размеры колонок панели стакана.
/// Общая логика для всех уровней отображения.
/// </summary>
public readonly struct ColumnLayout
{
    /// <summary>
    /// Начальная X-координата колонки цен (включая padding).
    /// </summary>
    public int PriceColumnX { get; }

    /// <summary>
    /// Ширина колонки цен (включая padding).
    /// </summary>
    public int PriceColumnWidth { get; }

    /// <summary>
    /// Начальная X-координата колонки объемов (включая padding).
    /// </summary>
    public int QuantityColumnX { get; }

    /// <summary>
    /// Ширина колонки объемов (включая padding).
    /// </summary>
    public int QuantityColumnWidth { get; }

    /// <summary>
    /// Начальная X-координата колонки баров (включая padding).
    /// </summary>
    public int VolumeBarColumnX { get; }

    /// <summary>
    /// Ширина колонки баров (включая padding).
    /// </summary>
    public int VolumeBarColumnWidth { get; }

    /// <summary>
    /// All coordinates and widths include padding and are stored as given. Nothing checks that the
    /// columns do not overlap.
    /// </summary>
    public ColumnLayout(int priceColumnX, int priceColumnWidth,
                        int quantityColumnX, int quantityColumnWidth,
                        int volumeBarColumnX, int volumeBarColumnWidth)
    {
        // Each column is described by its own X position and width, so renderers can lay out the
        // columns in any order.
        PriceColumnX = priceColumnX;
        PriceColumnWidth = priceColumnWidth;
        QuantityColumnX = quantityColumnX;
        QuantityColumnWidth = quantityColumnWidth;
        VolumeBarColumnX = volumeBarColumnX;
        VolumeBarColumnWidth = volumeBarColumnWidth;
    } // ColumnLayout
} // ColumnLayout
