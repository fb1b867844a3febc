/*
 * Declares asynchronous diary operations per exchange: a paged trade query, syncing a time range,
 * and editing a trade by id, plus listing and creating reason tags typed as Entry or Exit.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TradeSystem.Abstractions.Lk;

public enum DiaryReasonType
{
    Entry,
    Exit
}

public interface ITraderDiaryClient
{
    Task<DiaryTradesPage> GetTradesAsync(string exchange, DiaryTradeFilter filter, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both bounds are nullable longs, so a caller may pass null for either one or both.
    /// </summary>
    Task SyncAsync(string exchange, long? startTimeMs, long? endTimeMs, CancellationToken cancellationToken = default);
    Task<DiaryTrade> UpdateAsync(string exchange, string id, DiaryEditFields fields, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DiaryReasonTag>> GetReasonsAsync(CancellationToken cancellationToken = default);
    Task<DiaryReasonTag> CreateReasonAsync(string name, DiaryReasonType type, CancellationToken cancellationToken = default);
}
