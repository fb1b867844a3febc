using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.Cluster;

/// <summary>
/// Фабрика для создания агрегаторов кластеров
/// </summary>
public interface IClusterAggregatorFactory
{
    /// <summary>
    /// Создать агрегатор для указанного инструмента и интервала
    /// </summary>
    IClusterAggregator CreateAggregator(Symbol symbol, IObservable<Trade> tradeStream, int intervalMinutes, decimal tickSize, int priceStepMultiplier);
    
    /// <summary>
    /// Создать агрегатор кластеров в секундах из потока сделок
    /// </summary>
    /// <param name="symbol">Символ торгуемого инструмента</param>
    /// <param name="tradeStream">Поток сделок</param>
    /// <param name="intervalSeconds">Интервал в секундах (1, 15, 30, 45)</param>
    IClusterAggregator CreateSecondsAggregator(Symbol symbol, IObservable<Trade> tradeStream, int intervalSeconds, decimal tickSize, int priceStepMultiplier);
}
