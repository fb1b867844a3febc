using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Сервис потоков рыночных данных
/// </summary>
public interface IMarketDataStreamService
{
    /// <summary>
    /// Подписка на обновления книги ордеров
    /// </summary>
    IObservable<OrderBookUpdate> SubscribeOrderBook(Symbol symbol);

    /// <summary>
    /// Подписка на обновления сделок
    /// </summary>
    IObservable<Trade> SubscribeTrades(Symbol symbol);
    
    /// <summary>
    /// Подписка на обновления Klines (свечей)
    /// </summary>
    IObservable<Candle> SubscribeKlines(Symbol symbol, ChartTimeFrame timeFrame);

    /// <summary>
    /// Изменить глубину стакана для инструмента (Small=20 / Large=100)
    /// Если symbol не подписан, глубина сохранится и применится при следующей подписке
    /// </summary>
    /// <param name="symbol">Инструмент</param>
    /// <param name="mode">Глубина стакана</param>
    void SetOrderBookDepth(Symbol symbol, OrderBookDepthMode mode);
}
