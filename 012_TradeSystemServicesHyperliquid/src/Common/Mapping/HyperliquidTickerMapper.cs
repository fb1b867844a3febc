/*
 * Turns Hyperliquid market data into screener tickers, either from a catalog market or from a live
 * asset context. For a live context, the mid price is used when present and the mark price
 * otherwise. Both paths share Build, and SameValues lets the stream service skip tickers that have
 * not changed.
 */
using System.Text.Json;
using TradeSystem.Core.Common;
using TradeSystem.Core.Screener;

namespace TradeSystem.Services.Hyperliquid.Common.Mapping;

internal static class HyperliquidTickerMapper {
    public static TickerData? Map(HyperliquidMarket market) {
        return Build(market.Symbol, market.MarketType, market.LastPrice, market.PrevDayPx, market.DayNtlVlm, market.Funding);
    }

    public static TickerData? Map(HyperliquidMarket market, JsonElement ctx) {
        var mid = HyperliquidJson.ReadDecimal(ctx, "midPx");
        var mark = HyperliquidJson.ReadDecimal(ctx, "markPx");
        return Build(
            market.Symbol, market.MarketType,
            mid ?? mark, HyperliquidJson.ReadDecimal(ctx, "prevDayPx"),
            HyperliquidJson.ReadDecimal(ctx, "dayNtlVlm"), HyperliquidJson.ReadDecimal(ctx, "funding"));
    }

    private static TickerData? Build(
        string symbol,
        MarketType marketType,
        decimal? lastPrice,
        decimal? prevDayPx,
        decimal? dayNtlVlm,
        decimal? funding) {
        // Markets with no positive price yield null, and callers count or drop them.
        if (lastPrice is not > 0m) {
            return null;
        }

        var last = lastPrice.Value;
        // Example: a last price of 105 against a previous price of 100 gives (1.05 - 1) * 100 = 5;
        // with no positive previous price the change is 0.
        var changePercent = prevDayPx is > 0m ? (last / prevDayPx.Value - 1m) * 100m : 0m;

        var isPerp = marketType == MarketType.Futures;
        // Funding is turned into a percent by multiplying by 100, and only for perpetuals.
        return new TickerData(
            symbol,
            last,
            changePercent,
            0,
            dayNtlVlm ?? 0m,
            0m,
            0m,
            0m,
            0m,
            "USDC",
            isPerp && funding != null ? funding.Value * 100m : null,
            // The hourly funding boundary exists for the perpetual market only.
            isPerp ? NextFundingHourUtc() : null,
            // Funding is settled hourly.
            isPerp ? 1 : null);
    }

    private static DateTime NextFundingHourUtc() {
        // At 14:23 UTC this gives 15:00 UTC.
        var now = DateTime.UtcNow;
        return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(1);
    }

    public static bool SameValues(TickerData a, TickerData b) {
        // Only these four fields are compared, so a change in any other field alone is not treated
        // as new.
        return a.LastPrice == b.LastPrice &&
               a.PriceChangePercent == b.PriceChangePercent &&
               a.QuoteVolume == b.QuoteVolume &&
               a.FundingRate == b.FundingRate;
    }
}
