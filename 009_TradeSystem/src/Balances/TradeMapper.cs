/*
 * Maps a trade message into Trade values. The symbol is read once from the message's arg and
 * applied to every record. Each record is parsed on its own and skipped if its price, size or
 * timestamp is unusable.
 */
using System.Globalization;
using App.Strings;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace Balances;

/// <summary>Bitget trades 메시지를 <see cref="Trade"/>로 변환.</summary>
internal static class TradeMapper
{
    public static IReadOnlyList<Trade> MapTrades(TradeMessage dto)
    {
        if (dto?.Data == null || dto.Data.Count == 0)
            return Array.Empty<Trade>();

        var instId = dto.Arg?.InstId;
        // Without a symbol no record can be labelled, so the whole batch is discarded.
        if (string.IsNullOrEmpty(instId))
            return Array.Empty<Trade>();

        var list = new List<Trade>(dto.Data.Count);
        foreach (var item in dto.Data)
        {
            var trade = MapTrade(instId, item);
            if (trade != null)
                list.Add(trade);
        }
        return list;
    }

    private static Trade? MapTrade(string instId, TradeRecord item)
    {
        if (!TryParseDecimal(item.Price, out var price))
            return null;
        if (!TryParseDecimal(item.Size, out var size))
            return null;
        if (!long.TryParse(item.Ts, out var tsMs))
            return null;

        // Side is a case-insensitive match against a cached text. A match gives Buy, and anything
        // else, including a null or unknown side, gives Sell.
        var side = string.Equals(item.Side, StringCache.GetText21(), StringComparison.OrdinalIgnoreCase)
                   ? TradeSide.Buy
                   : TradeSide.Sell;

        long tradeId = 0;
        // An absent or non-numeric trade id leaves aggregateTradeId at 0, because TryParse writes
        // 0 on failure and its result is not checked.
        if (!string.IsNullOrEmpty(item.TradeId))
            long.TryParse(item.TradeId, out tradeId);

        return new Trade(
            symbol: new Symbol(instId),
            price: new Price(price),
            quantity: new Quantity(size),
            tradeTime: DateTimeOffset.FromUnixTimeMilliseconds(tsMs),
            side: side,
            aggregateTradeId: tradeId);
    }

    private static bool TryParseDecimal(string? value, out decimal result)
    {
        result = 0m;
        if (string.IsNullOrWhiteSpace(value))
            return false;
        return decimal.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
    }
}
