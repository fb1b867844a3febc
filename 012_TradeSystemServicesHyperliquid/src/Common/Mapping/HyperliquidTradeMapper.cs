/*
 * Turns Hyperliquid trade JSON into Trade records: MapArray passes each array element to Map,
 * which keeps only objects with a positive price, size and time, and MapArray appends the
 * survivors to the caller's list without clearing it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;

namespace TradeSystem.Services.Hyperliquid.Common.Mapping;

/// <summary>
/// Maps Hyperliquid trade JSON fields into <see cref="Trade"/>.
/// Hyperliquid REST <c>recentTrades</c> (and its WebSocket <c>trades</c> channel)
/// frame a trade as <c>{ coin, side, px, sz, time, hash, tid }</c>.
/// </summary>
internal static class HyperliquidTradeMapper
{
    public static void MapArray(JsonElement array, Symbol symbol, List<Trade> target)
    {
        // Non-array input adds nothing and leaves target unchanged.
        if (array.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var el in array.EnumerateArray())
        {
            var t = Map(el, symbol);
            if (t is not null)
            {
                target.Add(t);
            }
        }
    }

    public static Trade? Map(JsonElement el, Symbol symbol)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var px = HyperliquidJson.ReadDecimal(el, "px");
        var sz = HyperliquidJson.ReadDecimal(el, "sz");
        var timeMs = HyperliquidJson.ReadInt64(el, "time", 0);
        // A null px or sz, a zero or negative value, or a time read as 0 drops the trade.
        if (px is not { } p || !(p > 0) || sz is not { } s || !(s > 0) ||
            timeMs <= 0)
        {
            return null;
        }

        // A missing tid becomes index 0.
        var index = HyperliquidJson.ReadInt64(el, "tid", 0);
        var sideStr = HyperliquidJson.ReadString(el, "side");
        // Only side "A" maps to Sell; any other value, or no side at all, maps to Buy.
        var side = string.Equals(sideStr, "A", StringComparison.Ordinal) ? TradeSide.Sell : TradeSide.Buy;
        return new Trade(
            symbol,
            new Price(p),
            new Quantity(s),
            DateTimeOffset.FromUnixTimeMilliseconds(timeMs),
            side,
            index);
    }
}
