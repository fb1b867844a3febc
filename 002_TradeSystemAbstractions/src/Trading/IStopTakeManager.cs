using System;
using TradeSystem.Core.Account;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;

namespace TradeSystem.Abstractions.Trading;

/// <summary>
/// Менеджер состояния Stop Take ордеров
/// </summary>
public interface IStopTakeManager
{
    /// <summary>
    /// Установить триггер Take Profit (цена для срабатывания)
    /// </summary>
    StopTakeResult SetTakeProfit(
        Instrument instrument,
        decimal triggerPrice,
        IPosition position,
        StopTakeExecutionMode mode,
        decimal? currentPrice = null);
    
    /// <summary>
    /// Установить триггер Stop Loss (цена для срабатывания)
    /// </summary>
    StopTakeResult SetStopLoss(
        Instrument instrument,
        decimal triggerPrice,
        IPosition position,
        StopTakeExecutionMode mode,
        decimal? currentPrice = null);
    
    /// <summary>
    /// Отменить Take Profit
    /// </summary>
    StopTakeResult CancelTakeProfit(Instrument instrument);
    
    /// <summary>
    /// Отменить Stop Loss
    /// </summary>
    StopTakeResult CancelStopLoss(Instrument instrument);
    
    /// <summary>
    /// Получить состояние TP
    /// </summary>
    StopTakeOrder GetTakeProfit(Instrument instrument);
    
    /// <summary>
    /// Получить состояние SL
    /// </summary>
    StopTakeOrder GetStopLoss(Instrument instrument);
    
    /// <summary>
    /// Проверить цену и вернуть событие если сработали SL/TP
    /// </summary>
    StopTakeTriggeredEvent CheckPrice(Instrument instrument, decimal currentPrice);
    
    /// <summary>
    /// Обновить количество при изменении позиции
    /// </summary>
    void UpdateQuantity(Instrument instrument, decimal newQuantity);
    
    /// <summary>
    /// Обновить триггерную цену существующего stop/TP ордера.
    /// </summary>
    /// <param name="exchangeOrderId">ID ордера на бирже.</param>
    /// <param name="newTriggerPrice">Новая триггерная цена.</param>
    /// <returns>True если ордер найден и обновлён, false если ордер не отслеживается.</returns>
    bool UpdateTriggerPrice(long exchangeOrderId, decimal newTriggerPrice);

    /// <summary>
    /// Обновить ExchangeOrderId в StopTakeManager
    /// </summary>
    /// <param name="instrument">Инструмент</param>
    /// <param name="type">Тип стопа (TakeProfit или StopLoss)</param>
    /// <param name="orderId">ID ордера на бирже</param>
    /// <param name="clientOrderId">ClientOrderId ордера на бирже</param>
    void UpdateExchangeOrderId(Instrument instrument, StopTakeType type, long orderId, string clientOrderId);
    
    /// <summary>
    /// Очистить ExchangeOrderId из StopTakeManager
    /// </summary>
    /// <param name="instrument">Инструмент</param>
    /// <param name="type">Тип стопа (TakeProfit или StopLoss)</param>
    void ClearExchangeOrderId(Instrument instrument, StopTakeType type);
    
    /// <summary>
    /// Подавить обработку следующей отмены ордера на бирже
    /// </summary>
    /// <param name="exchangeOrderId">ID ордера на бирже</param>
    void SuppressNextCancel(long exchangeOrderId);
    
    /// <summary>
    /// Отменить stop/TP по exchangeOrderId
    /// </summary>
    /// <param name="exchangeOrderId">ID ордера на бирже</param>
    /// <returns>true если ордер был найден и отменён, false иначе</returns>
    bool CancelByExchangeOrderId(long exchangeOrderId);
    
    /// <summary>
    /// Проверить, отслеживается ли ордер по exchangeOrderId в stop/TP
    /// </summary>
    /// <param name="exchangeOrderId">ID ордера на бирже</param>
    /// <returns>true если ордер отслеживается</returns>
    bool IsTrackedByExchangeOrderId(long exchangeOrderId);
    
    /// <summary>
    /// Обновить списочный ID OCO ордера в StopTakeOrder.
    /// </summary>
    /// <param name="instrument">Инструмент.</param>
    /// <param name="ocoOrderListId">Списочный ID OCO ордера.</param>
    void UpdateOcoListId(Instrument instrument, long ocoOrderListId);
    
    /// <summary>
    /// Очистить списочный ID OCO ордера в StopTakeOrder.
    /// </summary>
    /// <param name="instrument">Инструмент.</param>
    void ClearOcoListId(Instrument instrument);
    
    /// <summary>
    /// Восстановить состояние StopTakeOrder из ActiveOrder
    /// </summary>
    /// <param name="order">Ордер с биржи</param>
    void RestoreFromExchangeOrder(ActiveOrder order);
    
    /// <summary>
    /// Полностью сбросить состояние stop/TP для инструмента.
    /// </summary>
    void ClearAll(Instrument instrument);
    
    /// <summary>
    /// Очистить все stop/Take ордера для указанной биржи
    /// </summary>
    int ClearByExchange(string exchangeId);
    
    /// <summary>
    /// Observable с событиями изменений stop/Take ордеров
    /// </summary>
    IObservable<StopTakeChangedEvent> Changes { get; }
}
