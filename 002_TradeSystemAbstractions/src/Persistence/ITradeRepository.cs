using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Abstractions.Persistence;

/// <summary>
/// Репозиторий для доступа к сделкам
/// </summary>
public interface ITradeRepository : IDisposable
{
    /// <summary>
    /// Инициализировать репозиторий
    /// </summary>
    Task Initialize();

    /// <summary>
    /// Записать сделку
    /// </summary>
    void RecordTrade(Trade trade);

    /// <summary>
    /// Получить сделки за период
    /// </summary>
    Task<IReadOnlyList<Trade>> GetTrades(Symbol symbol, DateTimeOffset from, DateTimeOffset to);

    /// <summary>
    /// Удалить сделки старше указанной даты
    /// </summary>
    Task<int> DeleteTradesOlderThan(DateTimeOffset cutoffTime);
}
