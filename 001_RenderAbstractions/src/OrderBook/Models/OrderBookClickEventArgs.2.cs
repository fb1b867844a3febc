namespace Render.Abstractions.OrderBook.Models;

/// <summary>
/// Аргументы события клика по уровню цены стакана.
/// Передаётся из рендерера в ChartWindow.
/// </summary>
public class OrderBookClickEventArgs : EventArgs
{
    /// <summary>
    /// Сторона стакана: Ask или Bid
    /// </summary>
    public OrderBookSide Side { get; init; }

    /// <summary>
    /// Область клика: Price, Quantity или VolumeIndicator
    /// </summary>
    public OrderBookClickArea ClickArea { get; init; }

    /// <summary>
    /// Цена уровня, в котором произошёл клик
    /// </summary>
    public decimal Price { get; init; }

    /// <summary>
    /// Объём уровня (количество), в котором произошёл клик
    /// </summary>
    public decimal Volume { get; init; }
}

/// <summary>
/// Аргументы события нажатия на кнопку Stop-Take на линии
/// </summary>
public class StopTakeButtonClickEventArgs : EventArgs
{
    /// <summary>
    /// Тип линии: TakeProfit или StopLoss
    /// </summary>
    public StopTakeLineType LineType { get; init; }

    /// <summary>
    /// Действие кнопки: Set, Cancel или Edit
    /// </summary>
    public StopTakeButtonAction Action { get; init; }
}
