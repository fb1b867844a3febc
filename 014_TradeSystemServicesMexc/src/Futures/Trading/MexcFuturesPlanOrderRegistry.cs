/*
 * Keeps a concurrent set of plan order IDs, with the dictionary's byte values used only as
 * placeholders; Add ignores non-positive IDs and Contains always reports them as absent.
 */
using System.Collections.Concurrent;

namespace TradeSystem.Services.Mexc.Futures.Trading;

/// <summary>
/// Реестр ID плановых (стоп / тейк) ордеров.
/// </summary>
public sealed class MexcFuturesPlanOrderRegistry
{
    private readonly ConcurrentDictionary<long, byte> _ids = new();

    public void Add(long orderId)
    {
        if (orderId <= 0)
        {
            return;
        }

        _ids[orderId] = 0;
    }

    public bool Contains(long orderId)
    {
        return orderId > 0 && _ids.ContainsKey(orderId);
    }

    public void Remove(long orderId)
    {
        _ = _ids.TryRemove(orderId, out _);
    }
}
