namespace TradeSystem.Abstractions.Metrics;

/// <summary>
/// Тип торгового действия для метрик задержки
/// </summary>
public enum LatencyActionType
{
    /// <summary>
    /// Размещение ордера
    /// </summary>
    PlaceOrder,
    
    /// <summary>
    /// Отмена ордера
    /// </summary>
    CancelOrder,
    
    /// <summary>
    /// Изменение ордера
    /// </summary>
    ModifyOrder
}
