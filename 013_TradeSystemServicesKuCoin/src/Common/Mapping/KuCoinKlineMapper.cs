/*
 * Turns KuCoin kline data into Candle values from two input shapes: a WebSocket JSON text whose
 * "d" object holds named fields, and a REST array element with positional fields. Both methods
 * return null when the shape is wrong or a required field can't be read. Both halve the base and
 * quote volumes, because the exchange reports the two sides summed. WebSocket candles come out
 * open and REST candles come out closed. The quoteVolume out value stays zero whenever no quote
 * volume could be read.
 */
using System.Text.Json;
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.KuCoin.Common.Mapping;

public static class KuCoinKlineMapper
{
    /// <summary>Объёмы приходят суммой обеих сторон — делим пополам.</summary>
    public const decimal VolumeSidesFactor = 2m;

    /// <summary>
    /// Разбирает WS-сообщение свечи
    /// <code>
    /// {
    ///   "d":{
    ///    "O":1778493540,
    ///    "e":"kline",
    ///    "o":85673.7,
    ///    "h":85681.3,
    ///    "l":85596.8,
    ///    "c":85636.7,
    ///    "v":653464.4232049456,
    ///    "a":93102616.17808712
    ///    }
    /// }
    /// </code>
    /// </summary>
    /// <returns>Незакрытая свеча или null</returns>
    public static Candle? MapWs(string json, out decimal quoteVolume)
    {
        // Set before any early return, so every null result leaves quoteVolume at zero.
        quoteVolume = 0m;

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A root that isn't an object, or a missing or non-object "d", gives null instead of an
        // exception; JsonDocument.Parse itself still throws on malformed text.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("d", out var d) || d.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The open time and the four prices are required; the volume fields below are optional and
        // fall back to the helper's default.
        if (!KuCoinJson.ReadInt64(d, "O", out var openTime)
            || !KuCoinJson.ReadDecimal(d, "o", out var open)
            || !KuCoinJson.ReadDecimal(d, "h", out var high)
            || !KuCoinJson.ReadDecimal(d, "l", out var low)
            || !KuCoinJson.ReadDecimal(d, "c", out var close))
        {
            return null;
        }

        // Example: "v":653464.4232049456 / 2 gives 326732.2116024728 coins.
        var coinVolume = KuCoinJson.ReadDecimalOrDefault(d, "v") / VolumeSidesFactor;
        quoteVolume = KuCoinJson.ReadDecimalOrDefault(d, "a") / VolumeSidesFactor;

        // Always marked not closed; KuCoinKlineCloseTracker can later emit a closed copy of it.
        return new Candle(openTime, open, high, low, close, coinVolume, false);
    }

    public static Candle? MapRest(JsonElement item, out decimal quoteVolume)
    {
        quoteVolume = 0m;

        // Positions 0–5 are required: open time, open, high, low, close and volume; position 6
        // (turnover) is optional.
        if (item.ValueKind != JsonValueKind.Array || item.GetArrayLength() < 6)
        {
            return null;
        }

        if (!KuCoinJson.TryReadInt64(item[0], out var openTime)
            || !KuCoinJson.TryReadDecimal(item[1], out var open)
            || !KuCoinJson.TryReadDecimal(item[2], out var high)
            || !KuCoinJson.TryReadDecimal(item[3], out var low)
            || !KuCoinJson.TryReadDecimal(item[4], out var close)
            || !KuCoinJson.TryReadDecimal(item[5], out var vol))
        {
            return null;
        }

        // A missing or unreadable turnover keeps quoteVolume at zero but still returns the candle.
        if (item.GetArrayLength() > 6 && KuCoinJson.TryReadDecimal(item[6], out var turnover))
        {
            quoteVolume = turnover / 2m;
        }

        // Candles from the REST history are marked closed; the volume is halved with the same
        // factor as VolumeSidesFactor.
        return new Candle(openTime, open, high, low, close, vol / 2m, true);
    }
}
