using TradeSystem.Core.Cluster;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Persistence;

/// <summary>
/// Репозиторий для доступа к кластерам объёмов
/// </summary>
public interface IClusterRepository : IDisposable
{
    /// <summary>
    /// Инициализировать репозиторий
    /// </summary>
    Task Initialize();

    /// <summary>
    /// Сохранить кластер объёмов
    /// </summary>
    void SaveCluster(Symbol symbol, int intervalMinutes, ClusterData cluster);

    /// <summary>
    /// Получить кластеры объёмов за период
    /// </summary>
    Task<IReadOnlyList<ClusterData>> GetClusters(Symbol symbol, int intervalMinutes, DateTimeOffset from, DateTimeOffset to);

    /// <summary>
    /// Удалить кластеры старше указанной даты
    /// </summary>
    Task<int> DeleteClustersOlderThan(DateTimeOffset cutoffTime);
}
