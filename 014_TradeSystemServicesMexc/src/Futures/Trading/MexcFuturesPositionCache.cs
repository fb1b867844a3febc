using App.Strings;
using Microsoft.Extensions.Logging;

namespace TradeSystem.Services.Mexc.Futures.Trading;

/// <summary>
/// Потокобезопасный кеш позиций для пары: размер в монетах и <c>positionId</c>.
/// </summary>
public sealed class MexcFuturesPositionCache
{
    private readonly ILogger<MexcFuturesPositionCache> _logger;
    /// <summary>
    /// Pair lookups ignore case, so "btc_usdt" and "BTC_USDT" share one entry.
    /// </summary>
    private readonly Dictionary<string, PositionEntry> _byPair = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <inheritdoc />
    public MexcFuturesPositionCache(ILogger<MexcFuturesPositionCache> logger)
    {
        _logger = logger;
    }

    /// <summary>Возвращает размер позиции в монетах по паре.</summary>
    /// <param name="symbol">Пара фьючерса.</param>
    /// <returns>Размер в монетах; <c>0</c>, если записи нет.</returns>
    public decimal GetPositionAmt(string symbol)
    {
        lock (_gate)
        {
            // A missing pair reads as a flat position of 0, so a caller cannot tell an unknown
            // pair from a closed one.
            return _byPair.TryGetValue(symbol, out PositionEntry v) ? v.Amount : 0m;
        }
    }

    /// <summary>Возвращает <c>positionId</c>, если объём открыт.</summary>
    /// <param name="symbol">Пара фьючерса.</param>
    /// <returns>ID позиции или <see langword="null"/>.</returns>
    public long? TryGetPositionId(string symbol)
    {
        lock (_gate)
        {
            // The id is returned only while the amount is nonzero and the id is positive. A stored
            // entry with amount 0 therefore yields null even if it still holds an id.
            if (_byPair.TryGetValue(symbol, out PositionEntry v) && v.Amount != 0m && v.PositionId > 0)
            {
                return v.PositionId;
            }

            return null;
        }
    }

    /// <summary>Сохраняет размер (монеты) и <c>positionId</c>.</summary>
    /// <param name="symbol">Пара фьючерса.</param>
    /// <param name="positionAmtCoins">Размер в монетах.</param>
    /// <param name="positionId">Идентификатор позиции от биржи.</param>
    public void Set(string symbol, decimal positionAmtCoins, long positionId)
    {
        lock (_gate)
        {
            // This always overwrites the entry. Storing amount 0 keeps the entry in the dictionary
            // rather than removing it.
            _byPair[symbol] = new PositionEntry(positionAmtCoins, positionId);
        }
        // The log call runs outside the lock so logging never blocks other readers of the cache.
        _logger.LogDebug(
            StringTable.GetString304(),
            symbol,
            positionAmtCoins,
            positionId);
    }

    private readonly struct PositionEntry
    {
        public PositionEntry(decimal amount, long id)
        {
            Amount = amount;
            PositionId = id;
        }

        public decimal Amount { get; }
        public long PositionId { get; }
    }
}
