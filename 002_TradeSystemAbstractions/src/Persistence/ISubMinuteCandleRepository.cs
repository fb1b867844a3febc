using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TradeSystem.Core.Chart;
using TradeSystem.Core.Common;

namespace TradeSystem.Abstractions.Persistence;

/// <summary>
/// Persistent store for sub-minute candles built locally from public trades.
/// </summary>
public interface ISubMinuteCandleRepository : IDisposable
{
    /// <summary>Bucket size in seconds for the candles this instance stores.</summary>
    int BaseFrameSeconds { get; }

    /// <summary>
    /// Prepares the store. The bucket size is fixed per instance by BaseFrameSeconds.
    /// </summary>
    Task Initialize();

    /// <summary>
    /// Candles go into BaseFrameSeconds buckets. Get includes both ends: with 5-second buckets, a
    /// fromSec of 100 and a toSec of 110 returns the buckets at 100, 105 and 110.
    /// </summary>
    Task Upsert(string exchangeId, MarketType marketType, Symbol symbol, IReadOnlyList<Candle> candles);

    /// <summary>
    /// Reads base-bucket candles in <c>[fromSec, toSec]</c>.
    /// </summary>
    Task<IReadOnlyList<Candle>> Get(string exchangeId, MarketType marketType, Symbol symbol, long fromSec, long toSec);

    /// <summary>Removes rows older than <paramref name="cutoffTime"/>; returns row count.</summary>
    Task<int> DeleteOlderThan(DateTimeOffset cutoffTime);
}
