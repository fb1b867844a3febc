using System.Collections.Generic;
using System.Threading.Tasks;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Position;

/// <summary>
/// Abstraction over closed-PnL retrieval.
/// </summary>
public interface IClosedPnlService
{
    /// <summary>Идентификатор биржи (напр. "Bybit", "OKX", "MEXC").</summary>
    string ExchangeId => string.Empty;

    /// <summary>
    /// An implementation that does not override ExchangeId returns an empty string.
    /// </summary>
    MarketType MarketType { get; }

    /// <param name="symbol">Instrument symbol (null = all symbols)</param>
    /// <param name="startTime">Start of time window (Unix Ms, null = no lower bound)</param>
    /// <param name="endTime">End of time window (Unix Ms, null = no upper bound)</param>
    /// <param name="limit">Max records</param>
    Task<IReadOnlyList<IClosedPnl>> GetClosedPnl(
        string? symbol = null,
        long? startTime = null,
        long? endTime = null,
        int limit = 50);
}
