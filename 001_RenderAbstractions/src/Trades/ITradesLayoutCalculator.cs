using Render.Abstractions.Common.Models;
using Render.Abstractions.Trades.Models;

namespace Render.Abstractions.Trades;

/// <summary>
/// Калькулятор геометрии для ленты сделок.
/// Инкапсулирует расчёт позиций тиков на абстрактном холсте.
/// </summary>
public interface ITradesLayoutCalculator
{
    /// <summary>
    /// Вычисляет максимальное количество видимых тиков (включая полупрозрачный крайний левый)
    /// </summary>
    /// <param name="area">Область рендеринга</param>
    /// <param name="tickDiameter">Диаметр тика</param>
    /// <param name="tickOverlap">Перекрытие тиков</param>
    /// <returns>Количество тиков</returns>
    int CalculateMaxVisibleTicks(RenderArea area, int tickDiameter, int tickOverlap);

    /// <summary>
    /// Вычисляет X-координату тика по индексу
    /// </summary>
    /// <param name="tickIndex">Индекс тика (0 - новейший)</param>
    /// <param name="area">Область рендеринга</param>
    /// <param name="settings">Настройки отображения</param>
    /// <returns>X-координата левого края тика</returns>
    int CalculateTickPositionX(int tickIndex, RenderArea area, TradesRenderSettings settings);

    /// <summary>
    /// Вычисляет Y-координату тика по цене
    /// </summary>
    /// <param name="tick">Тик сделки</param>
    /// <param name="data">Данные рендеринга</param>
    /// <returns>Y-координата центра тика</returns>
    int CalculateTickPositionY(TradeRenderTick tick, TradesRenderData data);
}
