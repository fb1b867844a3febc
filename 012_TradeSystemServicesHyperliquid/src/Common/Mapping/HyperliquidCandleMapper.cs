using System.Text.Json;
using TradeSystem.Core.Chart;

namespace TradeSystem.Services.Hyperliquid.Common.Mapping;

/// <summary>One Hyperliquid candle object → <see cref="Candle"/>.
///
/// All numeric fields arrive as strings. `t` (open) and `T` (close) are
/// epoch milliseconds; product charts use epoch seconds.</summary>
internal static class HyperliquidCandleMapper {
    public static Candle? Map(JsonElement el, long nowMs) {
        if (el.ValueKind != JsonValueKind.Object) {
            return null;
        }

        var openMs = HyperliquidJson.ReadInt64(el, "t");
        var closeMs = HyperliquidJson.ReadInt64(el, "T");
        var open = HyperliquidJson.ReadDecimal(el, "o");
        var high = HyperliquidJson.ReadDecimal(el, "h");
        var low = HyperliquidJson.ReadDecimal(el, "l");
        var close = HyperliquidJson.ReadDecimal(el, "c");
        var volume = HyperliquidJson.ReadDecimal(el, "v");

        // Every price field and volume must parse; a missing close time is tolerated and only
        // leaves the candle open.
        if (openMs <= 0 || open == null || high == null || low == null || close == null || volume == null) {
            return null;
        }

        // A candle counts as closed once its close time lies in the past.
        var isClosed = closeMs > 0 && closeMs < nowMs;

        return new Candle(
            openMs / 1000,
            open.Value, high.Value, low.Value, close.Value, volume.Value,
            isClosed);
    }
}
