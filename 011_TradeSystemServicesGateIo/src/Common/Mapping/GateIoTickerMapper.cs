/*
 * Converts one Gate ticker object, spot or USDT futures, into TickerData, and returns null when
 * the element is not an object or has no symbol. Missing price fields fall back to
 * ReadDecimalOrDefault. Funding fields are filled only when a funding rate reads. The optional
 * funding table then supplies a next funding time or interval that the ticker itself lacks.
 */
using System.Text.Json;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.GateIo.Common.Mapping;

internal static class GateIoTickerMapper
{
    public static TickerData? Map(JsonElement t, IReadOnlyDictionary<string, (DateTime NextFundingTime, int IntervalHours)>? funding = null)
    {
        if (t.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Spot tickers carry currency_pair and futures tickers carry contract; the first non-null
        // value is used.
        var symbol = GateIoJson.ReadString(t, "currency_pair") ?? GateIoJson.ReadString(t, "contract");
        if (string.IsNullOrEmpty(symbol))
        {
            return null;
        }

        var lastPrice = GateIoJson.ReadDecimalOrDefault(t, "last");
        var high24h = GateIoJson.ReadDecimalOrDefault(t, "high_24h");
        var low24h = GateIoJson.ReadDecimalOrDefault(t, "low_24h");
        var lowestAsk = GateIoJson.ReadDecimalOrDefault(t, "lowest_ask");
        var highestBid = GateIoJson.ReadDecimalOrDefault(t, "highest_bid");
        var changePct = GateIoJson.ReadDecimalOrDefault(t, "change_percentage");
        decimal turnover;
        // quote_volume is preferred. volume_24h_quote is read only when quote_volume does not
        // read.
        if (GateIoJson.ReadDecimal(t, "quote_volume", out var qDirect))
        {
            turnover = qDirect;
        }
        else
        {
            turnover = GateIoJson.ReadDecimalOrDefault(t, "volume_24h_quote");
        }

        var quoteAsset = string.Empty;
        var delim = symbol.LastIndexOf('_');
        // The quote asset is the text after the last underscore, so "BTC_USDT" gives "USDT". A
        // symbol with no underscore, or one ending in an underscore, leaves it empty.
        if (delim >= 0 && delim < symbol.Length - 1)
        {
            quoteAsset = symbol[(delim + 1)..];
        }

        decimal? frPct = null;
        DateTime? nextFj = null;
        int? intervalHours = null;
        if (GateIoJson.ReadDecimal(t, "funding_rate", out var frRaw))
        {
            // The raw rate is a fraction, so 0.0001 becomes 0.01 percent.
            frPct = frRaw * 100m;
            if (GateIoJson.ReadUnixMs(t, "funding_next_apply", out var nextMs))
            {
                nextFj = DateTimeOffset.FromUnixTimeMilliseconds(nextMs).UtcDateTime;
            }

            // Gate возвращает интервал в секундах; сканер храним в часах (8h = 28800).
            if (GateIoJson.ReadInt64(t, "funding_interval", out var intervalSeconds) && intervalSeconds > 0)
            {
                // Integer division truncates: 28800 gives 8, 5400 gives 1, and anything under 3600
                // gives 0.
                intervalHours = (int)(intervalSeconds / 3600);
            }

            // The table is consulted only when a funding rate was read. ??= keeps values taken
            // from the ticker and only fills the gaps.
            if (funding != null && funding.TryGetValue(symbol, out var mark))
            {
                nextFj ??= mark.NextFundingTime;
                intervalHours ??= mark.IntervalHours;
            }
        }

        return new TickerData(symbol, lastPrice, changePct, 0, turnover, high24h, low24h,
            highestBid, lowestAsk, quoteAsset, frPct, nextFj, intervalHours);
    }
}
