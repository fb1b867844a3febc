using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.Cluster;

/// <summary>
/// Агрегатор сделок в cluster bars (реалтайм)
/// </summary>
public interface IClusterAggregator : IDisposable
{
    /// <summary>
    /// Поток кластеров (готовых интервалов)
    /// </summary>
    IObservable<ClusterData> ClusterStream { get; }
    
    /// <summary>
    /// Запустить агрегацию
    /// </summary>
    void Start();
    
    /// <summary>
    /// Остановить агрегацию
    /// </summary>
    void Stop();
    
    /// <summary>
    /// Засеять текущий интервал данными (например, из REST API).
    /// Последующие сделки аккумулируются поверх засеянных данных.
    /// </summary>
    /// <param name="levels">Уровни цен с объёмами (bidVol, askVol)</param>
    /// <param name="openPrice">Цена открытия кластера</param>
    /// <param name="closePrice">Цена закрытия кластера</param>
    void SeedCurrentInterval(IReadOnlyList<ClusterLevel> levels, Price? openPrice, Price? closePrice);
}
