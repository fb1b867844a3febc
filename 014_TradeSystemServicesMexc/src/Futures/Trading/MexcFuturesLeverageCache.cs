using System.Collections.Concurrent;

namespace TradeSystem.Services.Mexc.Futures.Trading;

/// <summary>
/// The leverage last set or seen per futures symbol (from the position pushes and the leverage
/// service), and the highest leverage the exchange allows for it.
/// </summary>
public sealed class MexcFuturesLeverageCache
{
    /// <summary>Leverage used for a symbol with nothing cached.</summary>
    public const int DefaultLeverage = 20;

    private readonly ConcurrentDictionary<string, int> _leverage = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, int> _maxLeverage = new(StringComparer.OrdinalIgnoreCase);

    public int GetOrDefault(string symbol) => TryGet(symbol, out var leverage) ? leverage : DefaultLeverage;

    public bool TryGet(string symbol, out int leverage) => _leverage.TryGetValue(symbol, out leverage) && leverage > 0;

    public void Set(string symbol, int leverage)
    {
        if (leverage > 0) _leverage[symbol] = leverage;
    }

    public bool TryGetMax(string symbol, out int maxLeverage) => _maxLeverage.TryGetValue(symbol, out maxLeverage) && maxLeverage > 0;

    public void SetMax(string symbol, int maxLeverage)
    {
        if (maxLeverage > 0) _maxLeverage[symbol] = maxLeverage;
    }
}
