using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.Cluster;

/// <summary>
/// Агрегатор сделок в cluster bars (историческая загрузка)
/// </summary>
public interface IClusterHistoricalAggregator
{
    /// <summary>
    /// Агрегировать список сделок в кластеры (синхронно)
    /// </summary>
    /// <param name="trades">Список сделок</param>
    /// <param name="symbol">Инструмент</param>
    /// <param name="intervalMinutes">Интервал в минутах</param>
    /// <param name="tickSize">Минимальный шаг цены из настроек инструмента</param>
    /// <param name="priceStepMultiplier">Множитель шага цены из настроек инструмента</param>
    /// <returns>Список кластеров</returns>
    IReadOnlyList<ClusterData> Aggregate(IReadOnlyList<Trade> trades, Symbol symbol, int intervalMinutes, decimal tickSize, int priceStepMultiplier);
    
    /// <summary>
    /// Агрегировать список сделок в кластеры с произвольным интервалом в секундах (синхронно)
    /// </summary>
    /// <param name="trades">Список сделок</param>
    /// <param name="symbol">Инструмент</param>
    /// <param name="intervalSeconds">Интервал агрегации в секундах</param>
    /// <param name="tickSize">Минимальный шаг цены из настроек инструмента</param>
    /// <param name="priceStepMultiplier">Множитель шага цены из настроек инструмента</param>
    /// <returns>Список кластеров</returns>
    IReadOnlyList<ClusterData> AggregateSeconds(IReadOnlyList<Trade> trades, Symbol symbol, int intervalSeconds, decimal tickSize, int priceStepMultiplier);
}
