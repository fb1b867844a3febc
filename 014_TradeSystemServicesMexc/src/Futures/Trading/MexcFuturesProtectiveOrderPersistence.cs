/*
 * Records whether a futures protective order is a TakeProfit or a StopLoss in the
 * MexcProtectiveOrderKinds dictionary of the trading data storage. The enum name is stored under a
 * key made of the symbol, a separator string and the order ID. Set writes a kind, TryGet reads it
 * back, Remove deletes an ID under any symbol, and PruneStale drops a symbol's IDs that are no
 * longer active. Each change is made while holding _gate, and Save is called after the lock is
 * released, only when an entry was actually added, altered or removed.
 */
using App.Strings;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Settings;
using TradeSystem.Core.Trading;

namespace TradeSystem.Services.Mexc.Futures.Trading;

/// <summary>
/// Запоминает в хранилище <see cref="ActiveOrderKind" /> для каждого защитного ордера фьючерсов,
/// чтобы после перезапуска классификация не зависела только от данных биржи.
/// </summary>
public sealed class MexcFuturesProtectiveOrderPersistence
{
    private readonly ITradingDataStorage _storage;
    private readonly ILogger<MexcFuturesProtectiveOrderPersistence> _logger;
    private readonly object _gate = new();

    /// <inheritdoc />
    public MexcFuturesProtectiveOrderPersistence(ITradingDataStorage storage, ILogger<MexcFuturesProtectiveOrderPersistence> logger)
    {
        _storage = storage;
        _logger = logger;
    }

    /// <summary>
    /// Записывает тип (<see cref="ActiveOrderKind.TakeProfit"/> или <see cref="ActiveOrderKind.StopLoss"/>).
    /// Прочие типы не сохраняются.
    /// </summary>
    /// <param name="symbol">Пара фьючерса.</param>
    /// <param name="orderId">ID плана.</param>
    /// <param name="kind">Фактический тип плана.</param>
    public void Set(string symbol, long orderId, ActiveOrderKind kind)
    {
        if (orderId <= 0)
        {
            return;
        }

        // Kinds other than TakeProfit and StopLoss are dropped without touching any existing entry
        // for the same key.
        if (kind != ActiveOrderKind.TakeProfit && kind != ActiveOrderKind.StopLoss)
        {
            return;
        }

        var key = Key(symbol, orderId);
        var value = kind.ToString();

        bool changed;
        lock (_gate)
        {
            Dictionary<string, string> dict = _storage.CurrentData.MexcProtectiveOrderKinds;
            _ = dict.TryGetValue(key, out string? existing);
            // Writing the same kind twice saves only once; switching a StopLoss entry to
            // TakeProfit overwrites it and saves again.
            changed = existing != value;
            if (changed)
            {
                dict[key] = value;
            }
        }

        if (changed)
        {
            _logger.LogInformation(StringTable.GetString305(), symbol, orderId, kind);
            _ = _storage.Save();
        }
    }

    /// <summary>Безусловно удаляет записи по ID.</summary>
    /// <param name="orderId">ID плана.</param>
    public void Remove(long orderId)
    {
        if (orderId <= 0)
        {
            return;
        }

        // The separator plus the ID matches the end of this order's key under any symbol, because
        // Key puts the ID last.
        var suffix = StringTable.GetString156() + orderId;
        var changed = false;
        lock (_gate)
        {
            Dictionary<string, string> dict = _storage.CurrentData.MexcProtectiveOrderKinds;
            // Matching keys are collected first, because removing from a Dictionary while
            // enumerating its Keys throws InvalidOperationException.
            var keys = new List<string>();
            foreach (string k in dict.Keys)
            {
                if (k.EndsWith(suffix, StringComparison.Ordinal))
                {
                    keys.Add(k);
                }
            }

            foreach (string k in keys)
            {
                _ = dict.Remove(k);
                changed = true;
            }
        }

        if (changed)
        {
            _logger.LogInformation(StringTable.GetString306(), orderId);
            _ = _storage.Save();
        }
    }

    /// <summary>Пытается вернуть сохранённый <see cref="ActiveOrderKind" />.</summary>
    /// <param name="symbol">Пара фьючерса.</param>
    /// <param name="orderId">ID плана.</param>
    /// <param name="kind">Сохранённый тип, если запись была.</param>
    /// <returns><see langword="true"/> — запись есть и kind валиден.</returns>
    public bool TryGet(string symbol, long orderId, out ActiveOrderKind kind)
    {
        // Unlike Set and Remove, this method has no ID check; a non-positive ID just forms a key
        // that Set never writes.
        var key = Key(symbol, orderId);

        lock (_gate)
        {
            // A stored string that does not parse as an ActiveOrderKind is treated like a missing
            // entry.
            if (_storage.CurrentData.MexcProtectiveOrderKinds.TryGetValue(key, out string? str)
                && Enum.TryParse<ActiveOrderKind>(str, out ActiveOrderKind parsed))
            {
                kind = parsed;
                return true;
            }
        }

        // The out value is Regular whenever the method returns false.
        kind = ActiveOrderKind.Regular;
        return false;
    }

    /// <summary>Убирает записи по паре, <c>orderId</c> которых не в <paramref name="activeIds" />.</summary>
    /// <param name="symbol">Пара фьючерса.</param>
    /// <param name="activeIds">ID актуальных планов.</param>
    public void PruneStale(string symbol, IReadOnlyCollection<long> activeIds)
    {
        var prefix = symbol + StringTable.GetString156();
        // The HashSet gives constant-time lookups; an empty activeIds removes every entry of the
        // symbol whose ID part parses.
        var active = new HashSet<long>(activeIds);

        var changed = false;
        lock (_gate)
        {
            Dictionary<string, string> dict = _storage.CurrentData.MexcProtectiveOrderKinds;
            var toRemove = new List<string>();
            foreach (string key in dict.Keys)
            {
                if (!key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // Example: for the symbol's key with ID 42 and activeIds {7}, the text after the
                // prefix parses as 42, which is not active, so the key is removed; a remainder
                // that does not parse as a long leaves the key in place.
                if (long.TryParse(key.AsSpan(prefix.Length), out long id) && !active.Contains(id))
                {
                    toRemove.Add(key);
                }
            }

            foreach (string key in toRemove)
            {
                _ = dict.Remove(key);
                changed = true;
            }

            if (changed && toRemove.Count > 0)
            {
                _logger.LogInformation(StringTable.GetString307(), symbol, toRemove.Count);
            }
        }

        if (changed)
        {
            _ = _storage.Save();
        }
    }

    /// <summary>
    /// PruneStale matches its prefix against this layout, and Remove matches its suffix against it.
    /// </summary>
    private static string Key(string symbol, long orderId)
    {
        return symbol + StringTable.GetString156() + orderId;
    }
}
