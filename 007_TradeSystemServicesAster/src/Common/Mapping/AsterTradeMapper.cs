/*
 * Builds Trade values from aggregate-trade stream DTOs and from a REST JSON array of trades.
 * Malformed input is dropped rather than thrown: Map returns null, and MapRest skips the bad
 * element and keeps the rest. In both paths a buyer-maker trade becomes TradeSide.Sell, because
 * the taker sold into a resting bid. Times are read as Unix milliseconds.
 */
using System.Text.Json;
using TradeSystem.Core.Common;
using TradeSystem.Core.Market;
using TradeSystem.Services.Aster.Common.Dto;

namespace TradeSystem.Services.Aster.Common.Mapping;

internal static class AsterTradeMapper
{
    public static Trade? Map(AsterAggTradeDto? dto)
    {
        if (dto == null || string.IsNullOrWhiteSpace(dto.Symbol))
            return null;

        if (!AsterJson.TryParseDecimal(dto.Price, out var price) ||
            !AsterJson.TryParseDecimal(dto.Quantity, out var quantity))
        {
            return null;
        }

        return new Trade(
            new Symbol(dto.Symbol),
            new Price(price),
            new Quantity(quantity),
            DateTimeOffset.FromUnixTimeMilliseconds(dto.TradeTime),
            dto.IsBuyerMaker ? TradeSide.Sell : TradeSide.Buy,
            dto.AggregateTradeId);
    }

    /// <summary>
    /// The symbol comes from the caller because REST elements are not read for one. A non-array
    /// input yields an empty list, and non-object elements are skipped.
    /// </summary>
    public static IReadOnlyList<Trade> MapRest(JsonElement array, Symbol symbol)
    {
        if (array.ValueKind != JsonValueKind.Array)
            return Array.Empty<Trade>();

        var list = new List<Trade>(array.GetArrayLength());
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;

            // All four keys are required; an element lacking any of them is skipped.
            if (!item.TryGetProperty("price", out var priceEl) ||
                !item.TryGetProperty("qty", out var qtyEl) ||
                !item.TryGetProperty("time", out var timeEl) ||
                !item.TryGetProperty("isBuyerMaker", out var isMakerEl))
            {
                continue;
            }

            if (!AsterJson.TryReadDecimal(priceEl, out var price) ||
                !AsterJson.TryReadDecimal(qtyEl, out var quantity) ||
                !AsterJson.TryReadInt64(timeEl, out var timeMs))
            {
                continue;
            }

            // The "id" key is optional. When it is missing or unreadable, the trade gets id 0
            // instead of being skipped.
            var tradeId = item.TryGetProperty("id", out var idEl) && AsterJson.TryReadInt64(idEl, out var id)
                ? id
                : 0L;

            // isBuyerMaker is tested by JSON kind, so only a literal true means Sell. False, null
            // or the string "true" all map to Buy.
            list.Add(new Trade(
                symbol,
                new Price(price),
                new Quantity(quantity),
                DateTimeOffset.FromUnixTimeMilliseconds(timeMs),
                isMakerEl.ValueKind == JsonValueKind.True ? TradeSide.Sell : TradeSide.Buy,
                tradeId));
        }

        return list;
    }
}
