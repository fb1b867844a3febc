using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TradeSystem.Core.Common;
using TradeSystem.Core.Trading;

namespace TradeSystem.Abstractions.Trading;

/// <summary>
/// Загрузчик открытых ордеров для синхронизации при подключении WebSocket.
/// Один экземпляр на тип рынка (spot, futures).
/// </summary>
public interface IOpenOrdersLoader
{
    /// <summary>Тип рынка, поддерживаемый загрузчиком</summary>
    MarketType MarketType { get; }

    /// <summary>
    /// Загружает открытые ордера.
    /// </summary>
    /// <param name="symbol">Символ (null = для ВСЕХ символов одним запросом к бирже)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Task<IReadOnlyList<ActiveOrder>> LoadOpenOrders(
        string? symbol = null,
        CancellationToken cancellationToken = default);
}
