using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Сервис потока данных о тикерах
/// </summary>
public interface ITickerStreamService
{
    /// <summary>
    /// Идентификатор биржи
    /// </summary>
    string ExchangeId { get; }

    /// <summary>
    /// Тип рынка
    /// </summary>
    MarketType MarketType { get; }

    /// <summary>
    /// Поток данных о всех тикерах
    /// </summary>
    IObservable<IReadOnlyList<TickerData>> Stream { get; }

    /// <summary>
    /// Зарегистрировать подписчика с системой подписок на символы
    /// </summary>
    ITickerSymbolSubscription RegisterSubscriber();
}
