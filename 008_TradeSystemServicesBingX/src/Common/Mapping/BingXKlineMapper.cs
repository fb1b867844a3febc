/*
 * Turns one BingX kline JSON message into a Candle, or into null when its shape or any field can't
 * be read. Map finds the "data" node and picks one of three layouts, each with its own property
 * for the time. FromCandleFields then reads the time and o/h/l/c/v, and TryReadField yields each
 * price or volume as a decimal.
 */
using System.Text.Json;
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.BingX.Common.Mapping;

/// <summary>Маппинг kline-пакетов BingX (REST и generic WS). Time/Open/High/Low/Close/Volume; IsFinal=false.</summary>
internal static class BingXKlineMapper
{
    public static Candle? Map(string json)
    {
        // Invalid JSON throws from Parse rather than returning null; the document is disposed when
        // the method exits.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("data", out var data))
            return null;

        // Wrapped layout: the candle fields sit under "K", with the time in lowercase "t".
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("K", out var k) &&
            k.ValueKind == JsonValueKind.Object)
            return FromCandleFields(k, "t");

        if (data.ValueKind == JsonValueKind.Array)
        {
            // Only the first array element is mapped, with the time in "T"; an empty array falls
            // through to the null below.
            foreach (var item in data.EnumerateArray())
                return FromCandleFields(item, "T");
            return null;
        }

        if (data.ValueKind == JsonValueKind.Object)
        {
            // Bare object: "T" is preferred, and "t" is used when "T" is absent.
            var tf = data.TryGetProperty("T", out _) ? "T" : "t";
            return FromCandleFields(data, tf);
        }

        return null;
    }

    private static Candle? FromCandleFields(JsonElement candle, string timeField)
    {
        if (!candle.TryGetProperty(timeField, out var tp) || !BingXWsCodec.TryReadInt64(tp, out var t))
            return null;
        // One missing or unreadable field discards the whole candle. The millisecond time is then
        // cut to whole seconds by integer division, so 1700000060999 becomes 1700000060.
        if (!TryReadField(candle, "o", out var o) ||
            !TryReadField(candle, "h", out var h) ||
            !TryReadField(candle, "l", out var l) ||
            !TryReadField(candle, "c", out var c) ||
            !TryReadField(candle, "v", out var v))
            return null;
        // Интервал (таймфрейм) в Candle не передаётся.
        return new Candle(t / 1000, o, h, l, c, v, false);
    }

    private static bool TryReadField(JsonElement obj, string name, out decimal value)
    {
        if (obj.TryGetProperty(name, out var el) && BingXWsCodec.TryReadDecimal(el, out value))
            return true;
        value = 0;
        return false;
    }
}
