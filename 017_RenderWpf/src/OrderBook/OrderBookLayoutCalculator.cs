/*
 * Computes pixel geometry for the order book: how many rows fit in an area, where the price and
 * volume columns sit, each row's top offset, and how long a volume bar should be. Every method is
 * a pure calculation on its arguments and holds no state.
 */
using System;
using Render.Abstractions.Common;
using Render.Abstractions.Common.Models;
using Render.Abstractions.OrderBook;
using Render.Abstractions.OrderBook.Models;

namespace Render.Wpf.OrderBook;

public sealed class OrderBookLayoutCalculator : IOrderBookLayoutCalculator
{
    public int CalculateVisibleRowsPerSide(RenderArea area, int rowHeight)
    {
        // A zero or negative row height yields zero rows rather than dividing by zero.
        if (rowHeight <= 0)
        {
            return 0;
        }

        var totalHeight = area.Height;
        // Integer division drops partial rows, so a height of 105 with rows of 20 gives 5.
        return Math.Max(0, totalHeight / rowHeight);
    }

    public ColumnLayout CalculateColumnLayout(RenderArea area, OrderBookRenderSettings settings)
    {
        var totalWidth = area.Width;
        var volumeBarWidth = 60;

        // Example: X 0 and width 300 give rightEdge 238, priceLeft 10 and priceWidth 218, leaving
        // 60 pixels for the volume bar.
        var rightEdge = area.X + totalWidth - 2 - volumeBarWidth;
        var priceLeft = area.X + 10;
        var priceWidth = rightEdge - 10 - priceLeft;
        // The volume value column shares the price column's left edge and width.
        var volumeValueLeft = priceLeft;
        var volumeValueWidth = priceWidth;

        return new ColumnLayout(
            rightEdge,
            volumeBarWidth,
            volumeValueLeft,
            volumeValueWidth,
            priceLeft,
            priceWidth);
    }

    public RowPosition CalculateRowPosition(int rowIndex, int rowHeight, RenderArea area, int headerHeight = 0)
    {
        // Rows stack downward from below the header, so with Y 0, header 20 and row height 16, row
        // 2 starts at 52.
        var top = area.Y + headerHeight + (rowIndex * rowHeight);
        return new RowPosition(top, rowHeight);
    }

    public int CalculateVolumeBarWidth(float volumePercentage, int maxBarWidth)
    {
        // The percentage is clamped to 0..1 and the product truncated, so 0.5 of 45 gives 22 and
        // 1.5 of 60 gives 60.
        return (int)(maxBarWidth * Math.Clamp(volumePercentage, 0f, 1f));
    }
}
