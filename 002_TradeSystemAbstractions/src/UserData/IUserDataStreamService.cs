using System;
using TradeSystem.Core.UserData;

namespace TradeSystem.Abstractions.UserData;

/// <summary>
/// Сервис стрима user data: исполнения, балансы, позиции, списки.
/// </summary>
public interface IUserDataStreamService
{
    /// <summary>События исполнения ордеров.</summary>
    IObservable<IExecutionReport> SubscribeExecutionReports();
    
    /// <summary>Обновления балансов.</summary>
    IObservable<IBalanceUpdate> SubscribeBalanceUpdates();
    
    /// <summary>Обновления позиций.</summary>
    IObservable<IAccountPositionUpdate> SubscribeAccountPositions();
    
    /// <summary>События по списку ордеров (OCO/list).</summary>
    IObservable<IListStatusUpdate> SubscribeListStatus();
}
