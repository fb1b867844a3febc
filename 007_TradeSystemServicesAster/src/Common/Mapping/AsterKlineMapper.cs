/*
 * Converts kline data into Candle values from two sources: a REST row read by position as a JSON
 * array, and a stream DTO with string fields. Both methods return null instead of throwing when a
 * required field fails to read. Both divide the millisecond open time by 1000, so Candle receives
 * whole seconds.
 */
using System.Text.Json;
using TradeSystem.Core.Chart;
using TradeSystem.Services.Aster.Common.Dto;

namespace TradeSystem.Services.Aster.Common.Mapping;

internal static class AsterKlineMapper
{
    public static Candle? MapFromRest(JsonElement row, long nowMs)
    {
        if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 7)
            return null;

        if (!AsterJson.TryReadInt64(row[0], out var openTimeMs) ||
            !AsterJson.TryReadDecimal(row[1], out var open) ||
            !AsterJson.TryReadDecimal(row[2], out var high) ||
            !AsterJson.TryReadDecimal(row[3], out var low) ||
            !AsterJson.TryReadDecimal(row[4], out var close) ||
            !AsterJson.TryReadDecimal(row[5], out var volume) ||
            !AsterJson.TryReadInt64(row[6], out var closeTimeMs))
        {
            return null;
        }

        // REST rows carry no closed flag, so a candle counts as closed once its close time is
        // earlier than the caller's clock. For example, close 59999 with nowMs 60000 gives true,
        // and equal values give false.
        var isClosed = closeTimeMs < nowMs;
        return new Candle(openTimeMs / 1000L, open, high, low, close, volume, isClosed);
    }

    /// <summary>
    /// A null DTO, a missing Kline object or any price or volume string that fails to parse yields
    /// null. The closed flag comes straight from the stream.
    /// </summary>
    public static Candle? MapFromStream(AsterKlineStreamDto? dto)
    {
        var k = dto?.Kline;
        if (k == null)
            return null;

        if (!AsterJson.TryParseDecimal(k.Open, out var open) ||
            !AsterJson.TryParseDecimal(k.High, out var high) ||
            !AsterJson.TryParseDecimal(k.Low, out var low) ||
            !AsterJson.TryParseDecimal(k.Close, out var close) ||
            !AsterJson.TryParseDecimal(k.Volume, out var volume))
        {
            return null;
        }

        return new Candle(k.StartTime / 1000L, open, high, low, close, volume, k.IsClosed);
    }
}
