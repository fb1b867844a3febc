using System;
using TradeSystem.Core.Trading;

namespace TradeSystem.Abstractions.Trading;

/// <summary>
/// Сервис для публикации и подписки на торговые интенты
/// </summary>
public interface ITradingIntentService
{
    /// <summary>
    /// Публикация торгового интента
    /// </summary>
    void PublishIntent(OrderIntent intent);
    
    /// <summary>
    /// Публикация результата исполнения ордера
    /// </summary>
    void PublishExecutionResult(OrderIntent intent, OrderExecutionResult result);
    
    /// <summary>
    /// Подписка на все интенты
    /// </summary>
    IDisposable Subscribe(Action<OrderIntent> onIntent);
    
    /// <summary>
    /// Подписка на результаты исполнения ордеров
    /// </summary>
    IDisposable SubscribeToResults(Action<OrderExecutionResultWithIntent> onResult);
    
    /// <summary>
    /// Поток всех интентов
    /// </summary>
    IObservable<OrderIntent> IntentStream { get; }
    
    /// <summary>
    /// Поток результатов исполнения ордеров
    /// </summary>
    IObservable<OrderExecutionResultWithIntent> ResultStream { get; }

    /// <summary>
    /// Последний опубликованный интент.
    /// </summary>
    OrderIntent? LastIntent { get; }
    
    /// <summary>
    /// Очистить последний интент
    /// </summary>
    void ClearLastIntent();
}
