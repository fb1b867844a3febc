namespace TradeSystem.UseCases.Position
{
    using TradeSystem.Core.Trading;

    /// <summary>
    /// Результат пересчёта позиции одним методом усреднения.
    /// </summary>
    /// <param name="Method">Метод усреднения.</param>
    /// <param name="AvgPrice">Средняя цена позиции.</param>
    /// <param name="RealizedPnl">Накопленная реализованная прибыль/убыток.</param>
    /// <param name="Quantity">Количество контрактов позиции.</param>
    /// <param name="IsComplete">Все рассчитанные данные по позиции получены.</param>
    public sealed record PositionAverageResult(
        AverageCostMethod Method,
        decimal AvgPrice,
        decimal RealizedPnl,
        decimal Quantity,
        bool IsComplete);
}
