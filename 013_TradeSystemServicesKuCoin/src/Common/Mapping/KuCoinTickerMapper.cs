/*
 * Builds one TickerData from a KuCoin ticker object for either market. It returns null only when
 * the element is not an object; missing prices fall back to the helper's default. Quote volume is
 * halved, the 24h change is turned into a percent, and any funding values are passed through
 * unchanged.
 */
using System.Text.Json;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.KuCoin.Common.Mapping;

/// <summary>
/// Объём в USDT — половина от <c>quoteVolume</c>.
/// </summary>
internal static class KuCoinTickerMapper
{
    public static TickerData? Map(JsonElement t, string symbol, string quoteAsset, bool isSpot,
        (decimal Rate, DateTime? NextFundingTime, int? IntervalHours)? funding = null)
    {
        if (t.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var last = KuCoinJson.ReadDecimalOrDefault(t, "lastPrice");
        var high = KuCoinJson.ReadDecimalOrDefault(t, "high");
        var low = KuCoinJson.ReadDecimalOrDefault(t, "low");
        var ask = KuCoinJson.ReadDecimalOrDefault(t, "bestAskPrice");
        var bid = KuCoinJson.ReadDecimalOrDefault(t, "bestBidPrice");

        var quote = KuCoinJson.ReadDecimalOrDefault(t, "quoteVolume") / 2m;

        decimal changePct;
        // The change is computed from open and priceChange when both can be read and open is
        // positive. Example: open 100 and priceChange 2.5 give 2.5 %.
        if (KuCoinJson.ReadDecimal(t, "open", out var open)
            && open > 0m
            && KuCoinJson.ReadDecimal(t, "priceChange", out var change))
        {
            changePct = change / open * 100m;
        }
        else
        {
            var ratio = KuCoinJson.ReadDecimalOrDefault(t, "priceChangePercent");
            // Fallback: spot gives priceChangePercent as a fraction, so 0.025 becomes 2.5; futures
            // values are used as they stand.
            changePct = isSpot ? ratio * 100m : ratio;
        }

        // For spot, funding is null, so all three funding fields are null.
        return new TickerData(
            symbol,
            last,
            changePct,
            0L,
            quote,
            high,
            low,
            bid,
            ask,
            quoteAsset,
            fundingRate: funding?.Rate,
            nextFundingTime: funding?.NextFundingTime,
            fundingIntervalHours: funding?.IntervalHours);
    }
}
