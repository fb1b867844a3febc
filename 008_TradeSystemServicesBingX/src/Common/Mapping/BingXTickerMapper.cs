/*
 * Builds a TickerData from one BingX ticker JSON object, accepting both long and one-letter field
 * names. Map needs an object with a string "symbol" or "s". DecEither tries the long name and then
 * the short one for each number. Percent reads a change percent that may carry a "%" sign. The
 * optional funding dictionary adds the rate and next funding time for a matching symbol.
 */
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;
using System.Text.Json;

namespace TradeSystem.Services.BingX.Common.Mapping;

/// <summary>Маппинг 24h ticker BingX (spot/перпетуал) в TickerData.</summary>
internal static class BingXTickerMapper
{
    public static TickerData? Map(JsonElement t, IReadOnlyDictionary<string, (decimal RatePercent, DateTime FundingTime)>? funding = null)
    {
        if (t.ValueKind != JsonValueKind.Object) return null;

        // "symbol" wins over "s"; a non-string or empty value makes the whole ticker null.
        var symbol = Str(t, "symbol") ?? Str(t, "s");
        if (string.IsNullOrEmpty(symbol)) return null;

        // Live-потоки BingX: lastPrice/volume/priceChangePercent. Снапшот REST: спот — однобуквенные ключи
        // (c, q, P, A, B, h, l), фьючерсы — полные имена (lastPrice, quoteVolume, priceChangePercent, askPrice, bidPrice, highPrice, lowPrice).
        DecEither(t, "lastPrice", "c", out var price);
        // As with the price above, a field missing or unreadable under both names stays 0 rather
        // than rejecting the ticker; the bool results are not used.
        DecEither(t, "highPrice", "h", out var high);
        DecEither(t, "lowPrice", "l", out var low);
        DecEither(t, "quoteVolume", "q", out var vol);
        DecEither(t, "askPrice", "A", out var ask);
        DecEither(t, "bidPrice", "B", out var bid);
        var pc = Percent(t, "priceChangePercent", "P");

        var quote = string.Empty;
        var di = symbol.IndexOf('-');
        // The quote asset is the text after the first hyphen, so "BTC-USDT" gives "USDT"; no
        // hyphen, or a trailing one, leaves it empty.
        if (di >= 0 && di < symbol.Length - 1) quote = symbol[(di + 1)..];

        decimal? fundingPct = null;
        DateTime? fundingNext = null;
        // The lookup uses the dictionary's own comparer; BingXTickerService builds it with
        // ordinal, case-sensitive keys.
        if (funding is not null && funding.TryGetValue(symbol, out var fr))
        {
            fundingPct = fr.RatePercent;
            fundingNext = fr.FundingTime;
        }

        return new TickerData(
            symbol: symbol,
            lastPrice: price,
            priceChangePercent: pc,
            tradeCount: 0,
            quoteVolume: vol,
            highPrice: high,
            lowPrice: low,
            bidPrice: bid,
            askPrice: ask,
            quoteAsset: quote,
            fundingRate: fundingPct,
            nextFundingTime: fundingNext);
    }

    private static string? Str(JsonElement t, string name) =>
        t.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    private static bool DecEither(JsonElement t, string a, string b, out decimal value)
    {
        if (t.TryGetProperty(a, out var el) && BingXWsCodec.TryReadDecimal(el, out value)) return true;
        if (t.TryGetProperty(b, out el) && BingXWsCodec.TryReadDecimal(el, out value)) return true;
        value = 0;
        return false;
    }

    private static decimal Percent(JsonElement t, string a, string b)
    {
        // If the first name exists, its value is used even when unreadable; the second name is
        // tried only when the first is absent.
        if (!t.TryGetProperty(a, out var el) && !t.TryGetProperty(b, out el)) return 0;
        var s = el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.GetRawText(),
            _ => null
        };
        if (string.IsNullOrEmpty(s)) return 0;
        // Trailing "%" and spaces are cut, so "-2.35%" becomes -2.35; text that still fails to
        // parse gives 0.
        s = s.TrimEnd('%', ' ');
        return decimal.TryParse(s, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v
            : 0;
    }
}
