/*
 * Keeps a lock-guarded, case-insensitive map from symbol to an integer open type, where 1 is
 * Isolated and 2 is Cross. Readers get the stored value or fall back to Cross, while Set stores
 * only those two values and writes a log entry when the stored value differs from the previous
 * one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Mexc.Futures.Trading;

/// <summary>
/// MEXC Futures: per-symbol margin mode (open type) cache. When the value is unknown the
/// default is Cross. Only ISOLATED and CROSS values are stored.
/// </summary>
public sealed class MexcFuturesMarginModeCache
{
    public const int Isolated = 1;
    public const int Cross = 2;
    public const int Default = Cross;

    private readonly Dictionary<string, int> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private readonly ILogger<MexcFuturesMarginModeCache> _logger;

    public MexcFuturesMarginModeCache(ILogger<MexcFuturesMarginModeCache> logger)
    {
        _logger = logger;
    }

    public int GetOrDefault(string symbol)
    {
        lock (_lock)
            return _cache.TryGetValue(symbol, out var type) ? type : Default;
    }

    public bool TryGet(string symbol, out int openType)
    {
        lock (_lock) return _cache.TryGetValue(symbol, out openType);
    }

    public void Set(string symbol, int openType)
    {
        // Any other value, such as 0 or 3, is silently dropped, and whatever entry the symbol
        // already had stays as it was.
        if (openType != Isolated && openType != Cross) return;
        bool changed;
        int? prev;
        lock (_lock)
        {
            prev = _cache.TryGetValue(symbol, out var p) ? p : null;
            changed = prev != openType;
            _cache[symbol] = openType;
        }
        // Logging runs after the lock is released, and a symbol stored for the first time logs <?>
        // as its old mode.
        if (changed)
            _logger.LogInformation("[MexcFuturesMarginMode] Cached for {Symbol}: {OldMode} → {NewMode}",
                symbol, prev?.ToString() ?? "<?>", openType);
    }
}
