namespace TradeSystem.Abstractions.Position;

/// <summary>
/// PnL закрытой позиции (агрегированный)
/// </summary>
public interface IClosedPnl
{
    /// <summary>
    /// Торговая пара
    /// </summary>
    string Symbol { get; }
    
    /// <summary>
    /// Направление позиции
    /// </summary>
    string Side { get; }
    
    /// <summary>
    /// Изначальный размер позиции
    /// </summary>
    decimal Qty { get; }
    
    /// <summary>
    /// Размер закрытой позиции
    /// </summary>
    decimal ClosedSize { get; }
    
    /// <summary>
    /// Средняя цена входа
    /// </summary>
    decimal AvgEntryPrice { get; }
    
    /// <summary>
    /// Средняя цена выхода
    /// </summary>
    decimal AvgExitPrice { get; }
    
    /// <summary>
    /// Реализованный PnL
    /// </summary>
    decimal ClosedPnl { get; }
    
    /// <summary>
    /// Кредитное плечо
    /// </summary>
    decimal Leverage { get; }
    
    /// <summary>
    /// Комиссия при открытии
    /// </summary>
    decimal OpenFee { get; }
    
    /// <summary>
    /// Комиссия при закрытии
    /// </summary>
    decimal CloseFee { get; }
    
    /// <summary>
    /// Время создания записи (мс)
    /// </summary>
    long CreatedTime { get; }
    
    /// <summary>
    /// Тип ордера
    /// </summary>
    string OrderType { get; }
}
