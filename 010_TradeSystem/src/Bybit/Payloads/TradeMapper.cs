/*
 * Converts a trade stream message into a list of Trade values and drops any item whose symbol is
 * blank or whose price or volume fails to parse. An absent or empty data list gives the shared
 * empty array instead of a new list.
 */
using System.Globalization;
using App.Text;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace Bybit.Payloads;

internal static class TradeMapper
{
    public static IReadOnlyList<Trade> ToTrades(TradeStreamMessage? dto)
    {
        if (dto?.Data == null || dto.Data.Count == 0)
        {
            return Array.Empty<Trade>();
        }

        // Capacity is set to the item count; skipped items leave the result shorter than that.
        var trades = new List<Trade>(dto.Data.Count);

        foreach (TradeStreamItem item in dto.Data)
        {
            Trade? trade = ToPublicTrade(item);
            if (trade != null)
            {
                trades.Add(trade);
            }
        }

        return trades;
    }

    private static Trade? ToPublicTrade(TradeStreamItem dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Symbol))
        {
            return null;
        }

        if (!TryParse(dto.Price, out decimal price))
        {
            return null;
        }

        if (!TryParse(dto.Volume, out decimal qty))
        {
            return null;
        }

        // A case-insensitive match against the same StringTable entry that OrderUpdateMapper uses
        // for sides gives Buy; any other value gives Sell.
        TradeSide side = string.Equals(dto.Side, StringTable.GetString192(), StringComparison.OrdinalIgnoreCase)
            ? TradeSide.Buy
            : TradeSide.Sell;

        // TradeTime is read as Unix milliseconds.
        return new Trade(
            new Symbol(dto.Symbol),
            new Price(price),
            new Quantity(qty),
            DateTimeOffset.FromUnixTimeMilliseconds(dto.TradeTime),
            side);
    }

    private static bool TryParse(string? value, out decimal result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = 0;
            return false;
        }

        // Unlike OrderUpdateMapper, this parser allows thousands separators, so "1,000.5" parses
        // to 1000.5; a failed parse returns false and the item is dropped.
        return decimal.TryParse(
            value,
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign |
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
            CultureInfo.InvariantCulture,
            out result);
    }
}
