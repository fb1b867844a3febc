using TradeSystem.Core.Common;
using TradeSystem.Core.OrderBook;

namespace TradeSystem.Abstractions.MarketData;

/// <summary>
/// Провайдер снимков книги ордеров через REST API
/// </summary>
public interface IOrderBookSnapshotProvider
{
    /// <summary>
    /// Получить снимок стакана через REST API
    /// </summary>
    /// <param name="symbol">Символ инструмента</param>
    /// <param name="depth">Глубина снимка</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Снимок стакана</returns>
    Task<OrderBookSnapshot> GetSnapshot(Symbol symbol, OrderBookDepth depth, CancellationToken cancellationToken);
}
