using System.Text.Json;
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.GateIo.Common.Mapping;

/// <summary>
/// Маппинг свечей Gate.io v4 в <see cref="Candle"/>.
/// </summary>
/// <remarks>
/// Спот WS kline: вложенный <c>result</c> с полями <c>t</c>, <c>o</c>, <c>h</c>, <c>l</c>, <c>c</c>, <c>v</c> (котир.), <c>a</c> (база), <c>w</c> (закрыта ли свеча).
/// Фьючерс WS: <c>result</c> — объект или массив; <c>v</c> — объём; <c>a</c> — объём в quote.
/// Спот REST candlesticks: массив фиксированной длины; база — индекс 6.
/// Фьючерс REST: отдельные поля, объём — <c>v</c>.
/// </remarks>
public static class GateIoKlineMapper
{
    /// <param name="quoteVolume">Оборот в котировочной валюте, если есть (<c>out</c>).</param>
    public static Candle? MapWs(string json, bool isSpot, out decimal quoteVolume)
    {
        // Set before any early return, so the out value is 0 whenever null is returned.
        quoteVolume = 0m;
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("result", out var resultEl))
        {
            return null;
        }

        var payload = resultEl;
        if (resultEl.ValueKind == JsonValueKind.Array)
        {
            if (resultEl.GetArrayLength() == 0)
            {
                return null;
            }

            // Only the first element of an array result is used; any further candles in the same
            // message are ignored.
            payload = resultEl[0];
        }

        if (payload.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The time and OHLC fields are required; a missing one rejects the candle, while missing
        // volumes default to zero.
        if (!GateIoJson.ReadInt64(payload, "t", out var t) ||
            !GateIoJson.ReadDecimal(payload, "o", out var o) ||
            !GateIoJson.ReadDecimal(payload, "h", out var h) ||
            !GateIoJson.ReadDecimal(payload, "l", out var l) ||
            !GateIoJson.ReadDecimal(payload, "c", out var c))
        {
            return null;
        }

        var v = GateIoJson.ReadDecimalOrDefault(payload, "v");
        var a = GateIoJson.ReadDecimalOrDefault(payload, "a");
        decimal baseVol;
        if (isSpot)
        {
            // Спот: a — объём в базовой валюте; v — объём Quote.
            baseVol = a;
            quoteVolume = v;
        }
        else
        {
            // Фьючерс: v — количество контракта (целое); a — объём Quote.
            baseVol = v;
            quoteVolume = a;
        }

        // Reads whether the candle is closed from "w".
        var closed = GateIoJson.ReadBool(payload, "w");
        return new Candle(t, o, h, l, c, baseVol, closed);
    }

    /// <summary>
    /// Спот REST: <c>[t, quote volume, c, h, l, o, base volume, closed]</c> как строки в JSON.
    /// </summary>
    public static Candle? MapSpotRest(JsonElement item)
    {
        // Seven elements are required because base volume is at index 6; the quote volume at index
        // 1 is not read.
        if (item.ValueKind != JsonValueKind.Array || item.GetArrayLength() < 7)
        {
            return null;
        }

        if (!GateIoJson.TryReadInt64(item[0], out var t) ||
            !GateIoJson.TryReadDecimal(item[2], out var c) ||
            !GateIoJson.TryReadDecimal(item[3], out var h) ||
            !GateIoJson.TryReadDecimal(item[4], out var l) ||
            !GateIoJson.TryReadDecimal(item[5], out var o) ||
            !GateIoJson.TryReadDecimal(item[6], out var baseVol))
        {
            return null;
        }

        // When the closed flag is absent, the candle counts as closed; it is accepted as a JSON
        // boolean or as the string "true".
        var closed = item.GetArrayLength() < 8 ||
                     item[7].ValueKind == JsonValueKind.True ||
                     (item[7].ValueKind == JsonValueKind.String && string.Equals(item[7].GetString(), "true", StringComparison.OrdinalIgnoreCase));
        return new Candle(t, o, h, l, c, baseVol, closed);
    }

    /// <summary>
    /// Фьючерс REST: объекты со свойствами t, o, h, l, c, v (и др. поля опционально).
    /// </summary>
    public static Candle? MapFuturesRest(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!GateIoJson.ReadInt64(item, "t", out var t) ||
            !GateIoJson.ReadDecimal(item, "o", out var o) ||
            !GateIoJson.ReadDecimal(item, "h", out var h) ||
            !GateIoJson.ReadDecimal(item, "l", out var l) ||
            !GateIoJson.ReadDecimal(item, "c", out var c))
        {
            return null;
        }

        var vol = GateIoJson.ReadDecimalOrDefault(item, "v");
        // Futures REST candles carry no closed flag, so all of them are marked closed, including
        // the current one.
        const bool closed = true;
        return new Candle(t, o, h, l, c, vol, closed);
    }
}
