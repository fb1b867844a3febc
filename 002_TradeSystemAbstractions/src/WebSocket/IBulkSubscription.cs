using System;
using System.Collections.Generic;

namespace TradeSystem.Abstractions.WebSocket;

/// <summary>
/// Пачечная подписка на набор streams.
/// </summary>
public interface IBulkSubscription : IDisposable
{
    /// <summary>
    /// Обновляет полный набор streams и колбэков.
    /// </summary>
    /// <param name="streamCallbacks">Полный набор: stream → callback.</param>
    void Update(IReadOnlyDictionary<string, Action<string>> streamCallbacks);
}
