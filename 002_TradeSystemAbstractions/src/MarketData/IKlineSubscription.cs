using TradeSystem.Core.Screener;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Подписка на обновления свечей (klines) от KlineStreamService
/// Каждый подписчик определяет свои подписки (4h, 1h, 15m для скринера, 1m для графика кластеров списка объёмов)
/// </summary>
public interface IKlineSubscription : IDisposable
{
    /// <summary>
    /// Установить подписки на таймфреймы (заменяет предыдущий набор)
    /// </summary>
    /// <param name="subscriptions">Набор пар (symbol, timeFrame)</param>
    void Update(IReadOnlyCollection<(string symbol, ScreenerTimeFrame timeFrame)> subscriptions);
}
