using System;
using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Core.Common;
using TradeSystem.Core.UserData;
using TradeSystem.Abstractions.Trading;

namespace TradeSystem.Abstractions.UserData;

/// <summary>
/// Фабрика для управления синхронизацией user data (WebSocket потоки).
/// </summary>
public interface IUserDataSyncServiceFactory : IDisposable
{
    /// <summary>
    /// Зарегистрировать сервис синхронизации user data для указанного типа рынка.
    /// </summary>
    /// <param name="marketType">Тип рынка (Spot/Futures)</param>
    /// <param name="service">Сервис потока user data</param>
    void Register(MarketType marketType, IUserDataStreamService service);

    /// <summary>
    /// Зарегистрировать загрузчик открытых ордеров для типа рынка.
    /// </summary>
    void RegisterOpenOrdersLoader(MarketType marketType, IOpenOrdersLoader loader);

    /// <summary>
    /// Синхронный запуск WebSocket потоков.
    /// </summary>
    void StartAll();

    /// <summary>
    /// Асинхронный запуск всех зарегистрированных user data WebSocket сервисов.
    /// </summary>
    Task Start(CancellationToken cancellationToken = default);

    /// <summary>
    /// Синхронная остановка всех user data WebSocket сервисов.
    /// </summary>
    void StopAll();

    /// <summary>
    /// Запущены ли user data WebSocket сервисы.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Перезагрузить открытые ордера для биржи.
    /// </summary>
    Task ReloadOpenOrdersForExchangeAsync(string exchangeId, CancellationToken cancellationToken);

    /// <summary>
    /// Загрузить открытые ордера для конкретной биржи, типа рынка и символа.
    /// </summary>
    /// <param name="exchangeId">ID биржи</param>
    /// <param name="marketType">Тип рынка</param>
    /// <param name="symbol">Символ</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Task LoadOpenOrdersForSymbol(
        string exchangeId, 
        MarketType marketType, 
        string symbol, 
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Событие обработки отчета об исполнении (ExecutionReport).
    /// </summary>
    event Action<IExecutionReport>? ExecutionReportProcessed;
}
