using Render.Abstractions.Common.Models;
using Render.Abstractions.Trades;
using Render.Abstractions.Trades.Models;

namespace Render.Wpf.Trades;

/// <summary>
/// Калькулятор layout слоя сделок.
/// Определяет позиции кружков тиков на основе данных из OrderBook.
/// </summary>
public sealed class TradesLayoutCalculator : ITradesLayoutCalculator
{
    /// <summary>
    /// Значение TickPositionY, означающее центр области (нет данных стакана).
    /// </summary>
    public const int UseAreaCenterY = -1;
    
    /// <inheritdoc />
    public int CalculateMaxVisibleTicks(
        RenderArea area,
        int tickDiameter,
        int tickOverlap)
    {
        // A non-positive diameter or an empty area fits no circles, so the count is zero rather
        // than a negative or a division result.
        if (tickDiameter <= 0 || area.Width <= 0)
        {
            return 0;
        }
        
        // Расстояние между центрами кружков
        int stepX = tickDiameter - tickOverlap;
        // An overlap equal to or larger than the diameter would give a zero or negative step;
        // clamping to 1 keeps the division below defined and the circles still advancing
        // leftwards.
        if (stepX <= 0)
        {
            stepX = 1;
        }
        
        // Сколько кружков влезет в ширину
        // Первый кружок занимает tickDiameter, каждый следующий сдвигается на stepX
        int availableWidth = area.Width - tickDiameter;
        if (availableWidth < 0)
        {
            return 0;
        }
        
        // Example: width 100, diameter 20, overlap 5 gives step 15 and 80 spare pixels, so 1 + 80
        // / 15 = 6 circles.
        return 1 + (availableWidth / stepX);
    }
    
    /// <inheritdoc />
    public int CalculateTickPositionX(
        int tickIndex,
        RenderArea area,
        TradesRenderSettings settings)
    {
        int stepX = settings.TickDiameter - settings.TickOverlap;
        if (stepX <= 0)
        {
            stepX = 1;
        }
        
        // Первый кружок справа
        int rightEdge = area.X + area.Width - settings.RightPadding;
        // Index 0 is the newest circle with its right edge on the padding line; higher indices
        // move left by one step each, so large indices can go below area.X.
        int firstTickCenterX = rightEdge - settings.TickDiameter / 2;
        
        // Каждый следующий левее
        return firstTickCenterX - (tickIndex * stepX);
    }
    
    /// <inheritdoc />
    public int CalculateTickPositionY(TradeRenderTick tick, TradesRenderData data)
    {
        // Buy (маркет-покупка) — строка bestBid
        // Sell (маркет-продажа) — строка bestAsk
        int? tickRowY = tick.Side == TradeSide.Buy
            ? data.BestBidRowY
            : data.BestAskRowY;

        if (!tickRowY.HasValue)
        {
            // fallback на противоположную сторону
            tickRowY = tick.Side == TradeSide.Buy
                ? data.BestAskRowY
                : data.BestBidRowY;

            // When neither best bid nor best ask row is known, the caller gets the sentinel -1 and
            // must place the circle at the area centre itself.
            if (!tickRowY.HasValue)
            {
                return UseAreaCenterY; // нет данных стакана
            }
        }

        // Верх строки стакана + половина строки для центрирования
        return tickRowY.Value + data.OrderBookRowHeight / 2;
    }
}
